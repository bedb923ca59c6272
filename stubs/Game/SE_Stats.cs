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
    /// <summary>
    /// The jump, fall and run or jump stamina fields are read by nothing in this stub; the game's
    /// SE_Stats applies them through its own overrides such as ModifyFallDamage and
    /// ModifyRunStaminaDrain.
    /// </summary>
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
    public float m_healthOverTimeInterval = 5f;
    private float m_healthOverTimeTimer;
    private float m_healthOverTimeTicksLeft;
    private float m_healthOverTimePerTick;
    public float m_staminaOverTime;
    public float m_eitrOverTime;

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Health over time comes in equal ticks, one per interval, across the duration.
        if (m_healthOverTime != 0f)
        {
            float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
            float interval = m_healthOverTimeInterval > 0f ? m_healthOverTimeInterval : 1f;
            m_healthOverTimeTicksLeft = Mathf.Max(1f, Mathf.Floor(duration / interval));
            m_healthOverTimePerTick = m_healthOverTime / m_healthOverTimeTicksLeft;
            m_healthOverTimeTimer = 0f;
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null)
        {
            return;
        }
        if (m_healthOverTimeTicksLeft > 0f)
        {
            m_healthOverTimeTimer += dt;
            float interval = m_healthOverTimeInterval > 0f ? m_healthOverTimeInterval : 1f;
            while (m_healthOverTimeTimer >= interval && m_healthOverTimeTicksLeft > 0f)
            {
                m_healthOverTimeTimer -= interval;
                m_healthOverTimeTicksLeft -= 1f;
                if (m_healthOverTimePerTick > 0f)
                {
                    m_character.Heal(m_healthOverTimePerTick, true);
                }
                else
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_damage = -m_healthOverTimePerTick;
                    m_character.ApplyDamage(hit, true, false);
                }
            }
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
