/*
 * Adjusts a local Trol's hits on trees before TreeBase.Damage runs. Holding an item whose drop
 * prefab name begins with TrolWeapon_ gives a tree hit tool tier 10 and 9999 chop. An unarmed hit
 * instead gets a tool tier and chop or pickaxe damage scaled by progression state, and raises the
 * matching skill by 1.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    public static class TrolFarmingHelper
    {
        public static void ApplyTrolUnarmedToolBuff(HitData hit, bool isTreeOrLog)
        {
            if (hit == null) return;

            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker == Player.m_localPlayer && TrolRace.IsTrol())
            {
                // m_rightItem is read by name through Harmony's Traverse reflection.
                var rightItemField = Traverse.Create(Player.m_localPlayer).Field<ItemDrop.ItemData>("m_rightItem");
                ItemDrop.ItemData rightItem = rightItemField.Value;
                
                if (rightItem != null && rightItem.m_dropPrefab != null && 
                    rightItem.m_dropPrefab.name.StartsWith("TrolWeapon_") && isTreeOrLog)
                {
                    hit.m_toolTier = 10;
                    hit.m_damage.m_chop = 9999f;
                }
                else
                {
                    if (hit.m_skill == Skills.SkillType.Unarmed)
                    {
                        int state = BossProgressionManager.GetCurrentProgressionState();
                        
                        // Tool tier by state: 8 and above gives 5, 6 to 7 gives 4, 5 gives 3, 4
                        // gives 2, and 2 to 3 give 1. Below state 2 the hit keeps its own tier.
                        if (state >= 8) hit.m_toolTier = 5;
                        else if (state >= 6) hit.m_toolTier = 4;
                        else if (state >= 5) hit.m_toolTier = 3;
                        else if (state >= 4) hit.m_toolTier = 2;
                        else if (state >= 3) hit.m_toolTier = 1;
                        else if (state >= 2) hit.m_toolTier = 1;
                        
                        float damageBonus = state * TrolConfig.UnarmedFarmingDamageBonusPerState.Value;
                        
                        if (isTreeOrLog)
                        {
                            // Chop or pickaxe damage is replaced with blunt plus the bonus, not
                            // added to it: 6 blunt at state 4 with the default 3 per state gives
                            // 6+12 = 18 chop.
                            hit.m_damage.m_chop = hit.m_damage.m_blunt + damageBonus;
                            Player.m_localPlayer.RaiseSkill(Skills.SkillType.WoodCutting, 1f);
                        }
                        else
                        {
                            hit.m_damage.m_pickaxe = hit.m_damage.m_blunt + damageBonus;
                            Player.m_localPlayer.RaiseSkill(Skills.SkillType.Pickaxes, 1f);
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(TreeBase), "Damage")]
    public static class Trol_TreeBase_RPC_Damage_Patch
    {
        /// <summary>
        /// Only the tree path is patched here, so isTreeOrLog is always true from this caller.
        /// </summary>
        public static void Prefix(HitData hit)
        {
            TrolFarmingHelper.ApplyTrolUnarmedToolBuff(hit, true);
        }
    }
}
