/*
 * Reserves certain buildable pieces, looked up by prefab name, for a fixed list of races. A
 * Harmony postfix on Player.HaveRequirements refuses placement in CanBuild mode for players
 * outside those races. A second patch on Hud.SetupPieceInfo shifts the requirement rows down by
 * one and fills the top row with the allowed races. For, Allows and NameOf are the shared helpers
 * both patches use. The player's race comes from FactionHostilityPatch.GetPlayerRace and is
 * compared as an exact, case-sensitive string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    /// <summary>
    /// A fixed set of buildable stations is reserved for their own race. Everyone can still see
    /// the menu entry; actually placing one is refused for anyone outside the race.
    /// </summary>
    public static class RaceStationLock
    {
        /// <summary>Prefab name → races that may place it.</summary>
        private static readonly Dictionary<string, string[]> Races = new Dictionary<string, string[]>
        {
            { "TrolWarTotem", new[] { "Trol" } },
            { "DraughBodyPile", new[] { "Draugh" } },
            { "DvergarContractBank", new[] { "Dvergar" } },
            { "DvergarRuneBarrel", new[] { "Dvergar" } },
            { "FenrirPackTrough", new[] { "Fenrir" } },
            { "SkadiCrystalGolemSeed", new[] { "Skadi" } },
            { "ServantTable", new[] { "Skeleton", "Skadi" } },
            { "CookTable", new[] { "Skadi" } },
            { "SkeletonBonePile", new[] { "Skeleton" } },
            { "SkeletonSentrySeed", new[] { "Skeleton" } },
            { "SvermBroodMound", new[] { "Sverm" } },
            { "SvermHiveMarket", new[] { "Sverm" } },
            { "TrentaElderRoot", new[] { "Trenta" } },
            { "TrentaComposter", new[] { "Trenta" } },
            { "TrentaHeartwoodGrove", new[] { "Trenta" } },
            { "AswidBloodRefinery", new[] { "Aswid" } }
        };

        /// <summary>
        /// Returns null for a null piece or an unlisted prefab, which callers treat as unreserved.
        /// Otherwise it returns the shared array stored in Races, so callers must not modify it.
        /// </summary>
        public static string[] For(Piece piece)
        {
            return piece == null
                ? null
                : Races.TryGetValue(Utils.GetPrefabName(piece.gameObject), out string[] races) ? races : null;
        }

        /// <summary>
        /// A null list means the piece is unreserved and allows anyone, even a null player. For a
        /// reserved piece, a null player or a player with no race is refused. For example,
        /// ServantTable allows both "Skeleton" and "Skadi".
        /// </summary>
        public static bool Allows(Player player, string[] races)
        {
            if (races == null)
                return true; // an unreserved station
            if (player == null)
                return false;
            string race = FactionHostilityPatch.GetPlayerRace(player);
            return race != null && races.Contains(race);
        }

        /// <summary>
        /// Builds the localization key from the lowercased race, so "Skeleton" becomes
        /// "rov_race_skeleton_name".
        /// </summary>
        public static string NameOf(string race) => ModText.Get($"rov_race_{race.ToLowerInvariant()}_name");

        /// <summary>
        /// Refuses placing a reserved station for anyone outside its races.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        public static class RaceStation_HaveRequirements_Patch
        {
            // This postfix can only turn a true result into false, never the reverse. It only acts
            // in CanBuild mode and leaves every other mode untouched.
            public static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                if (!__result || mode != Player.RequirementMode.CanBuild)
                    return;
                if (!RaceStationLock.Allows(__instance, RaceStationLock.For(piece)))
                    __result = false;
            }
        }

        /// <summary>
        /// Shows the races that may build a reserved station as an extra first row of the build
        /// menu's requirement list, flashing red when the local player is not one of them.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        public static class RaceStation_PieceInfo_Patch
        {
            // Clears the red tint a previous reserved station may have left on any row.
            public static void Prefix(Hud __instance)
            {
                if (__instance.m_requirementItems == null)
                    return;

                // Every row's name goes back to white before the game fills the rows. Without
                // this, a red tint copied by CopyRow or set on row 0 would remain when a normal
                // piece reuses the row.
                foreach (GameObject shown in __instance.m_requirementItems)
                {
                    TMP_Text text = shown != null ? shown.transform.Find("res_name")?.GetComponent<TMP_Text>() : null;
                    if (text != null)
                        text.color = Color.white;
                }
            }

            public static void Postfix(Hud __instance, Piece piece)
            {
                string[] races = RaceStationLock.For(piece);
                // Unreserved pieces keep the game's normal rows.
                if (races == null || races.Length == 0 || __instance.m_requirementItems == null)
                    return;

                GameObject[] rows = __instance.m_requirementItems;
                // Counts the rows the game filled: one per resource plus one for a crafting
                // station. For example, 3 resources and a station give 4 rows, at indices 0 to 3.
                // If no spare row is left after them, nothing is inserted.
                int shownRows = piece.m_resources.Length + (piece.m_craftingStation != null ? 1 : 0);
                if (shownRows >= rows.Length)
                    return;

                // Copies from the bottom up so each row is read before it is overwritten. With 4
                // rows, i=4 copies row 3 to row 4, and so on down to i=1, which copies row 0 to
                // row 1 and frees row 0.
                for (int i = shownRows; i > 0; i--)
                    CopyRow(rows[i - 1], rows[i]);

                GameObject namesRow = rows[0];
                Image icon = namesRow.transform.Find("res_icon")?.GetComponent<Image>();
                TMP_Text names = namesRow.transform.Find("res_name")?.GetComponent<TMP_Text>();
                TMP_Text count = namesRow.transform.Find("res_amount")?.GetComponent<TMP_Text>();
                UITooltip tooltip = namesRow.GetComponent<UITooltip>();
                if (icon == null || names == null || count == null)
                    return;

                namesRow.SetActive(true);
                icon.gameObject.SetActive(true);
                names.gameObject.SetActive(true);
                count.gameObject.SetActive(true);

                // The races' localized names are joined with " / " as the row text and tooltip,
                // and the icon comes from the first listed race.
                string row = string.Join(" / ", races.Select(RaceStationLock.NameOf));
                icon.sprite = RacesOfValheim.RaceIcon(races[0]);
                names.text = row;
                if (tooltip != null)
                    tooltip.m_text = row;
                // The amount is blank because the race row is a condition, not a quantity.
                count.text = "";

                bool allows = RaceStationLock.Allows(Player.m_localPlayer, races);
                // Players outside the races see a gray icon.
                icon.color = allows ? Color.white : Color.gray;
                // The name is white for allowed players. For others, the colour is chosen from the
                // time at this call: red while sin(10·t) is positive and white otherwise, which
                // switches about every 0.31 seconds.
                names.color = allows || Mathf.Sin(Time.time * 10) <= 0 ? Color.white : Color.red;
            }

            /// <summary>Copies one row's visibility, icon, texts and tooltip onto another.</summary>
            private static void CopyRow(GameObject from, GameObject to)
            {
                // Copies the row's active state and that of its three children, then the icon
                // sprite and colour, the name and amount texts with their colours, and the tooltip
                // text. Any child missing on either side is skipped on its own.
                to.SetActive(from.activeSelf);
                foreach (string child in new[] { "res_icon", "res_name", "res_amount" })
                {
                    Transform source = from.transform.Find(child);
                    Transform target = to.transform.Find(child);
                    if (source == null || target == null)
                        continue;
                    target.gameObject.SetActive(source.gameObject.activeSelf);
                }

                Image fromIcon = from.transform.Find("res_icon")?.GetComponent<Image>();
                Image toIcon = to.transform.Find("res_icon")?.GetComponent<Image>();
                if (fromIcon != null && toIcon != null)
                {
                    toIcon.sprite = fromIcon.sprite;
                    toIcon.color = fromIcon.color;
                }

                foreach (string child in new[] { "res_name", "res_amount" })
                {
                    TMP_Text source = from.transform.Find(child)?.GetComponent<TMP_Text>();
                    TMP_Text target = to.transform.Find(child)?.GetComponent<TMP_Text>();
                    if (source != null && target != null)
                    {
                        target.text = source.text;
                        target.color = source.color;
                    }
                }

                UITooltip from_tooltip = from.GetComponent<UITooltip>();
                UITooltip to_tooltip = to.GetComponent<UITooltip>();
                if (from_tooltip != null && to_tooltip != null)
                {
                    to_tooltip.m_text = from_tooltip.m_text;
                }
            }
        }
    }
}
