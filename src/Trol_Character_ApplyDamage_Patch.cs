/*
 * Prefix on Character.ApplyDamage that changes the hit before damage is dealt. Fire taken by a
 * local Trol is multiplied. Clubs, Unarmed or Axes hits dealt by a local Trol gain flat bonuses.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class Trol_Character_ApplyDamage_Patch
    {
        public static void Prefix(Character __instance, ref HitData hit)
        {
            if (__instance == Player.m_localPlayer && TrolRace.IsTrol())
            {
                if (hit.m_damage.m_fire > 0)
                {
                    hit.m_damage.m_fire *= TrolConfig.FireWeaknessMultiplier.Value;
                }
            }

            if (hit.GetAttacker() == Player.m_localPlayer && TrolRace.IsTrol())
            {
                int state = BossProgressionManager.GetCurrentProgressionState();

                // The bonuses stack rather than replace one another: a state 6 Trol gets both the
                // Bonemass and Yagluth amounts. Clubs and unarmed take them as blunt, axes as
                // slash, and other skills get nothing.
                if (state >= 4)
                {
                    float bonus = TrolConfig.BonemassMeleeBonus.Value;
                    if (hit.m_skill == Skills.SkillType.Clubs || hit.m_skill == Skills.SkillType.Unarmed)
                        hit.m_damage.m_blunt += bonus;
                    else if (hit.m_skill == Skills.SkillType.Axes)
                        hit.m_damage.m_slash += bonus;
                }

                if (state >= 6)
                {
                    float bonus = TrolConfig.YagluthMeleeBonus.Value;
                    if (hit.m_skill == Skills.SkillType.Clubs || hit.m_skill == Skills.SkillType.Unarmed)
                        hit.m_damage.m_blunt += bonus;
                    else if (hit.m_skill == Skills.SkillType.Axes)
                        hit.m_damage.m_slash += bonus;
                }

                // True Form is detected by the status effect's stable name hash, so this bonus
                // applies only while SE_TrolTrueForm is active on the local player.
                if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode()))
                {
                    float bonus = TrolConfig.TrueFormMeleeBonus.Value;
                    if (hit.m_skill == Skills.SkillType.Clubs || hit.m_skill == Skills.SkillType.Unarmed)
                        hit.m_damage.m_blunt += bonus;
                    else if (hit.m_skill == Skills.SkillType.Axes)
                        hit.m_damage.m_slash += bonus;
                }
            }
        }
    }
}
