/*
 * Zeroes the health cost of BloodMagic attacks for an Aswid local player while Attack.Start runs,
 * then puts the original values back. Prefix saves m_attackHealth and m_attackHealthPercentage in
 * static fields, sets both to 0 and records the change in __state. Postfix restores them only when
 * __state is true, so other attacks leave the weapon data untouched.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Intercepta o início do ataque para forçar o health cost da magia de sangue a zero
    // O custo de stamina não é alterado
    [HarmonyPatch(typeof(Attack), "Start")]
    public static class Aswid_BloodMagicCost_Patch
    {
        /// <summary>
        /// These hold one attack's values from Prefix to Postfix of the same Start call.
        /// </summary>
        private static float savedHealthCost;
        private static float savedHealthPercentage;

        public static void Prefix(Attack __instance, Humanoid character, ref bool __state)
        {
            // Obtém o weapon diretamente da instância de Attack
            ItemDrop.ItemData weapon = Traverse.Create(__instance).Field("m_weapon").GetValue<ItemDrop.ItemData>();
            // If the field is empty, the weapon is looked up through GetWeapon instead.
            if (weapon == null) // Fallback
            {
                weapon = Traverse.Create(__instance).Method("GetWeapon").GetValue<ItemDrop.ItemData>();
            }

            if (character == Player.m_localPlayer && AswidRace.IsAswid() && weapon != null)
            {
                if (weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic)
                {
                    __state = true;
                    savedHealthCost = weapon.m_shared.m_attack.m_attackHealth;
                    savedHealthPercentage = weapon.m_shared.m_attack.m_attackHealthPercentage;

                    // Both the flat and percentage costs are cleared, so Start charges no health;
                    // the stamina cost is left as is.
                    weapon.m_shared.m_attack.m_attackHealth = 0f;
                    weapon.m_shared.m_attack.m_attackHealthPercentage = 0f;
                    return;
                }
            }

            __state = false;
        }

        public static void Postfix(Attack __instance, Humanoid character, bool __state)
        {
            // Restaurar custo de vida
            ItemDrop.ItemData weapon = Traverse.Create(__instance).Field("m_weapon").GetValue<ItemDrop.ItemData>();
            if (weapon == null) // Fallback
            {
                weapon = Traverse.Create(__instance).Method("GetWeapon").GetValue<ItemDrop.ItemData>();
            }

            // __state is true only when Prefix changed the costs, so unmodified weapons never
            // receive stale saved values.
            if (__state && weapon != null)
            {
                weapon.m_shared.m_attack.m_attackHealth = savedHealthCost;
                weapon.m_shared.m_attack.m_attackHealthPercentage = savedHealthPercentage;
            }
        }
    }
}
