/*
 * Patches the damage and food code so an Alfar's eitr does the work of armour. Eaten food raises
 * the eitr total, and every hit on the Alfar the local client owns goes through a fixed order of
 * checks: the invulnerability left by a Heimkall return, then the active archon, then fall damage,
 * then the eitr shield. Eitr is only ever taken through Spend, which the levitation code also
 * uses. The ApplyDamage prefix here runs before the Heimkall postfix on the same method, so damage
 * the shield removes never reaches the lethal-blow check.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Eitr for Alfar: what food gives, and what the shield and the soft fall spend.
    /// </summary>
    public static class AlfarEitr
    {
        // Looked up by name, so a renamed method leaves this null instead of failing at load.
        private static readonly System.Reflection.MethodInfo UseEitrRpc =
            AccessTools.Method(typeof(Player), "RPC_UseEitr", new System.Type[] { typeof(long), typeof(float) });

        /// <summary>
        /// Takes an amount of eitr from a player through the game's own eitr RPC.
        /// </summary>
        public static void Spend(Player player, float amount)
        {
            // A null player or a zero or negative amount spends nothing, so callers can pass a
            // collected total without checking it first.
            if (player == null || amount <= 0f)
            {
                return;
            }
            // Without the method the player keeps all their eitr, and this warning is logged on
            // every call rather than once.
            if (UseEitrRpc == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] Player.RPC_UseEitr not found: the shield cannot spend eitr.");
                return;
            }
            // The game's handler is called straight on this player with 0 as its first, long
            // argument, so nothing is sent over the network from here.
            UseEitrRpc.Invoke(player, new object[] { 0L, amount });
        }

        /// <summary>
        /// An Alfar draws eitr from food: each food adds the lesser of its health and stamina,
        /// scaled by the diet multiplier.
        /// Only eitr is gained; health and stamina of real food still count as before.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        public static class Alfar_FoodValue_Patch
        {
            /// <summary>
            /// Runs after the game has totalled the foods and adds to the value it hands back
            /// through its third argument. Example: one food with 30 health and 20 stamina and a
            /// diet multiplier of 1.5 adds min(30, 20) × 1.5 = 30.
            /// </summary>
            public static void Postfix(Player __instance, ref float __2)
            {
                if (__instance == null || !AlfarVisuals.IsAlfarPlayer(__instance))
                {
                    return;
                }
                float eitr = 0f;
                foreach (Player.Food food in __instance.GetFoods())
                {
                    eitr += Mathf.Min(food.m_health, food.m_stamina);
                }
                __2 += eitr * AlfarConfig.DietMultiplier.Value;
            }
        }

        /// <summary>
        /// Heimkall's grace, the archon, the soft fall and the eitr shield. The shield pays for a hit
        /// with eitr (<see cref="AlfarConfig.ShieldRate"/> per point of damage); when the eitr does not
        /// cover the whole cost, it takes the share it can pay for and the eitr is used up.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage", new System.Type[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) })]
        public static class Alfar_ApplyDamage_Patch
        {
            // Damage is changed before the game applies it. Only the client that owns the player's
            // network view acts, so a hit is never paid for twice.
            public static void Prefix(Character __instance, HitData __0)
            {
                if (!(__instance is Player player) || __0 == null)
                {
                    return;
                }
                if (!AlfarVisuals.IsAlfarPlayer(player))
                {
                    return;
                }
                ZNetView view = player.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                // Dead, teleporting, cutscene and god-mode players take the hit unchanged and
                // spend no eitr.
                if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.InGodMode())
                {
                    return;
                }
                // Zeroing every damage type makes the hit harmless while Heimkall's
                // invulnerability lasts, which is read from local time rather than world time.
                if (Time.time < AlfarHeimkall.InvulnerableUntil)
                {
                    __0.m_damage = default;
                    return;
                }
                // While the archon is active it alone handles the hit, and neither the soft fall
                // nor the shield runs.
                if (AlfarArchon.Active)
                {
                    AlfarArchon.Absorb(player, __0);
                    return;
                }
                HitData.HitType type = __0.m_hitType;
                // Drowning and the world's edge are never absorbed, so eitr cannot keep a player
                // alive through them.
                if (type == HitData.HitType.Drowning || type == HitData.HitType.EdgeOfWorld)
                {
                    return;
                }
                float eitr = player.GetEitr();
                // A soft fall costs no eitr: any eitr above zero cancels the whole fall, and the
                // shield never pays for falls even when the soft fall is turned off.
                if (type == HitData.HitType.Fall && AlfarConfig.SoftFall.Value)
                {
                    // Works only while there is eitr, so a spent Alfar lands like anyone.
                    if (eitr > 0f)
                    {
                        __0.m_damage = default;
                    }
                    return;
                }
                if (!AlfarPowerConfig.ShieldEnabled.Value)
                {
                    return;
                }
                // Example with ShieldRate 0.5 and a conductive multiplier of 2: a hit of 10 slash
                // and 5 lightning costs (10 + 5 × 2) × 0.5 = 10 eitr.
                float cost = Cost(__0.m_damage);
                // Nothing to pay, or nothing to pay with.
                if (cost <= 0f || eitr <= 0f)
                {
                    return;
                }
                // When the eitr covers the cost in full, only the cost is spent and the whole hit
                // is cancelled.
                if (eitr >= cost)
                {
                    AlfarEitr.Spend(player, cost);
                    __0.m_damage = default;
                    return;
                }
                // Not enough to take it whole: absorb the share the eitr covers and spend all of it.
                float fraction = eitr / cost;
                HitData.DamageTypes damage = __0.m_damage;
                damage.Modify(1f - fraction);
                __0.m_damage = damage;
                AlfarEitr.Spend(player, eitr);
            }

            // Lightning and spirit count as magic and are weighed by the conductive multiplier.
            // Damage types that are not listed, such as chop and pickaxe, cost nothing.
            private static float Cost(HitData.DamageTypes damage)
            {
                float rate = AlfarConfig.ShieldRate.Value;
                float conductive = AlfarConfig.ConductiveMultiplier.Value;
                float normal = damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_poison;
                float magic = damage.m_lightning + damage.m_spirit;
                return (normal + magic * conductive) * rate;
            }
        }
    }
}
