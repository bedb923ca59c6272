/*
 * Harmony postfixes make creatures of a race's faction stop fighting players of that race. The
 * IsEnemy postfix only ever turns true into false. The FindEnemy postfix asks IsEnemy again so
 * that a found player who is no longer an enemy is dropped, and the UpdateTarget postfix clears
 * static targets. Faction membership comes from matching prefab names against per-race sets, and a
 * grudge from RaceGrudge keeps hostility in place. Every postfix does nothing while
 * FactionsConfig.Hostility is off.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace RacesOfValheim
{
    /// <summary>
    /// Faction hostility: creatures of a race's faction don't treat a player of that race
    /// as an enemy unless they hold a grudge against them, and a thrall commanded by a race
    /// keeps the truce with that race's allied wild creatures.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new System.Type[] { typeof(Character), typeof(Character) })]
    public static class FactionHostilityPatch
    {
        private static readonly HashSet<string> NeraForestaMobs = new HashSet<string>
        {
            "Greyling", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman",
            "Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman", "Troll"
        };

        private static readonly HashSet<string> MontagnaMobs = new HashSet<string>
        {
            "Hatchling", "Wolf", "Ulv", "Fenring", "Fenring_Cultist",
            "Dverger", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "DvergerAshlands"
        };

        private static readonly HashSet<string> PaludeMobs = new HashSet<string>
        {
            "Ghost", "Skeleton", "Skeleton_NoArcher", "Skeleton_Poison",
            "Draugr", "Draugr_Elite", "Draugr_Ranged", "Wraith", "Leech",
            "Abomination", "Blob", "BlobElite", "BlobTar"
        };

        // Several races share one set instance. Keys are matched exactly and case-sensitively, so
        // a race missing here has no faction.
        private static readonly Dictionary<string, HashSet<string>> RaceFactionMobs = new Dictionary<string, HashSet<string>>
        {
            { "Trenta", NeraForestaMobs },
            { "Trol", NeraForestaMobs },
            { "Furling", NeraForestaMobs },
            { "Skadi", MontagnaMobs },
            { "Fenrir", MontagnaMobs },
            { "Dvergar", MontagnaMobs },
            { "Dvergur", MontagnaMobs },
            { "Aswid", PaludeMobs },
            { "Draugh", PaludeMobs },
            { "Skeleton", PaludeMobs }
        };

        public static bool IsSameFaction(Player player, Character monster)
        {
            if (player == null || monster == null) return false;
            // Uses this class's own race lookup, which returns null rather than "Human" when no
            // race is stored.
            return IsFactionMob(GetPlayerRace(player), monster.gameObject.name);
        }

        public static bool IsFactionMob(string race, string prefabName)
        {
            if (race == null || prefabName == null) return false;
            if (!RaceFactionMobs.TryGetValue(race, out HashSet<string> mobs)) return false;
            // Removes the "(Clone)" suffix that instantiation adds. For example,
            // "Greydwarf(Clone)" matches "Greydwarf", but "Greydwarf (1)" does not.
            return mobs.Contains(prefabName.Replace("(Clone)", "").Trim());
        }

        public static bool IsAlliedMob(string race, string prefabName)
        {
            if (race == null || prefabName == null) return false;
            // A creature is allied if it is a faction mob or counts as the race's kin.
            return IsFactionMob(race, prefabName) || RaceHostilityManager.IsRaceKin(race, prefabName);
        }

        public static string GetPlayerRace(Player player)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                string race = view.GetZDO().GetString("RacesOfValheim_Race", "");
                // An empty ZDO string falls through to the custom data, and a race found in
                // neither place gives null.
                if (!string.IsNullOrEmpty(race)) return race;
            }

            if (!player.m_customData.TryGetValue("Race", out string customRace)) return null;
            return customRace;
        }

        private static bool IsThrallTruce(Character thrallSide, Character wildSide)
        {
            // Players, tamed creatures and other thralls never count as the wild side.
            if (wildSide.IsPlayer() || wildSide.IsTamed()) return false;

            RaisedThrall thrall = thrallSide.GetComponent<RaisedThrall>();
            if (thrall == null || string.IsNullOrEmpty(thrall.m_commandingRace)) return false;

            if (wildSide.GetComponent<RaisedThrall>() != null) return false;
            if (!IsAlliedMob(thrall.m_commandingRace, wildSide.gameObject.name)) return false;

            foreach (Player player in Player.GetAllPlayers())
            {
                // A grudge the wild creature holds against any player ends the truce for every
                // thrall.
                if (RaceGrudge.Holds(wildSide, player)) return false;
            }

            return true;
        }

        // Parameter names match BaseAI.IsEnemy's own, which Harmony binds by name.
        public static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!FactionsConfig.Hostility) return;
            // A result that is already false is never changed, so this patch can only remove
            // hostility.
            if (!__result) return;
            if (a == null || b == null) return;

            // Checked in both directions, because either argument may be the thrall.
            if (IsThrallTruce(a, b) || IsThrallTruce(b, a))
            {
                __result = false;
                return;
            }

            Character playerSide = a.IsPlayer() ? a : b.IsPlayer() ? b : null;
            // When both are players, a is taken as the player and b as the monster.
            Character monster = a.IsPlayer() ? b : b.IsPlayer() ? a : null;
            Player player = playerSide as Player;
            if (player == null || monster == null) return;

            // A grudge keeps the original hostile result.
            if (RaceGrudge.Holds(monster, player)) return;

            if (IsSameFaction(player, monster))
                __result = false;
        }
    }

    /// <summary>
    /// Drops a monster's static target when a faction piece truce protects it, or when an
    /// allied player without a grudge is within range.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    public static class FactionStaticTargetPatch
    {
        private const float FactionCheckRange = 100f;

        public static void Postfix(MonsterAI __instance)
        {
            if (!FactionsConfig.Hostility) return;

            Traverse targetField = Traverse.Create(__instance).Field("m_targetStatic");
            Component target = targetField.GetValue() as Component;
            // Compared as a Unity object, so a destroyed target tests as null while the field
            // still holds a reference.
            if (target == null)
            {
                // Clear a reference to a destroyed object.
                if (targetField.GetValue() != null) targetField.SetValue(null);
                return;
            }

            Character character = Traverse.Create(__instance).Field<Character>("m_character").Value;
            if (character == null) return;

            if (FactionPieceTruce.Protects(target.gameObject, character))
            {
                targetField.SetValue(null);
                return;
            }

            // Any one qualifying player within 100 units clears the target, whoever it belongs to.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (Vector3.Distance(player.transform.position, character.transform.position) > FactionCheckRange) continue;
                if (RaceGrudge.Holds(character, player)) continue;
                if (!FactionHostilityPatch.IsAlliedMob(FactionHostilityPatch.GetPlayerRace(player), character.gameObject.name)) continue;

                targetField.SetValue(null);
                return;
            }
        }
    }

    /// <summary>
    /// Drops a player found by BaseAI.FindEnemy when the creature doesn't consider them an enemy.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    public static class FactionHuntPlayerPatch
    {
        public static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (!FactionsConfig.Hostility) return;
            if (__result == null || !__result.IsPlayer()) return;

            // Calls the creature's own IsEnemy again, so the faction rules above decide whether
            // the found player is dropped.
            if (!__instance.IsEnemy(__result))
                __result = null;
        }
    }

    public class FactionMerchant : MonoBehaviour
    {
        public FactionMerchantCatalog.ShopDefinition Shop;
    }
}
