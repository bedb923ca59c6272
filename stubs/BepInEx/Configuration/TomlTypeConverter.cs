// Stand-in for the BepInEx plugin loader: turns config values to and from the text of the .cfg file.
using System;
using System.Globalization;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static partial class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(Color))
            {
                Color c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string text, Type valueType)
        {
            text = (text ?? "").Trim();
            // Strings come back as read, only trimmed. BepInEx also unescapes backslash sequences
            // in strings it reads and escapes them when it writes.
            if (valueType == typeof(string)) return text;
            if (valueType == typeof(bool)) return bool.Parse(text);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (valueType.IsEnum) return Enum.Parse(valueType, text, true);
            if (valueType == typeof(Color))
            {
                string h = text.TrimStart('#');
                float Part(int i) => i * 2 + 2 <= h.Length ? int.Parse(h.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(Part(0), Part(1), Part(2), Part(3));
            }
            return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
        }

        private static string Hex(float channel) => ((int)Math.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");
    }
}
