// Stand-in for the game's own assembly: Skills (a player's skill levels, raised by use).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillType type)
        {
            m_type = type;
        }

        // Points needed to go from the current level to the next.
        public float GetNextLevelRequirement()
        {
            return (float)Math.Pow(Math.Floor(m_level + 1f), 1.5) * 0.5f + 0.5f;
        }

        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            // Here factor is added as given, and the loop can climb several levels in one call
            // while keeping the remainder. The game's Skill scales factor by the skill's increase
            // step first, gains at most one level per call, and sets the accumulator back to zero.
            m_accumulator += factor;
            bool leveled = false;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Math.Min(100f, m_level + 1f);
                leveled = true;
            }
            return leveled;
        }
    }

    public Player m_player;
    public float m_DeathLowerFactor = 0.25f;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (!m_skillData.TryGetValue(skillType, out skill))
        {
            skill = new Skill(skillType);
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "Skill improved " + skillType + ": " + (int)skill.m_level);
        }
    }

    public float GetSkillLevel(SkillType skillType)
    {
        Skill skill;
        return m_skillData.TryGetValue(skillType, out skill) ? skill.m_level : 0f;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return GetSkillLevel(skillType) / 100f;
    }

    public float GetRandomSkillFactor(SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        float low = Math.Max(0f, factor - 0.2f);
        return low + (factor - low) * UnityEngine.Random.value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }
}
