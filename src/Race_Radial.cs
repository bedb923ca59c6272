/*
 * Adds one group to the game's radial menu listing the ability shortcuts of the local player's
 * race, plus shared ones. A Harmony postfix on ValheimRadialConfig.AddEmoteGroup calls AddGroup,
 * which works out the race, filters the static Entries table and, if anything remains,
 * instantiates a group element around a RaceRadialConfig. When the group is built,
 * InitRadialConfig makes one emote element per entry, names it with its bound key through a
 * reflected Name setter, and on click replays that key through RaceInput.Press. Settings are read
 * through delegates each time, so current bindings are used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Valheim.UI;

namespace RacesOfValheim
{
    // The radial grows a "Race" group per race: each race's own ability keys, with their bound
    // keys as the hint and their own trophy icon.
    public static class RaceRadial
    {
        // Who owns each ability. Every key here has a setting already; this reuses it.
        private class Entry
        {
            public string Race;
            public string Label;
            /// <summary>
            /// Read on every use rather than stored, so rebinding takes effect; a null setting
            /// hides the entry.
            /// </summary>
            public Func<ConfigEntry<KeyboardShortcut>> Key;
            public string Icon;
            /// <summary>
            /// Optional extra gate; when null, only the race decides.
            /// </summary>
            public Func<Player, bool> Available;
        }

        /// <summary>
        /// List order is the order of options in the group; an entry with a null Race is offered to
        /// every race that passes its Available check.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>
        {
            new Entry { Race = "Fenrir",  Label = "Wolf Form",       Key = () => FenrirConfig.WolfFormKey,           Icon = "TrophyWolf" },
            new Entry { Race = "Fenrir",  Label = "Fenrir Form",     Key = () => FenrirConfig.FenrirFormKey,         Icon = "TrophyFenring" },
            new Entry { Race = "Fenrir",  Label = "Cultist Form",    Key = () => FenrirConfig.CultistFormKey,        Icon = "TrophyCultist" },
            new Entry { Race = "Fenrir",  Label = "Howl",            Key = () => FenrirConfig.HowlKey,               Icon = "TrophyUlv" },
            new Entry { Race = "Aswid",   Label = "Bat Form",        Key = () => AswidConfig.BatFormKey,             Icon = "TrophyDeathsquito" },
            new Entry { Race = "Aswid",   Label = "Mist Form",       Key = () => AswidConfig.MistFormKey,            Icon = "TrophyWraith" },
            new Entry { Race = "Aswid",   Label = "Eclipse",         Key = () => AswidConfig.EclipseKey,             Icon = "TrophyFader" },
            new Entry { Race = "Aswid",   Label = "Tame",            Key = () => AswidConfig.TameKey,                Icon = "TrophyWolf" },
            new Entry { Race = "Aswid",   Label = "Devour",          Key = () => AswidConfig.ToggleDevourKey,        Icon = "TrophyDraugr" },
            new Entry { Race = "Skadi",   Label = "Drake Form",      Key = () => SkadiConfig.DrakeFormKey,           Icon = "TrophyHatchling" },
            new Entry { Race = "Skadi",   Label = "Moder Form",      Key = () => SkadiConfig.ModerFormKey,           Icon = "TrophyDragonQueen" },
            new Entry { Race = "Skadi",   Label = "Fader Form",      Key = () => SkadiConfig.FaderFormKey,           Icon = "TrophyFader" },
            new Entry { Race = "Trol",    Label = "True Form",       Key = () => TrolConfig.TrueFormKey,             Icon = "TrophyFrostTroll" },
            new Entry { Race = "Trol",    Label = "Throw Rock",      Key = () => TrolConfig.ThrowRockKey,            Icon = "Stone" },
            new Entry { Race = "Trol",    Label = "Grab Log",        Key = () => TrolConfig.GrabLogKey,              Icon = "Wood" },
            new Entry { Race = "Trenta",  Label = "Purple Rain",     Key = () => TrentaConfigManagement.PurpleRainKey, Icon = "Blueberries" },
            new Entry { Race = "Trenta",  Label = "Homecoming Portal", Key = () => TrentaConfigManagement.PortalKey,   Icon = "SurtlingCore" },
            new Entry { Race = "Trenta",  Label = "Muspell Form",    Key = () => TrentaConfigManagement.MuspellKey,    Icon = "TrophySurtling" },
            new Entry { Race = "Dvergar", Label = "Runic Ping",      Key = () => DvergarConfigManagement.RunicPingKey, Icon = "TrophyDvergr" },
            new Entry { Race = "Dvergar", Label = "Runic Overcharge", Key = () => DvergarConfigManagement.RunicOverchargeKey, Icon = "Eitr" },
            new Entry { Race = "Sverm",   Label = "Ravager Strain",  Key = () => SvermConfigManagement.RavagerKey,     Icon = "TrophySeekerBrute" },
            new Entry { Race = null,      Label = "Grow Claws",      Key = () => RaceClawsConfig.ActivateKey,        Icon = "TrophyWolf",
                        Available = player => RaceClawSet.For(player) != null },
        };

        public static void AddGroup(IRadialConfig back, RadialBase radial, List<RadialMenuElement> elements)
        {
            Player player = Player.m_localPlayer;
            // Without a local player, a radial or the game's group template, nothing is added and
            // no error is raised.
            if (player == null || radial == null || elements == null) return;
            if (RadialData.SO == null || RadialData.SO.GroupElement == null) return;

            string race = RaceOf(player);
            List<Entry> shown = For(player, race);
            // No empty group is added, e.g. a Human without claws gets no Race group at all.
            if (shown.Count == 0) return;

            // A copy of the game's group template; the config supplies its name, icon and
            // contents.
            GroupElement group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
            group.Init(new RaceRadialConfig(race, shown), back, radial);
            elements.Add(group);
        }

        private static List<Entry> For(Player player, string race)
        {
            var result = new List<Entry>();
            foreach (Entry entry in Entries)
            {
                // Example: race "Trol" keeps the three Trol entries, skips every other race's, and
                // keeps Grow Claws only if RaceClawSet.For returns a set.
                if (entry.Race != null && entry.Race != race) continue;
                if (entry.Available != null && !entry.Available(player)) continue;
                // Skipping unset shortcuts keeps InitRadialConfig from dereferencing a null
                // setting.
                if (entry.Key() == null) continue;
                result.Add(entry);
            }
            return result;
        }

        // The race on the network object wins; otherwise the player's saved data.
        private static string RaceOf(Player player)
        {
            var netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                // An empty or "Human" value on the network object falls through to the saved
                // custom data.
                string race = netView.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(race) && race != "Human")
                    return race;
            }

            string custom;
            // The saved value is returned as stored; with neither source the race is "Human".
            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out custom))
                return custom;
            return "Human";
        }

        private static Sprite IconOf(string prefabName)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefabName)) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Checks for icons before GetIcon, so a missing prefab or one without icons yields
            // null.
            if (drop == null || drop.m_itemData?.m_shared?.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0)
                return null;
            return drop.m_itemData.GetIcon();
        }

        /// <summary>
        /// RadialMenuElement's Name setter is reached by reflection; if it is not found this is
        /// null and the ?. call leaves options unnamed.
        /// </summary>
        private static readonly MethodInfo SetName =
            AccessTools.PropertySetter(typeof(RadialMenuElement), "Name");

        // One race's group: every option is an emote element pressing that ability.
        private class RaceRadialConfig : IRadialConfig
        {
            private readonly string m_race;
            private readonly List<Entry> m_entries;

            public RaceRadialConfig(string race, List<Entry> entries)
            {
                m_race = race;
                m_entries = entries;
            }

            /// <summary>
            /// The group title is the raw race string, not a localized one.
            /// </summary>
            public string LocalizedName => m_race;

            /// <summary>
            /// The group shows the icon of its first option.
            /// </summary>
            public Sprite Sprite => m_entries.Count > 0 ? IconOf(m_entries[0].Icon) : null;

            public void InitRadialConfig(RadialBase radial)
            {
                var elements = new List<RadialMenuElement>();
                foreach (Entry entry in m_entries)
                {
                    RadialMenuElement option = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
                    Entry captured = entry;

                    // A shortcut bound to KeyCode.None gives just "Wolf Form"; one bound to G
                    // gives "Wolf Form (G)".
                    string keyLabel = entry.Key().Value.MainKey == KeyCode.None ? "" : entry.Key().Value.ToString();
                    SetName?.Invoke(option, new object[] { string.IsNullOrEmpty(keyLabel) ? entry.Label : entry.Label + " (" + keyLabel + ")" });

                    option.Interact = () =>
                    {
                        // Replays the binding as it is at click time, not at build time.
                        RaceInput.Press(captured.Key().Value);
                        return true;
                    };
                    // Any choice closes the menu.
                    option.CloseOnInteract = () => true;

                    Sprite icon = IconOf(entry.Icon);
                    if (option.Icon != null)
                    {
                        // The icon image is hidden when the prefab has no icon, rather than
                        // showing an empty sprite.
                        option.Icon.gameObject.SetActive(icon != null);
                        option.Icon.sprite = icon;
                    }

                    elements.Add(option);
                }

                // Hands the finished options to the radial to lay out.
                radial.ConstructRadial(elements);
            }
        }
    }

    // Added after the emote group is built.
    [HarmonyPatch(typeof(ValheimRadialConfig), "AddEmoteGroup")]
    public static class RaceRadial_AddEmoteGroup_Patch
    {
        public static void Postfix(ValheimRadialConfig __instance, RadialBase radial, List<RadialMenuElement> elements)
        {
            try
            {
                // Runs after the game has added its emote group; the catch keeps a failure here
                // from reaching the game's menu building.
                RaceRadial.AddGroup(__instance, radial, elements);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"[RaceRadial] Could not add the race group to the radial menu: {e}");
            }
        }
    }
}
