// Stand-in for the game's own assembly: StatusEffect (a timed effect on a character, kept by its SEMan).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;

    public Character m_character;
    public float m_time;

    // Effects are known by the stable hash of their object name.
    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    // A copy with the same name (so the same hash), as SEMan keeps one per character.
    public StatusEffect Clone()
    {
        StatusEffect clone = UnityEngine.Object.Instantiate(this);
        clone.name = name;
        clone.m_time = 0f;
        clone.m_character = null;
        return clone;
    }

    /// <summary>
    /// Setup only stores the character and shows the start message in this stub, unlike the game,
    /// which also plays the effect's start effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character != null)
        {
            character.Message(m_startMessageType, m_startMessage);
        }
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null)
        {
            m_character.Message(m_stopMessageType, m_stopMessage);
        }
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime()
    {
        return m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time) : 0f;
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyArmor(ref float armor)
    {
    }

    public virtual void ModifyArmorMods(ref float armor)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }
}
