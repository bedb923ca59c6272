using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace RacesOfValheim.Tests
{
    public class TranslationTests
    {
        // Every "rov_..." literal and every $rov_... token in the built sources must have an English text.
        // Keys built by concatenation (the literal ends in "_") are left out of this check.
        [Fact]
        public void EveryKeyInTheSourcesHasAnEnglishText()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RacesOfValheim.slnx")))
            {
                root = Path.GetDirectoryName(root);
                Assert.NotNull(root);
            }
            string src = Path.Combine(root, "src");

            var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(src, "Translations", "English", "rov_english.json")));

            // Files left out for good are not built, so their keys do not count.
            string csproj = File.ReadAllText(Path.Combine(src, "RacesOfValheim.csproj"));
            int from = csproj.IndexOf("Left out for good", StringComparison.Ordinal);
            int to = csproj.IndexOf("Not in the build yet", StringComparison.Ordinal);
            var leftOut = new HashSet<string>(Regex.Matches(csproj.Substring(from, to - from), "Remove=\"([^\"]+)\"")
                .Select(m => m.Groups[1].Value));

            var keyPattern = new Regex("\"(rov_[A-Za-z0-9_]*)\"(\\.GetStableHashCode)?|\\$(rov_[A-Za-z0-9_]+)");
            var missing = new SortedSet<string>();
            int found = 0;
            foreach (string file in Directory.GetFiles(src, "*.cs").Where(f => !leftOut.Contains(Path.GetFileName(f))))
            {
                foreach (string line in File.ReadLines(file))
                {
                    string code = line.Trim();
                    if (code.StartsWith("//") || code.StartsWith("*") || code.StartsWith("/*"))
                    {
                        continue;
                    }
                    foreach (Match m in keyPattern.Matches(line))
                    {
                        // ZDO field names hashed with GetStableHashCode, and one label object's name, are not text.
                        string key = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value;
                        if (m.Groups[2].Success || key.EndsWith("_") || key == "rov_dvergar_cheap")
                        {
                            continue;
                        }
                        found++;
                        if (!texts.ContainsKey(key))
                        {
                            missing.Add(key);
                        }
                    }
                }
            }

            Assert.True(found > 500, "too few keys found: " + found);
            Assert.True(missing.Count == 0, "keys without an English text: " + string.Join(", ", missing));
        }
    }
}
