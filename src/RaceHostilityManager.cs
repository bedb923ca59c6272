/*
 * After the game decides that two characters are enemies, this can turn the result to friendly
 * when one is a player and the other is a monster of that player's race kin. The flip is skipped
 * while a player's hit is in progress or while the monster holds a grudge against that player, so
 * kin can still fight back. Kinship is decided by matching substrings of the lowercased object
 * name, with a set of fragments per race. Aswid's set grows as boss progression rises.
 */
using HarmonyLib;
using System;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Utils;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new Type[] { typeof(Character), typeof(Character) })]
    public static class RaceHostilityManager
    {
        public static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!FactionsConfig.Hostility) return;
            // Only hostile results are touched; this patch never turns friendly characters into
            // enemies.
            if (!__result) return; 
            if (a == null || b == null) return;

            // A hit the player is landing right now stays hostile.
            if (RaceGrudge.PlayerStrikes(a)) return;

            // If neither character is a player, both stay null; Holds and the check below then
            // leave the result unchanged.
            Character player  = a.IsPlayer() ? a : (b.IsPlayer() ? b : null);
            Character monster = a.IsPlayer() ? b : (b.IsPlayer() ? a : null);

            // A remembered grudge keeps the monster hostile.
            if (RaceGrudge.Holds(monster, player)) return;

            if (player != null && monster != null)
            {
                var human = player as Player;
                if (human != null && IsRaceKin(FactionHostilityPatch.GetPlayerRace(human), monster.gameObject.name))
                    __result = false;
            }
        }

        public static bool IsRaceKin(string playerRace, string monsterName)
        {
            if (playerRace == null || monsterName == null) return false;
            // Lowercasing once lets every check use lowercase fragments; any name containing a
            // fragment matches.
            var name     = monsterName.ToLower();

            if (playerRace == "Fenrir")
            {
                if (name.Contains("wolf") || name.Contains("fenring") || name.Contains("ulv") || name.Contains("cultist"))
                    return true;
            }

            if (playerRace == "Aswid")
            {
                // Kinship grows with boss progression.
                int progression = BossProgressionManager.GetCurrentProgressionState();

                if (progression >= 2 && name.Contains("boar")) return true;
                if (progression >= 3 && name.Contains("bear")) return true;
                if (progression >= 4 && (name.Contains("leech") || name.Contains("ghost") || name.Contains("wraith"))) return true;
                if (progression >= 5 && name.Contains("wolf")) return true;
                if (progression >= 6 && (name.Contains("lox") || name.Contains("deathsquito"))) return true;
                if (progression >= 7 && (name.Contains("hare") || name.Contains("gjall"))) return true;
                if (progression >= 8 && (name.Contains("asksvin") || name.Contains("volture") || name.Contains("vulture") || name.Contains("valkyrie"))) return true;
            }

            if (playerRace == "Draugh")
            {
                if (name.Contains("skeleton") || name.Contains("draugr") || name.Contains("ghost") || name.Contains("wraith")) return true;
            }

            if (playerRace == "Trenta")
            {
                // Goblins count, but not the goblin king, Hildir's or the brute bros.
                bool goblin = name.Contains("goblin") && !name.Contains("goblinking")
                    && !name.Contains("hildir") && !name.Contains("brutebros");
                if (name.Contains("greyling") || name.Contains("greydwarf") || goblin ||
                    name.Contains("troll") || name.Contains("leech") || name.Contains("deathsquito"))
                    return true;
            }

            if (playerRace == "Sverm")
            {
                // The bonemass exclusion overrides every fragment listed before it.
                if ((name.Contains("blob") || name.Contains("leech") || name.Contains("tick") ||
                    name.Contains("deathsquito") || name.Contains("gjall") || name.Contains("seeker")) && !name.Contains("bonemass"))
                    return true;
            }

            // Unknown races and unmatched names are never kin.
            return false;
        }
    }
}
