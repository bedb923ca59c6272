using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace RacesOfValheim
{
    // Marks shared config entries as admin only, so the host's values are
    // pushed out to everyone who connects. Per client settings are left local.
    internal static class ConfigSync
    {
        // Sections that are per client.
        private static readonly string[] LocalSections = new string[]
        {
            "Aswid - Claws",
            "Aswid - Eyes",
            "Skeleton - Visuals",
            "Sverm - Dorsal Spines",
            "Sverm - Emberform",
            "Trol - Appearance",
            "War Vulture - Model",
            "War Vulture - Interface"
        };

        // Anything whose name reads as appearance or identity is per client by
        // nature, and shouldn't follow a host change afterwards.
        private static readonly string[] LocalKeyParts = new string[]
        {
            "marker light", "tint", "colour", "color", "glow", "swarm scale",
            "log rounds", "debug", "legacy true form"
        };

        public static void Apply(ConfigFile config)
        {
            // The description field is found by its type on the base class.
            FieldInfo field = typeof(ConfigEntryBase)
                .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(f => f.FieldType == typeof(ConfigDescription));

            if (field == null)
            {
                UnityEngine.Debug.LogWarning("[RacesOfValheim] Config sync skipped: ConfigEntryBase has no ConfigDescription field.");
                return;
            }

            int synced = 0;
            int left = 0;

            // Every entry is considered, so nothing has to be added here per
            // model.
            foreach (ConfigDefinition definition in config.Keys.ToList())
            {
                ConfigEntryBase entry = config[definition];

                if (!ShouldSync(entry))
                {
                    left++;
                    continue;
                }

                ConfigDescription original = entry.Description;
                object[] tags = (original.Tags ?? new object[0])
                    .Concat(new object[] { new global::ConfigurationManagerAttributes { IsAdminOnly = true } })
                    .ToArray();

                field.SetValue(entry, new ConfigDescription(original.Description, original.AcceptableValues, tags));
                synced++;
            }

            UnityEngine.Debug.Log($"[RacesOfValheim] Config sync: {synced} entries admin-synced, {left} left local.");
        }

        private static bool ShouldSync(ConfigEntryBase entry)
        {
            Type type = entry.SettingType;
            if (type == typeof(KeyboardShortcut) || type == typeof(KeyCode)) return false;

            string section = entry.Definition.Section ?? "";
            string key = (entry.Definition.Key ?? "").ToLowerInvariant();

            // Keybinds are per client by nature.
            if (section.EndsWith("Keybinds", StringComparison.OrdinalIgnoreCase)) return false;

            if (LocalSections.Contains(section, StringComparer.OrdinalIgnoreCase)) return false;
            if (LocalKeyParts.Any(key.Contains)) return false;

            // Rotations, offsets and yaw only change how things are drawn, so
            // they stay per client. Reach stays synced, because it changes
            // distances and what can be hit.
            if ((key.Contains("rotation") || key.Contains("offset") || key.Contains("yaw")) && !key.Contains("reach"))
                return false;

            ConfigurationManagerAttributes attributes = entry.Description?.Tags?
                .OfType<ConfigurationManagerAttributes>()
                .FirstOrDefault();
            if (attributes != null && (attributes.CustomDrawer != null || attributes.ReadOnly == true)) return false;

            return true;
        }
    }

    // A local copy of the attribute type ConfigurationManager reads, so that
    // plugin does not have to be present.
    internal sealed class ConfigurationManagerAttributes
    {
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? Browsable;
        public string Category;
        public object DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public string DispName;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public Func<object, string> ObjToStr;
        public Func<string, object> StrToObj;
    }
}
