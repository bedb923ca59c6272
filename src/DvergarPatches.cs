using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Harmony hooks for the Dvergar race, all gated on the active player having the
    /// Dvergar race selected. They reshape existing behaviour rather than overriding
    /// skill/weapon functions:
    /// - Weapon affinity: damage scaling on attacks with the favoured weapon type.
    /// - Mining affinity: pickaxe damage boost plus extra ore drops after gathering.
    /// - Health malus: shaves flat HP off food max-health, clamped to a floor.
    /// - Smithing discount: cheaper resource costs for build pieces.
    /// </summary>
    public static class DvergarPatches
    {
        private static bool isDvergarMining = false;

        // Built once; used to key synthesized CIL to the m_amount field it reads.
        private static readonly FieldInfo RequirementAmountField = AccessTools.Field(typeof(Piece.Requirement), "m_amount");

        /// <summary>
        /// Template-method pair shared by the three pickaxe-damage entry points
        /// (ore rock, large ore rock, mineable destructible). Keeps the per-race gate and the
        /// pickaxe-only check — otherwise a non-pickaxe hit arriving mid-window would
        /// inherit the flag and drop the doubled multiplier onto non-pickaxe damage.
        /// </summary>
        private static bool BeginMiningHit(HitData hit)
        {
            if (hit == null || Player.m_localPlayer == null)
            {
                return false;
            }
            if (hit.GetAttacker() != Player.m_localPlayer)
            {
                return false;
            }
            if (!DvergarRace.IsDvergar())
            {
                return false;
            }

            DvergarProgression.DvergarRules rules = DvergarProgression.Current;
            if (!rules.MiningAffinity)
            {
                return false;
            }
            // Pickaxe damage only; non-pickaxe hits (m_pickaxe == 0) pass through untouched.
            if (hit.m_damage.m_pickaxe <= 0f)
            {
                return false;
            }

            hit.m_damage.m_pickaxe *= DvergarConfig.MiningDamageMultiplier;
            isDvergarMining = true;
            return true;
        }

        private static void EndMiningHit(bool began)
        {
            if (began)
            {
                isDvergarMining = false;
            }
        }
        private const string PaidDiscountKey = "Dvergar_PaidDiscount";

        /// <summary>Applies a smithing discount to a resource cost (>=1 when non-zero).</summary>
        internal static int DiscountedAmount(Piece.Requirement requirement, int amount, float discount)
        {
            if (amount <= 1 || discount <= 0f)
            {
                return amount;
            }
            if (requirement == null || requirement.m_resItem == null)
            {
                return amount;
            }

            string prefabName = requirement.m_resItem.gameObject.name;
            if (!IsDiscounted(prefabName))
            {
                return amount;
            }

            return Mathf.Max(1, Mathf.RoundToInt(amount * (1f - discount)));
        }

        private static bool IsDiscounted(string prefabName)
        {
            string lower = prefabName.ToLower();
            foreach (string name in DvergarConfig.DiscountedResourceNames)
            {
                if (lower == name || lower.StartsWith(name))
                {
                    return true;
                }
            }
            return false;
        }

        // === Health malus ===

        /// <summary>
        /// Applies a flat health malus for the Dvergar race by lowering the max-health
        /// value computed from food, clamped to a configured floor.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        public static class Dvergar_GetTotalFoodValue_Patch
        {
            public static void Postfix(Player __instance, ref float hp)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (!DvergarRace.IsDvergar())
                {
                    return;
                }
                float malus = DvergarProgression.Current.HealthMalus;
                if (malus <= 0f)
                {
                    return;
                }
                hp = Mathf.Max(DvergarConfig.MinMaxHealth, hp - malus);
            }
        }

        /// <summary>
        /// Keeps Dvergar players scaled after any path that restores the model's
        /// default local scale (equipment/visual updates can do that).
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        public static class Dvergar_PlayerUpdate_Scale_Patch
        {
            public static void Postfix(Player __instance)
            {
                if (__instance == null)
                {
                    return;
                }
                DvergarVisuals.ApplyScale(__instance, DvergarVisuals.IsDvergarPlayer(__instance));
            }
        }

        // === 1. Weapon affinity (damage) ===

        /// <summary>
        /// Boosts outgoing damage when the attacking player swings their Dvergar-favoured
        /// weapon type. A multiplier on the attack's physical payload is used rather than
        /// overriding skill factors.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Dvergar_WeaponAffinity_Damage_Patch
        {
            public static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || Player.m_localPlayer == null)
                {
                    return;
                }
                if (hit.GetAttacker() != Player.m_localPlayer)
                {
                    return;
                }
                if (!DvergarRace.IsDvergar())
                {
                    return;
                }

                int state = BossProgressionManager.GetCurrentProgressionState();

                // Runic elemental edge: a flat extra-damage type added to every attack,
                // independent of weapon affinity.
                float elemental = DvergarProgression.GetRules(state).ElementalDamage;
                if (elemental > 0f)
                {
                    AddFlat(hit, DvergarConfig.ElementalDamageType, elemental);
                }

                DvergarConfig.WeaponAffinity? affinity = DvergarProgression.GetAffinity(hit.m_skill, state);
                if (!affinity.HasValue)
                {
                    return;
                }

                DvergarConfig.WeaponAffinity rule = affinity.Value;
                if (rule.DamagePercent > 0f)
                {
                    ScalePhysical(hit, 1f + rule.DamagePercent);
                }
                if (rule.FlatDamage > 0f)
                {
                    AddFlat(hit, rule.FlatDamageType, rule.FlatDamage);
                }

                // Runas Refulgentes: the next attack swings a bonus on top.
                if (DvergarProgression.GetRules(state).RunicOvercharge &&
                    DvergarAbilities.ConsumeOvercharge(Player.m_localPlayer))
                {
                    ScalePhysical(hit, DvergarConfig.RunicOverchargeMultiplier);
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        ModText.Get("rov_msg_dvergar_runic_overcharge_discharges"));
                }
            }

            private static void ScalePhysical(HitData hit, float multiplier)
            {
                hit.m_damage.m_blunt *= multiplier;
                hit.m_damage.m_slash *= multiplier;
                hit.m_damage.m_pierce *= multiplier;
            }

            private static void AddFlat(HitData hit, HitData.DamageType type, float amount)
            {
                switch (type)
                {
                    case HitData.DamageType.Blunt: hit.m_damage.m_blunt += amount; break;
                    case HitData.DamageType.Slash: hit.m_damage.m_slash += amount; break;
                    case HitData.DamageType.Pierce: hit.m_damage.m_pierce += amount; break;
                    case HitData.DamageType.Fire: hit.m_damage.m_fire += amount; break;
                    case HitData.DamageType.Frost: hit.m_damage.m_frost += amount; break;
                    case HitData.DamageType.Lightning: hit.m_damage.m_lightning += amount; break;
                    case HitData.DamageType.Poison: hit.m_damage.m_poison += amount; break;
                    case HitData.DamageType.Spirit: hit.m_damage.m_spirit += amount; break;
                    default: hit.m_damage.m_damage += amount; break;
                }
            }
        }

        // === 2. Mining affinity (damage + extra drops) ===

        // Ore rocks and mineable destructibles take pickaxe hits through
        // DamageArea / RPC_Hit / RPC_Damage — not Character.Damage. Boost pickaxe damage there,
        // flag the extra-ore window, and leave Character.Damage's weapon affinity alone.
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        public static class Dvergar_MineRock5_DamageArea_Patch
        {
            public static void Prefix(HitData hit, out bool __state) { __state = BeginMiningHit(hit); }
            public static void Postfix(bool __state) { EndMiningHit(__state); }
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        public static class Dvergar_MineRock_RPC_Hit_Patch
        {
            public static void Prefix(HitData hit, out bool __state) { __state = BeginMiningHit(hit); }
            public static void Postfix(bool __state) { EndMiningHit(__state); }
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        public static class Dvergar_Destructible_RPC_Damage_Patch
        {
            public static void Prefix(HitData hit, out bool __state) { __state = BeginMiningHit(hit); }
            public static void Postfix(bool __state) { EndMiningHit(__state); }
        }

        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new[] { typeof(int) })]
        public static class Dvergar_DropTable_GetDropList_Patch
        {
            public static void Postfix(ref List<GameObject> __result)
            {
                if (!isDvergarMining || __result == null)
                {
                    return;
                }
                if (DvergarConfig.MiningExtraDropChance <= 0f)
                {
                    return;
                }

                // Collect-then-add avoids mutating the drop list while iterating it.
                List<GameObject> extra = new List<GameObject>();
                foreach (GameObject drop in __result)
                {
                    if (drop == null || !IsOre(drop.name))
                    {
                        continue;
                    }
                    if (UnityEngine.Random.value <= DvergarConfig.MiningExtraDropChance)
                    {
                        extra.Add(drop);
                    }
                }
                __result.AddRange(extra);
            }

            private static bool IsOre(string prefabName)
            {
                string lower = prefabName.ToLower();
                foreach (string name in DvergarConfig.OreDropNames)
                {
                    if (lower.Contains(name))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // === 3. Smithing discount ===

        /// <summary>
        /// Smithing discount, applied at both the build-menu UI and the actual construction
        /// cost (Player.ConsumeResources → Piece.Requirement.GetAmount).
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        public static class Dvergar_Requirement_GetAmount_Patch
        {
            public static void Postfix(Piece.Requirement __instance, ref int __result)
            {
                if (Player.m_localPlayer == null)
                {
                    return;
                }
                if (!DvergarRace.IsDvergar())
                {
                    return;
                }
                __result = DvergarPatches.DiscountedAmount(__instance, __result, DvergarProgression.Current.SmithingDiscount);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        public static class Dvergar_HaveRequirements_Piece_Patch
        {
            private static readonly MethodInfo GetAmountMethod = AccessTools.Method(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount));

            /// <summary>
            /// Rewrites the direct m_amount read in the build-menu affordability check to
            /// the discounted value, keeping the can-build UI in sync with the real cost.
            /// </summary>
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int replaced = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.LoadsField(RequirementAmountField))
                    {
                        replaced++;
                        yield return new CodeInstruction(OpCodes.Ldc_I4_1).MoveLabelsFrom(instruction);
                        yield return new CodeInstruction(OpCodes.Callvirt, GetAmountMethod);
                    }
                    else
                    {
                        yield return instruction;
                    }
                }

                if (replaced == 0)
                {
                    Jotunn.Logger.LogWarning("[Dvergar] HaveRequirements(Piece) no longer reads m_amount; build discount check not patched.");
                }
            }
        }

        /// <summary>Records the discount paid per piece, so the destroy-refund matches.</summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        public static class Dvergar_Piece_SetCreator_Patch
        {
            public static void Postfix(Piece __instance, long uid)
            {
                Player player = Player.m_localPlayer;
                if (player == null || uid != player.GetPlayerID())
                {
                    return;
                }
                if (!DvergarRace.IsDvergar())
                {
                    return;
                }
                float discount = DvergarProgression.Current.SmithingDiscount;
                if (discount <= 0f)
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                view.GetZDO().Set(PaidDiscountKey, discount);
            }
        }

        /// <summary>
        /// Refund side of the smithing discount: Piece.DropResources reads m_amount to
        /// compute the refund when a piece is destroyed and dropped in-world.
        /// It bypasses Requirement.GetAmount, so the Requirement.GetAmount
        /// patch never sees it — without this the refund uses the FULL (undiscounted)
        /// amount.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "DropResources")]
        public static class Dvergar_Piece_DropResources_Patch
        {
            private static readonly MethodInfo PaidAmountMethod = AccessTools.Method(
                typeof(Dvergar_Piece_DropResources_Patch), nameof(PaidAmount));

            /// <summary>
            /// Rewrites the m_amount reads in DropResources to the discounted
            /// amount the player actually paid.
            /// </summary>
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int replaced = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.LoadsField(RequirementAmountField))
                    {
                        replaced++;
                        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                        yield return new CodeInstruction(OpCodes.Call, PaidAmountMethod);
                    }
                    else
                    {
                        yield return instruction;
                    }
                }

                if (replaced == 0)
                {
                    Jotunn.Logger.LogWarning("[Dvergar] DropResources no longer reads m_amount; build discount refund not patched.");
                }
            }

            /// <summary>Undiscounted amount if nothing was recorded, so non-Dvergar pieces refund unchanged.</summary>
            public static int PaidAmount(Piece.Requirement requirement, Piece piece)
            {
                int full = requirement.m_amount;
                ZNetView view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return full;
                }
                float paidDiscount = view.GetZDO().GetFloat(PaidDiscountKey, 0f);
                return DvergarPatches.DiscountedAmount(requirement, full, paidDiscount);
            }
        }

        // === 4. Trader discounts ===

        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        public static class Dvergar_Trader_GetAvailableItems_Patch
        {
            private static readonly MethodInfo MemberwiseCloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");

            public static void Postfix(ref List<Trader.TradeItem> __result)
            {
                if (__result == null || Player.m_localPlayer == null)
                {
                    return;
                }
                if (!DvergarRace.IsDvergar())
                {
                    return;
                }
                float discount = DvergarProgression.Current.TraderBuyDiscount;
                if (discount <= 0f)
                {
                    return;
                }

                // Clone rather than mutate the shared cached trader entries, so the
                // discount never compounds across calls.
                List<Trader.TradeItem> discounted = new List<Trader.TradeItem>(__result.Count);
                foreach (Trader.TradeItem item in __result)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    Trader.TradeItem clone = (Trader.TradeItem)MemberwiseCloneMethod.Invoke(item, null);
                    clone.m_price = Mathf.Max(1, Mathf.RoundToInt(item.m_price * (1f - discount)));
                    discounted.Add(clone);
                }
                __result = discounted;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetValue")]
        public static class Dvergar_ItemData_GetValue_Patch
        {
            public static void Postfix(ref int __result)
            {
                if (__result <= 0 || Player.m_localPlayer == null)
                {
                    return;
                }
                if (!DvergarRace.IsDvergar())
                {
                    return;
                }
                float bonus = DvergarProgression.Current.TraderSellBonus;
                if (bonus <= 0f)
                {
                    return;
                }
                __result = Mathf.RoundToInt(__result * (1f + bonus));
            }
        }

        // === 5. Visuals (skin tone + eyes + hood/hair/beard) ===

        /// <summary>
        /// Applies the race eyes to every player avatar and, for Dvergar players, tints
        /// the skin, hair and beard after the vanilla UpdateColors pass.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
        public static class Dvergar_VisEquipment_UpdateColors_Patch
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

                DvergarVisuals.ApplyEyes(player);

                if (!DvergarVisuals.IsDvergarPlayer(player))
                {
                    return;
                }

                if (__instance.m_bodyModel != null && __instance.m_bodyModel.material != null)
                {
                    __instance.m_bodyModel.material.SetColor("_SkinColor", DvergarVisuals.GetSkinColor(player));
                }

                TintRenderers(Traverse.Create(__instance).Field("m_hairItemInstance").GetValue<GameObject>());
                TintRenderers(Traverse.Create(__instance).Field("m_beardItemInstance").GetValue<GameObject>());
            }

            private static void TintRenderers(GameObject instance)
            {
                if (instance == null)
                {
                    return;
                }
                foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>())
                {
                    if (renderer.material != null)
                    {
                        renderer.material.SetColor("_SkinColor", DvergarConfig.HairColor);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the Dvergar hood after the vanilla equipment visuals update.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        public static class Dvergar_VisEquipment_UpdateVisuals_Patch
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

                DvergarVisuals.ApplyHood(player);
            }
        }
    }
}
