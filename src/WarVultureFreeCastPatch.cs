/*
 * Postfixes the three attack-cost getters for eitr, health and stamina and forces their result to
 * zero whenever the War Vulture is the weapon in play, so casting it costs nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RacesOfValheim
{
    [HarmonyPatch]
    public static class WarVultureFreeCastPatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "GetAttackEitr");
            yield return AccessTools.Method(typeof(Attack), "GetAttackHealth");
            yield return AccessTools.Method(typeof(Attack), "GetAttackStamina");
        }

        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData ___m_weapon, ref float __result)
        {
            // A result that is already zero needs no change, so the weapon lookup is skipped.
            if (__result == 0f)
            {
                return;
            }
            // When the attack carries no weapon, the local player's current weapon decides
            // instead.
            if (!WarVultureItem.IsWarVultureContext(___m_weapon))
            {
                return;
            }
            __result = 0f;
        }
    }
}
