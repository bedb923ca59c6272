// Stand-in for the Jotunn mod library: LocalizationManager (loads a plugin's translation files into the game).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jotunn.Managers
{
    public partial class LocalizationManager
    {
        // Words read before the game's Localization exists; handed on when it does.
        private static readonly List<KeyValuePair<string, string>> pending = new List<KeyValuePair<string, string>>();

        // Reads Translations/English/*.json (flat JSON objects, key -> text) under the folder that
        // holds the plugin's DLL, into the game's Localization. Returns the number of words read.
        public static int LoadTranslationsFrom(string folder)
        {
            // Only the English folder is read here, while Jotunn loads every language folder under
            // Translations.
            string english = FindEnglishFolder(folder);
            if (english == null)
            {
                Logger.LogWarning("No Translations/English folder under '" + folder + "'.");
                return 0;
            }
            int count = 0;
            string[] files = Directory.GetFiles(english, "*.json");
            System.Array.Sort(files, System.StringComparer.Ordinal);
            foreach (string file in files)
            {
                try
                {
                    foreach (KeyValuePair<string, string> word in ParseFlatJson(File.ReadAllText(file)))
                    {
                        pending.Add(word);
                        count++;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Cannot read translations from '" + file + "': " + e.Message);
                }
            }
            HandOn();
            Logger.LogInfo("Read " + count + " English translations from '" + english + "'.");
            return count;
        }

        internal static void HandOn()
        {
            Localization localization = Localization.instance;
            if (localization == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> word in pending)
            {
                localization.AddWord(word.Key, word.Value);
            }
            pending.Clear();
        }

        private static string FindEnglishFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            foreach (string candidate in new[]
            {
                Path.Combine(folder, "Translations", "English"),
                Path.Combine(folder, "English"),
                folder
            })
            {
                if (Directory.Exists(candidate) && Path.GetFileName(candidate.TrimEnd(Path.DirectorySeparatorChar)) == "English")
                {
                    return candidate;
                }
            }
            return null;
        }

        // A flat JSON object of string values: { "key": "text", ... }.
        private static List<KeyValuePair<string, string>> ParseFlatJson(string json)
        {
            // Jotunn reads these files with a general JSON parser. This one takes only a single
            // flat object of string values and throws a FormatException on anything else, and
            // LoadTranslationsFrom logs that file and skips it.
            var words = new List<KeyValuePair<string, string>>();
            int i = 0;
            SkipSpace(json, ref i);
            Expect(json, ref i, '{');
            SkipSpace(json, ref i);
            if (i < json.Length && json[i] == '}')
            {
                return words;
            }
            while (true)
            {
                SkipSpace(json, ref i);
                string key = ReadString(json, ref i);
                SkipSpace(json, ref i);
                Expect(json, ref i, ':');
                SkipSpace(json, ref i);
                string value = ReadString(json, ref i);
                words.Add(new KeyValuePair<string, string>(key, value));
                SkipSpace(json, ref i);
                if (i < json.Length && json[i] == ',')
                {
                    i++;
                    continue;
                }
                Expect(json, ref i, '}');
                return words;
            }
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF'))
            {
                i++;
            }
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c)
            {
                throw new System.FormatException("expected '" + c + "' at " + i);
            }
            i++;
        }

        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)System.Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            Expect(s, ref i, '"');
            return sb.ToString();
        }
    }
}
