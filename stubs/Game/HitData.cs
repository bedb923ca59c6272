// Stand-in for the game's own assembly: HitData (a hit: its damage by type, who dealt it, where).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    public enum DamageType
    {
        Damage,
        Blunt,
        Slash,
        Pierce,
        Chop,
        Pickaxe,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune
    }

    public enum HitType
    {
        Undefined,
        PlayerHit,
        Unarmed,
        Fall,
        Drowning,
        EdgeOfWorld
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone()
        {
            return this;
        }

        // Total of the damage that hurts a character (chop and pickaxe only hurt trees and rocks).
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        // Armour soaks part of each typed damage (not the untyped m_damage): what is left is damage * 100 / (100 + armor).
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f)
            {
                return;
            }
            float factor = 100f / (100f + armor);
            m_blunt *= factor;
            m_slash *= factor;
            m_pierce *= factor;
            m_fire *= factor;
            m_frost *= factor;
            m_lightning *= factor;
            m_poison *= factor;
            m_spirit *= factor;
        }

        // Scales each damage type by what the modifiers say about it.
        public void ApplyModifiers(DamageModifiers mods)
        {
            m_blunt *= DamageModifiers.Factor(mods.m_blunt);
            m_slash *= DamageModifiers.Factor(mods.m_slash);
            m_pierce *= DamageModifiers.Factor(mods.m_pierce);
            m_chop *= DamageModifiers.Factor(mods.m_chop);
            m_pickaxe *= DamageModifiers.Factor(mods.m_pickaxe);
            m_fire *= DamageModifiers.Factor(mods.m_fire);
            m_frost *= DamageModifiers.Factor(mods.m_frost);
            m_lightning *= DamageModifiers.Factor(mods.m_lightning);
            m_poison *= DamageModifiers.Factor(mods.m_poison);
            m_spirit *= DamageModifiers.Factor(mods.m_spirit);
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone()
        {
            return this;
        }

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.Immune: return 0f;
                default: return 1f;
            }
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        public void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }

        // A later pair overrides an earlier one, except that nothing overrides Immune.
        public void Apply(List<DamageModPair> mods)
        {
            if (mods == null)
            {
                return;
            }
            foreach (DamageModPair pair in mods)
            {
                if (GetModifier(pair.m_type) != DamageModifier.Immune)
                {
                    SetModifier(pair.m_type, pair.m_modifier);
                }
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public string m_statusEffect = "";
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    public ZDOID m_attacker;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : default(ZDOID);
    }

    /// <summary>
    /// Gives back only the Character passed to SetAttacker. The game's class looks m_attacker up in
    /// the network scene instead, so in this stub a hit whose m_attacker field alone was set has no
    /// attacker.
    /// </summary>
    public Character GetAttacker()
    {
        return m_attackerCharacter;
    }

    /// <summary>
    /// Tests the stored Character, not m_attacker, unlike the game's class, which only checks that
    /// the ZDOID is set.
    /// </summary>
    public bool HaveAttacker()
    {
        return m_attackerCharacter != null;
    }

    // The attacker itself: there is no network to look the ZDOID up in.
    private Character m_attackerCharacter;
}
