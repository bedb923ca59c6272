// Stand-in for the game's own assembly: SE_Stats (a status effect that changes a character's numbers).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_maxMaxFallSpeed;
    public float m_runStaminaDrainModifier;
    public float m_staminaDrainPerSec;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
    public float m_armorMultiplier = 1f;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_staminaOverTime;
    public float m_eitrOverTime;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;

    public override void Setup(Character character)
    {
        base.Setup(character);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null)
        {
            return;
        }
        if (m_healthOverTime > 0f)
        {
            float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : (m_ttl > 0f ? m_ttl : 1f);
            m_character.Heal(m_healthOverTime / duration * dt, false);
        }
        else if (m_healthOverTime < 0f)
        {
            HitData hit = new HitData();
            float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : (m_ttl > 0f ? m_ttl : 1f);
            hit.m_damage.m_damage = -m_healthOverTime / duration * dt;
            m_character.ApplyDamage(hit, false, false);
        }
        if (m_character is Player p)
        {
            if (m_staminaOverTime != 0f)
            {
                p.AddStamina(m_staminaOverTime * dt);
            }
            if (m_staminaDrainPerSec > 0f)
            {
                p.UseStamina(m_staminaDrainPerSec * dt);
            }
        }
        if (m_eitrOverTime != 0f)
        {
            m_character.AddEitr(m_eitrOverTime * dt);
        }
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyArmor(ref float armor)
    {
        armor = (armor + m_addArmor) * m_armorMultiplier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_attackStaminaUseModifier;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }
}
