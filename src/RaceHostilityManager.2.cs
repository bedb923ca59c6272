/*
 * Narrows BaseAI.IsEnemy after it runs. When a player and another character are judged enemies,
 * the result becomes false if that character counts as kin to the player's race, unless it holds a
 * grudge against that player. The postfix can only clear a true result; it never creates
 * hostility.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    public static class RaceHostilityManager
    {
        public static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!FactionsConfig.Hostility) return;
            if (!__result) return;
            if (a == null || b == null) return;

            // If both are players, a is taken as the player and b as the monster. If neither is,
            // both stay null and the result is unchanged.
            Character player = a.IsPlayer() ? a : (b.IsPlayer() ? b : null);
            Character monster = a.IsPlayer() ? b : (b.IsPlayer() ? a : null);

            // Checked before kinship, so a provoked kin monster stays hostile to the player who
            // attacked it.
            if (RaceGrudge.Holds(monster, player)) return;

            if (player != null && monster != null)
            {
                var p = player as Player;
                if (p != null && IsRaceKin(global::RacesOfValheim.FactionHostilityPatch.GetPlayerRace(p), monster.gameObject.name))
                    __result = false;
            }
        }

        // Matches the race name exactly, and looks for lowercase substrings in the monster's
        // GameObject name, so a name such as Wolf(Clone) matches wolf.
        public static bool IsRaceKin(string playerRace, string monsterName)
        {
            if (playerRace == null || monsterName == null) return false;
            string lName = monsterName.ToLower();

            if (playerRace == "Fenrir" && (lName.Contains("wolf") || lName.Contains("fenring") || lName.Contains("ulv") || lName.Contains("cultist"))) return true;

            if (playerRace == "Aswid")
            {
                // Aswid kinship widens with boss progression, and each tier adds to those below
                // it. At state 3, boars and bears are kin, but wolves only from state 5.
                int state = BossProgressionManager.GetCurrentProgressionState();
                
                if (state >= 2 && lName.Contains("boar")) return true;
                if (state >= 3 && lName.Contains("bear")) return true;
                if (state >= 4 && (lName.Contains("leech") || lName.Contains("ghost") || lName.Contains("wraith"))) return true;
                if (state >= 5 && lName.Contains("wolf")) return true;
                if (state >= 6 && (lName.Contains("lox") || lName.Contains("deathsquito"))) return true;
                if (state >= 7 && (lName.Contains("hare") || lName.Contains("gjall"))) return true;
                if (state >= 8 && (lName.Contains("asksvin") || lName.Contains("volture") || lName.Contains("vulture") || lName.Contains("valkyrie"))) return true;
            }

            if (playerRace == "Draugh" && (lName.Contains("skeleton") || lName.Contains("draugr") || lName.Contains("ghost") || lName.Contains("wraith"))) return true;
            // Goblins count as kin unless the name also contains goblinking, hildir or brutebros.
            if (playerRace == "Trenta" && ((lName.Contains("greyling") || lName.Contains("greydwarf") || (lName.Contains("goblin") && !lName.Contains("goblinking") && !lName.Contains("hildir") && !lName.Contains("brutebros"))) || lName.Contains("troll") || lName.Contains("leech") || lName.Contains("deathsquito"))) return true;
            // Any name containing bonemass is excluded, even if it also matches one of the other
            // words.
            if (playerRace == "Sverm" && ((lName.Contains("blob") || lName.Contains("leech") || lName.Contains("tick") || lName.Contains("deathsquito") || lName.Contains("gjall") || lName.Contains("seeker")) && !lName.Contains("bonemass"))) return true;

            return false;
        }
    }
}
