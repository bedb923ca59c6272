// Stand-in for the game's own assembly: Localization.
// The translations are one dictionary, keys stored without the '$'. Localize(text) replaces every $token found
// in it and leaves unknown tokens as they are. Arguments: Localize(text, args) replaces {0}, {1}, ... in the
// localized text by args[0], args[1], ... - this is the one placeholder form, and the translation files use it.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class Localization
{
    public static Localization instance { get; private set; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }
        m_translations[key.TrimStart('$')] = text ?? "";
    }

    public void AddWords(IDictionary<string, string> words)
    {
        if (words == null)
        {
            return;
        }
        foreach (KeyValuePair<string, string> pair in words)
        {
            AddWord(pair.Key, pair.Value);
        }
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$')
            {
                result.Append(c);
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }
            string key = text.Substring(i + 1, end - i - 1);
            string translated;
            if (key.Length > 0 && m_translations.TryGetValue(key, out translated))
            {
                result.Append(translated);
            }
            else
            {
                result.Append(text, i, end - i);
            }
            i = end;
        }
        return result.ToString();
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        if (result == null || words == null)
        {
            return result;
        }
        for (int i = 0; i < words.Length; i++)
        {
            result = result.Replace("{" + i + "}", words[i] ?? "");
        }
        return result;
    }
}
