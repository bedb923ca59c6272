/*
 * Gives creatures that carry an AlfarMark a different damage rule through two Harmony prefixes.
 * Both start from AlfarMark.Of, which follows a hit back to its attacker's component, so a hit
 * with no marked attacker passes through untouched. On characters, a marked hit is dropped when it
 * targets the attacker itself or a non-enemy, and it is turned into lightning against an enemy. On
 * structures, rocks and trees, the Damage method is skipped outright.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Marks a creature as one of the Alfar's. Its hits do no damage to
    /// structures, rocks and trees, nor to characters that are not its
    /// enemies; against its enemies its damage is turned into lightning.
    /// </summary>
    public class AlfarMark : MonoBehaviour
    {
        /// <summary>
        /// The mark of the hit's attacker, or null when there is no
        /// attacker or it is not marked.
        /// </summary>
        /// <param name="hit">
        ///		The hit to inspect.
        /// </param>
        public static AlfarMark Of(HitData hit)
        {
            if (hit == null)
            {
                return null;
            }

            Character attacker = hit.GetAttacker();
            // A null attacker yields null, which both patches treat as an unmarked hit.
            return attacker == null ? null : attacker.GetComponent<AlfarMark>();
        }

        /// <summary>
        /// Replaces all the hit's damage with lightning of the same total.
        /// </summary>
        /// <param name="hit">
        ///		The hit to convert.
        /// </param>
        public static void ConvertToLightning(HitData hit)
        {
            HitData.DamageTypes damage = hit.m_damage;
            // Sums these nine types into one total. For example, 10 slash plus 5 fire becomes a
            // hit of 15 lightning and nothing else.
            float total = damage.m_damage + damage.m_blunt + damage.m_slash
                        + damage.m_pierce + damage.m_fire + damage.m_frost
                        + damage.m_poison + damage.m_spirit + damage.m_lightning;

            // A new DamageTypes starts with every field at zero, so after the swap only
            // m_lightning carries damage.
            HitData.DamageTypes converted = new HitData.DamageTypes();
            converted.m_lightning = total;
            hit.m_damage = converted;
        }

        /// <summary>
        /// Role of the marked creature.
        /// </summary>
        public string Role = "";
    }

    /// <summary>
    /// Marked creatures only damage their enemies, and with lightning.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class AlfarMark_CharacterDamage_Patch
    {
        /// <summary>
        /// Cancels a marked attacker's hit on itself or on a non-enemy.
        /// </summary>
        /// <param name="__instance">
        ///		The creature that was damaged.
        /// </param>
        /// <param name="__0">
        ///		The hit.
        /// </param>
        public static bool Prefix(Character __instance, HitData __0)
        {
            // Returning true lets Character.Damage run as usual. Returning false skips it, so the
            // hit never lands.
            if (AlfarMark.Of(__0) == null)
            {
                return true;
            }

            Character attacker = __0.GetAttacker();

            // A marked creature does not hit itself.
            if (__instance == attacker)
            {
                return false;
            }

            // Whoever is not an enemy of the attacker is spared.
            if (!BaseAI.IsEnemy(attacker, __instance))
            {
                // Any target that BaseAI.IsEnemy does not count as the attacker's enemy takes no
                // damage at all from this hit.
                return false;
            }

            // Against an enemy the hit goes on, as lightning.
            AlfarMark.ConvertToLightning(__0);
            // Reached only for an enemy. The hit object has already been rewritten before the
            // original Damage reads it.
            return true;
        }
    }

    /// <summary>
    /// Marked creatures do not damage structures, rocks or trees.
    /// </summary>
    [HarmonyPatch]
    public static class AlfarMark_StructureDamage_Patch
    {
        /// <summary>
        /// Skips the original Damage when the attacker is marked.
        /// </summary>
        /// <param name="__0">
        ///		The hit.
        /// </param>
        public static bool Prefix(HitData __0)
        {
            // Returns true only for an unmarked attacker. For a marked one, the Damage method of
            // whichever structure type was hit is skipped.
            return AlfarMark.Of(__0) == null;
        }

        /// <summary>
        /// Damage(HitData) of each structure type.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            // Harmony applies the one Prefix above to every method yielded here.
            Type[] types =
            {
                typeof(WearNTear), typeof(Destructible),
                typeof(MineRock5), typeof(MineRock),
                typeof(TreeBase), typeof(TreeLog)
            };

            foreach (Type type in types)
            {
                // A type without Damage(HitData) is skipped with a warning.
                MethodBase method = AccessTools.Method(
                    type, "Damage", new[] { typeof(HitData) });

                if (method != null)
                {
                    yield return method;
                }
                else
                {
                    Jotunn.Logger.LogWarning(
                        "[Alfar] " + type.Name + ".Damage(HitData) not found: that " +
                        "structure is not protected from the Alfar's creatures.");
                }
            }
        }
    }
}
