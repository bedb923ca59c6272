/*
 * Harmony patches for the Trenta race that act on player visuals or on the local player.
 * VisEquipment postfixes recolour a Trenta body, hair and beard, and pass every player to
 * TrentaVisuals.ApplyCrown after each visual update. From TrentaConfig.BonemassDefeatedState
 * onward, stamina spent during swimming is waived through a flag that the OnSwimming prefix sets
 * and its postfix clears, with UseStamina checking it in between; the wet status effect is also
 * refused. From ModerDefeatedState onward, attackers take back a share of the damage they deal.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    public static class TrentaPatches
    {
        /// <summary>
        /// Postfix, so the Trenta colours override the ones UpdateColors has just set, for any
        /// Trenta player and not only the local one.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
        public static class Trenta_VisEquipment_UpdateColors_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null || !__instance.m_isPlayer)
                {
                    return;
                }

                Player player = __instance.GetComponent<Player>();
                if (player == null || !TrentaVisuals.IsTrentaPlayer(player))
                {
                    return;
                }

                if (__instance.m_bodyModel != null && __instance.m_bodyModel.material != null)
                {
                    __instance.m_bodyModel.material.SetColor("_SkinColor", TrentaConfig.SkinColor);
                }

                // The hair and beard instances are private and read through Traverse; either may
                // be null, and TintRenderers skips a null.
                var t = Traverse.Create(__instance);
                GameObject hairInstance = t.Field("m_hairItemInstance").GetValue<GameObject>();
                GameObject beardInstance = t.Field("m_beardItemInstance").GetValue<GameObject>();

                TintRenderers(hairInstance);
                TintRenderers(beardInstance);
            }

            private static void TintRenderers(GameObject instance)
            {
                if (instance == null)
                {
                    return;
                }

                Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
                foreach (Renderer r in renderers)
                {
                    if (r.material != null)
                    {
                        // Hair and beard renderers are given HairColor on the same _SkinColor
                        // property that the body uses.
                        r.material.SetColor("_SkinColor", TrentaConfig.HairColor);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        public static class Trenta_VisEquipment_UpdateVisuals_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null || !__instance.m_isPlayer)
                {
                    return;
                }

                Player player = __instance.GetComponent<Player>();
                if (player == null)
                {
                    return;
                }

                // No race check is done here; every player with a Player component is passed to
                // ApplyCrown.
                TrentaVisuals.ApplyCrown(player);
            }
        }

        /// <summary>
        /// True only while the local player's OnSwimming call is running with the waiver earned;
        /// UseStamina reads it.
        /// </summary>
        private static bool swimStaminaWaived;

        [HarmonyPatch(typeof(Player), "OnSwimming")]
        public static class Trenta_Player_OnSwimming_Patch
        {
            public static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                // Evaluated at the start of each OnSwimming call, so stamina used inside that call
                // is waived only once the state is reached.
                swimStaminaWaived = TrentaRace.IsTrenta() && BossProgressionManager.GetCurrentProgressionState() >= TrentaConfig.BonemassDefeatedState;
            }

            public static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Cleared on exit, so stamina used outside swimming is charged as usual.
                    swimStaminaWaived = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UseStamina")]
        public static class Trenta_Player_UseStamina_SwimWaiver_Patch
        {
            public static bool Prefix(Player __instance)
            {
                if (!swimStaminaWaived)
                {
                    return true;
                }

                if (__instance != Player.m_localPlayer)
                {
                    return true;
                }

                // False skips UseStamina, so no stamina is drained.
                return false;
            }
        }

        /// <summary>
        /// The explicit parameter types pick the AddStatusEffect overload that takes a name hash.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        public static class Trenta_SEMan_AddStatusEffect_WetImmunity_Patch
        {
            public static bool Prefix(SEMan __instance, int nameHash)
            {
                if (nameHash != SEMan.s_statusEffectWet)
                {
                    return true;
                }

                // Only the local player's SEMan is affected; other characters still get wet.
                if (Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetSEMan())
                {
                    return true;
                }

                if (!TrentaRace.IsTrenta())
                {
                    return true;
                }

                if (BossProgressionManager.GetCurrentProgressionState() < TrentaConfig.BonemassDefeatedState)
                {
                    return true;
                }

                // False skips AddStatusEffect, so the wet effect is never added.
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Trenta_Character_Damage_Thorns_Patch
        {
            public static void Postfix(Character __instance, HitData hit)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                if (!TrentaRace.IsTrenta())
                {
                    return;
                }

                if (BossProgressionManager.GetCurrentProgressionState() < TrentaConfig.ModerDefeatedState)
                {
                    return;
                }

                if (hit == null || !hit.HaveAttacker())
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == __instance || attacker.IsDead())
                {
                    return;
                }

                // Uses the total after the original Damage ran; e.g. 40 damage with
                // ThornsReflectPercent 0.1 reflects 4.
                float reflectDamage = hit.GetTotalDamage() * TrentaConfig.ThornsReflectPercent;
                if (reflectDamage <= 0f)
                {
                    return;
                }

                HitData reflect = new HitData();
                // Reflected damage goes into the generic m_damage field rather than any typed
                // field.
                reflect.m_damage.m_damage = reflectDamage;
                reflect.SetAttacker(__instance);
                reflect.m_point = attacker.GetCenterPoint();
                // A zero direction gives the reflected hit no push direction.
                reflect.m_dir = Vector3.zero;
                attacker.Damage(reflect);
            }
        }
    }
}
