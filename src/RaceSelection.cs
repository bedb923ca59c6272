/*
 * Adds a race ability group to the radial menu. A Harmony postfix on the stock emote-group builder
 * calls AddGroup. AddGroup resolves the local player's race, filters the static Entries table by
 * race, progression gate and key, and appends a group element when any entry remains. The group's
 * RaceRadialConfig builds one emote element per entry when its page is built. Each element's label
 * carries the key chord and any on/off state. Clicking an element runs the entry's direct action
 * or simulates its key press, then closes the menu.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Valheim.UI;

namespace RacesOfValheim
{
    /// <summary>
    /// Puts each race's key-bound abilities on the radial menu as a group added next to the
    /// stock emote group.
    ///
    /// Each element captures its own entry, so the key config entry is read when the element
    /// is used rather than from shared state at click time.
    /// </summary>
    public static class RaceRadial
    {
        private class Entry
        {
            /// <summary>Race required (null = any race, used for the shared claw ability)</summary>
            public string Race;
            public string Label;
            /// <summary>
            /// For hides the entry when this returns null. InitRadialConfig reads its Value for the
            /// label chord, and again at click time for the simulated press, so a rebinding made
            /// after the page is built still fires but shows the old chord.
            /// </summary>
            public Func<ConfigEntry<KeyboardShortcut>> Key;
            /// <summary>Prefab whose inventory icon is shown (e.g. "TrophyWolf" for Fenrir's forms)</summary>
            public string Icon;
            /// <summary>Optional gate deciding whether the entry is shown</summary>
            public Func<Player, bool> Available;
            /// <summary>Optional direct action used instead of a simulated key press.</summary>
            public Action<Player> Run;
            /// <summary>Optional current on/off state for GUI-flag commands.</summary>
            public Func<bool> State;
        }

        /// <summary>
        /// Table order is the order shown in the group, since For keeps it. An entry with a Run
        /// action skips the simulated key press, and a State adds on/off text to its label. The
        /// Available gates compare the progression state against fixed thresholds.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>
        {
            new Entry { Race = "Fenrir", Label = "Wolf Form", Key = () => FenrirConfig.WolfFormKey, Icon = "TrophyWolf" },
            new Entry { Race = "Fenrir", Label = "Fenrir Form", Key = () => FenrirConfig.FenrirFormKey, Icon = "TrophyFenring" },
            new Entry { Race = "Fenrir", Label = "Cultist Form", Key = () => FenrirConfig.CultistFormKey, Icon = "TrophyCultist" },
            new Entry { Race = "Fenrir", Label = "Howl", Key = () => FenrirConfig.HowlKey, Icon = "TrophyUlv" },

            new Entry { Race = "Aswid", Label = "Bat Form", Key = () => AswidConfig.BatFormKey, Icon = "TrophyDeathsquito" },
            new Entry { Race = "Aswid", Label = "Mist Form", Key = () => AswidConfig.MistFormKey, Icon = "TrophyWraith" },
            new Entry { Race = "Aswid", Label = "Eclipse", Key = () => AswidConfig.EclipseKey, Icon = "TrophyFader" },
            new Entry { Race = "Aswid", Label = "Tame", Key = () => AswidConfig.TameKey, Icon = "TrophyWolf" },
            new Entry { Race = "Aswid", Label = "Devour", Key = () => AswidConfig.ToggleDevourKey, Icon = "TrophyDraugr" },

            new Entry { Race = "Skadi", Label = "Drake Form", Key = () => SkadiConfig.DrakeFormKey, Icon = "TrophyHatchling" },
            new Entry { Race = "Skadi", Label = "Moder Form", Key = () => SkadiConfig.ModerFormKey, Icon = "TrophyDragonQueen" },
            new Entry { Race = "Skadi", Label = "Fader Form", Key = () => SkadiConfig.FaderFormKey, Icon = "TrophyFader" },

            new Entry { Race = "Trol", Label = "True Form", Key = () => TrolConfig.TrueFormKey, Icon = "TrophyFrostTroll" },
            new Entry { Race = "Trol", Label = "Throw Rock", Key = () => TrolConfig.ThrowRockKey, Icon = "Stone" },
            new Entry { Race = "Trol", Label = "Grab Log", Key = () => TrolConfig.GrabLogKey, Icon = "Wood" },

            new Entry { Race = "Trenta", Label = "Purple Rain", Key = () => TrentaConfigManagement.PurpleRainKey, Icon = "Blueberries" },
            new Entry { Race = "Trenta", Label = "Homecoming Portal", Key = () => TrentaConfigManagement.PortalKey, Icon = "SurtlingCore" },
            new Entry { Race = "Trenta", Label = "Muspell Form", Key = () => TrentaConfigManagement.MuspellKey, Icon = "TrophySurtling" },

            new Entry { Race = "Dvergar", Label = "Runic Ping", Key = () => DvergarConfigManagement.RunicPingKey, Icon = "TrophyDvergr" },
            new Entry { Race = "Dvergar", Label = "Runic Overcharge", Key = () => DvergarConfigManagement.RunicOverchargeKey, Icon = "Eitr" },

            new Entry { Race = "Alfar", Label = "Skrid (Blink)", Key = () => AlfarPowerConfig.SkridKey, Icon = "Eitr", Available = p => BossProgressionManager.GetCurrentProgressionState() >= AlfarPowerConfig.SkridState },
            new Entry { Race = "Alfar", Label = "Mining Drones", Key = () => AlfarPowerConfig.GrafvaettirKey, Icon = "TrophyDeathsquito", Available = p => BossProgressionManager.GetCurrentProgressionState() >= AlfarPowerConfig.GrafvaettirState },
            new Entry { Race = "Alfar", Label = "Kall (Telekinesis)", Key = () => AlfarPowerConfig.KallKey, Icon = "Thunderstone", Available = p => BossProgressionManager.GetCurrentProgressionState() >= AlfarPowerConfig.KallState },
            new Entry { Race = "Alfar", Label = "Ljosstorm", Key = () => AlfarPowerConfig.LjosstormKey, Icon = "OrbThunderBlood", Available = p => BossProgressionManager.GetCurrentProgressionState() >= AlfarPowerConfig.LjosstormState },
            new Entry { Race = "Alfar", Label = "Kyrr (Stasis)", Key = () => AlfarPowerConfig.KyrrKey, Icon = "FreezeGland", Available = p => BossProgressionManager.GetCurrentProgressionState() >= AlfarPowerConfig.KyrrState },
            new Entry { Race = "Alfar", Label = "Sameining (Archon)", Key = () => AlfarPowerConfig.SameiningKey, Icon = "TrophyFader", Available = p => BossProgressionManager.GetCurrentProgressionState() >= AlfarPowerConfig.SameiningState },
            new Entry { Race = "Alfar", Label = "Eitr Shield", Key = () => AlfarPowerConfig.ToggleShieldKey, Icon = "Eitr", Run = AlfarPowers.ToggleShield, State = () => AlfarPowerConfig.ShieldEnabled.Value },
            new Entry { Race = "Alfar", Label = "Utsog", Key = () => AlfarPowerConfig.ToggleUtsogKey, Icon = "Eitr", Run = AlfarPowers.ToggleUtsog, State = () => AlfarPowerConfig.UtsogEnabled.Value, Available = p => BossProgressionManager.GetCurrentProgressionState() >= AlfarPowerConfig.UtsogState },

            new Entry { Race = "Sverm", Label = "Ravager Strain", Key = () => SvermConfigManagement.RavagerKey, Icon = "TrophySeekerBrute" },

            new Entry { Race = "Skeleton", Label = "Summon on Kill", Key = () => SkeletonConfig.SummonToggleKey, Icon = "StaffSkeleton",
                Available = p => SkeletonProgression.GetRules(BossProgressionManager.GetCurrentProgressionState()).SummonOnKill },

            // shared pouch ability: any race, gated by whether the player even has a set
            new Entry { Race = null, Label = "Grow Claws", Key = () => RaceClawsConfig.ActivateKey, Icon = "TrophyWolf",
                Available = p => RaceClawSet.For(p) != null }
        };

        /// <summary>setter of the Name property on the RadialMenuElement base</summary>
        private static readonly MethodInfo SetName =
            AccessTools.PropertySetter(typeof(RadialMenuElement), "Name");

        /// <summary>
        /// Adds nothing when the local player, radial, element list, radial data or group template
        /// is missing. It also adds nothing when no entry passes the filters, so no empty group
        /// appears. The group goes at the end of the list the vanilla method built.
        /// </summary>
        public static void AddGroup(IRadialConfig back, RadialBase radial, List<RadialMenuElement> elements)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || radial == null || elements == null)
            {
                return;
            }
            if (RadialData.SO == null || RadialData.SO.GroupElement == null)
            {
                return;
            }

            // "Human" matches no race-specific entry, so only the shared claw entry can appear for
            // it.
            string race = RaceOf(localPlayer);
            List<Entry> shown = For(localPlayer, race);
            if (shown.Count == 0)
            {
                return;
            }

            // Each call makes a fresh copy of the group template. The calling vanilla config is
            // passed as back.
            GroupElement group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
            group.Init(new RaceRadialConfig(race, shown), back, radial);
            elements.Add(group);
        }

        /// <summary>
        /// Checks run in order: race, then the Available gate, then the key. A gate runs only for
        /// entries of the player's race. Rejecting a null key protects the later Key().Value reads.
        /// Example: an Alfar at state 4 gets Skrid, Mining Drones, Kall, Eitr Shield and Utsog.
        /// Ljosstorm (5), Kyrr (7) and Sameining (8) are left out. Grow Claws is added if
        /// RaceClawSet.For returns a set.
        /// </summary>
        private static List<Entry> For(Player player, string race)
        {
            List<Entry> result = new List<Entry>();
            foreach (Entry entry in Entries)
            {
                if (entry.Race != null && entry.Race != race)
                {
                    continue;
                }
                if (entry.Available != null && !entry.Available(player))
                {
                    continue;
                }
                if (entry.Key() == null)
                {
                    continue;
                }
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// The ZDO-synced race wins only when the view is valid and the value is neither empty nor
        /// "Human". Otherwise the "Race" custom data value is returned as stored, even if empty.
        /// The last fallback is "Human".
        /// </summary>
        private static string RaceOf(Player player)
        {
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                string synced = nview.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(synced) && synced != "Human")
                {
                    return synced;
                }
            }
            string race;
            if (player.m_customData != null && player.m_customData.TryGetValue("Race", out race))
            {
                return race;
            }
            return "Human";
        }

        /// <summary>item icon for a form's trophy, the same inventory lookup the bars use</summary>
        private static Sprite IconOf(string prefabName)
        {
            // Returns null before ObjectDB exists or for an empty name. The group icon then shows
            // nothing.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Prefabs without an ItemDrop or without icons give null, so GetIcon is only reached
            // when an icon exists.
            if (item == null || item.m_itemData?.m_shared?.m_icons == null || item.m_itemData.m_shared.m_icons.Length == 0)
            {
                return null;
            }
            return item.m_itemData.GetIcon();
        }

        /// <summary>the sub-list: the race's entries, each built as an emote element,
        /// labelled with the race and shown with the first entry's icon</summary>
        private class RaceRadialConfig : IRadialConfig
        {
            private readonly string m_race;
            /// <summary>
            /// The list built by For is kept as passed, without a copy.
            /// </summary>
            private readonly List<Entry> m_entries;

            public RaceRadialConfig(string race, List<Entry> entries)
            {
                m_race = race;
                m_entries = entries;
            }

            /// <summary>
            /// The group title is the raw race string, with no localization.
            /// </summary>
            public string LocalizedName => m_race;

            /// <summary>
            /// AddGroup never passes an empty list. The count check only guards direct use.
            /// </summary>
            public Sprite Sprite => m_entries.Count > 0 ? RaceRadial.IconOf(m_entries[0].Icon) : null;

            /// <summary>
            /// Every call makes new elements, so labels show the key bindings and toggle states
            /// current at that moment.
            /// </summary>
            public void InitRadialConfig(RadialBase radial)
            {
                List<RadialMenuElement> elements = new List<RadialMenuElement>();
                foreach (Entry current in m_entries)
                {
                    RadialMenuElement element = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
                    // The Interact closure below captures this per-entry variable.
                    Entry entry = current;
                    KeyboardShortcut shortcut = current.Key().Value;
                    // An unbound key (MainKey None) gets no chord suffix. A bound one turns "Howl"
                    // into "Howl (" + shortcut text + ")".
                    string chord = shortcut.MainKey == KeyCode.None ? "" : shortcut.ToString();
                    // For example, Eitr Shield with ShieldEnabled true reads "Eitr Shield: " plus
                    // the "rov_radial_on" text, then any chord.
                    string baseLabel = entry.State == null
                        ? entry.Label
                        : entry.Label + ": " + ModText.Get(entry.State() ? "rov_radial_on" : "rov_radial_off");
                    // The Name setter is found by reflection. If it is missing, the element keeps
                    // the template's name instead of throwing.
                    SetName?.Invoke(element, new object[] { string.IsNullOrEmpty(chord) ? baseLabel : baseLabel + " (" + chord + ")" });
                    // Run takes precedence over a key press. With no local player at click time
                    // nothing runs, but the click still counts as handled.
                    element.Interact = () =>
                    {
                        if (entry.Run != null)
                        {
                            Player player = Player.m_localPlayer;
                            if (player != null) entry.Run(player);
                        }
                        else
                        {
                            RaceInput.Press(entry.Key().Value);
                        }
                        return true;
                    };
                    // The menu closes after any element is clicked.
                    element.CloseOnInteract = () => true;
                    Sprite icon = RaceRadial.IconOf(entry.Icon);
                    // The icon object is hidden when no sprite was found, so the template's image
                    // never shows for it.
                    if (element.Icon != null)
                    {
                        element.Icon.gameObject.SetActive(icon != null);
                        element.Icon.sprite = icon;
                    }
                    elements.Add(element);
                }
                // Hands the finished list to the radial to lay out.
                radial.ConstructRadial(elements);
            }
        }
    }

    /// <summary>adds the race group to the vanilla radial (see RaceRadial)</summary>
    [HarmonyPatch(typeof(ValheimRadialConfig), "AddEmoteGroup")]
    public static class RaceRadial_AddEmoteGroup_Patch
    {
        /// <summary>
        /// Runs after the vanilla emote group is added. Any exception is logged as a warning and
        /// kept from leaving the vanilla method.
        /// </summary>
        public static void Postfix(ValheimRadialConfig __instance, RadialBase radial, List<RadialMenuElement> elements)
        {
            try
            {
                RaceRadial.AddGroup(__instance, radial, elements);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[RaceRadial] Could not add the race group to the radial menu: " + e);
            }
        }
    }
}
