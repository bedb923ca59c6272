// Stand-in for the game's own assembly: SEMan (the list of status effects on one character).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // A copy: what callers (the HUD among them) take out of it leaves the effects in place.
    public List<StatusEffect> GetStatusEffects()
    {
        return new List<StatusEffect>(m_statusEffects);
    }

    // Adds a copy of the given effect (or restarts the one already there) and returns the copy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        // The itemLevel and skillLevel arguments are ignored here, so the copy keeps the
        // template's values; the game's SEMan passes both to the new effect's SetLevel after
        // Setup.
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    // Adds the registered effect with that name hash (from ObjectDB).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short itemWorldLevel = 0)
    {
        if (nameHash == 0)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect registered = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (registered == null)
        {
            return null;
        }
        return AddStatusEffect(registered, resetTime, itemLevel, skillLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null)
        {
            return false;
        }
        return RemoveStatusEffect(se, quiet);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Contains(se))
        {
            return false;
        }
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            se.Stop();
        }
        m_statusEffects.Clear();
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool HaveStatusEffect(string name)
    {
        return HaveStatusEffect(name.GetStableHashCode());
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(string name)
    {
        return GetStatusEffect(name.GetStableHashCode());
    }

    // Runs each effect's update and removes the ones whose time is up.
    public void Update(float dt)
    {
        UpdateStatusEffects(dt);
    }

    public void UpdateStatusEffects(float dt)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            if (se == null)
            {
                m_removeStatusEffects.Add(se);
                continue;
            }
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                m_removeStatusEffects.Add(se);
            }
        }
        foreach (StatusEffect se in m_removeStatusEffects)
        {
            if (se != null)
            {
                se.Stop();
            }
            m_statusEffects.Remove(se);
        }
        m_removeStatusEffects.Clear();
    }

    // ---- what the effects do to their character's numbers ----

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyDamageMods(ref mods);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            se.OnDamaged(hit, attacker);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttack(skill, ref hitData);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyEitrRegen(ref eitrMultiplier);
        }
    }

    public void ModifyArmor(ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyArmor(ref armor);
            se.ModifyArmorMods(ref armor);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        }
        if (minZero && staminaUse < 0f)
        {
            staminaUse = 0f;
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed);
        }
    }
}
