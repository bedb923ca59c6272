// Stand-in for the game's own assembly: Character (any living creature: health, damage, status effects).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger
    }

    private static readonly List<Character> s_characters = new List<Character>();

    // Speed of the debug fly mode (read by reflection with GetValue(null), so static).
    public static float m_debugFlySpeed = 20f;

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_flying;
    public float m_health = 10f;
    public float m_speed = 10f;
    public float m_acceleration = 1f;
    public float m_walkSpeed = 1f;
    public float m_runSpeed = 7f;
    public float m_flySlowSpeed = 5f;
    public float m_flyTurnSpeed = 12f;
    public float m_jumpForce = 10f;
    public float m_regenAllHPTime;
    public float m_enemyAdrenalineMultiplier = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_flyingContinuousEffect = new EffectList();
    public Transform m_eye;

    public GameObject m_visual;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir;
    public Vector3 m_currentVel;
    public bool m_run;
    public bool m_blocking;
    public bool m_crouching;
    public HitData m_lastHit;

    protected SEMan m_seman;
    protected float m_maxHealth;
    protected float m_currentHealth;
    protected bool m_dead;
    protected bool m_tamed;
    protected int m_level = 1;
    protected bool m_onGround = true;
    protected bool m_swimming;
    protected bool m_staggering;
    protected bool m_inDodge;
    protected float m_lastNoise;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        // Runtime state is this instance's own, never a copy of the prefab's.
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        m_seman = new SEMan(this, m_nview);
        if (m_body == null)
        {
            m_body = GetComponent<Rigidbody>();
        }
        if (m_zanim == null)
        {
            m_zanim = GetComponent<ZSyncAnimation>();
        }
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>();
        }
        if (m_visual == null && m_animator != null)
        {
            m_visual = m_animator.gameObject;
        }
        if (m_maxHealth <= 0f)
        {
            m_maxHealth = m_health;
            m_currentHealth = m_health;
        }
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void FixedUpdate()
    {
        CheckDeath();
        if (m_dead)
        {
            return;
        }
        if (m_animator != null)
        {
            // The animator is told each frame whether the character stands on the ground and is in water.
            m_animator.SetBool("onGround", IsOnGround());
            m_animator.SetBool("inWater", IsSwimming());
        }
        float dt = Time.fixedDeltaTime;
        GetSEMan().Update(dt);
        if (this is Player player && player.IsDebugFlying())
        {
            // Debug flight (also the bat and mount forms): the velocity it sets carries the character.
            UpdateDebugFly(dt);
            transform.position += (m_body != null ? m_body.linearVelocity : m_currentVel) * dt;
        }
        else if (m_flying)
        {
            UpdateFlying(dt);
        }
        else if (m_swimming)
        {
            UpdateSwimming(dt);
        }
    }

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    public SEMan GetSEMan()
    {
        if (m_seman == null)
        {
            m_seman = new SEMan(this, m_nview);
        }
        return m_seman;
    }

    // The ZNetView, looked up again if it was added after this component.
    protected ZNetView NView
    {
        get
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }
            return m_nview;
        }
    }

    public ZDOID GetZDOID()
    {
        ZNetView nview = NView;
        return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
    }

    public bool IsOwner()
    {
        ZNetView nview = NView;
        return nview == null || !nview.IsValid() || nview.IsOwner();
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public virtual bool IsPVPEnabled()
    {
        return false;
    }

    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    // ---- health ----

    public float GetHealth()
    {
        // Health lives in fields on this instance. The game keeps it in the ZDO, so every client
        // sees the same value.
        return m_currentHealth;
    }

    public virtual float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > m_maxHealth)
        {
            m_currentHealth = m_maxHealth;
        }
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth <= 0f)
        {
            OnDeath();
        }
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? m_currentHealth / max : 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead)
        {
            return;
        }
        m_currentHealth = Mathf.Min(m_currentHealth + hp, GetMaxHealth());
    }

    public bool IsDead()
    {
        return m_dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        m_currentHealth = 0f;
        if (IsPlayer())
        {
            return;
        }
        // A creature drops its loot where it stands and is removed.
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            foreach (KeyValuePair<GameObject, int> pair in drop.GenerateDropList())
            {
                for (int i = 0; i < pair.Value; i++)
                {
                    UnityEngine.Object.Instantiate(pair.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                }
            }
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    // ---- damage ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead)
        {
            return;
        }
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker.IsPlayer() && IsPlayer() && attacker != this)
        {
            // no PvP in the stand-in unless both are enabled
            if (!(attacker is Player a && a.IsPVPEnabled()) || !(this is Player b && b.IsPVPEnabled()))
            {
                return;
            }
        }
        // A dodge does not avoid the hit here, and the hit brings no backstab bonus, push or
        // stagger. The game skips dodgeable hits during a dodge and applies those three.
        if (this is Humanoid humanoid && humanoid.BlockAttack(hit, attacker))
        {
            return;
        }
        m_lastHit = hit;
        HitData.DamageModifiers mods = GetDamageModifiers(null);
        HitData.DamageModifier mod = HitData.DamageModifier.Normal;
        hit.m_damage.ApplyModifiers(mods);
        if (this is Player player)
        {
            hit.m_damage.ApplyArmor(player.GetBodyArmor());
        }
        BaseAI ai = GetBaseAI();
        if (ai != null && attacker != null)
        {
            ai.OnDamaged(hit.GetTotalDamage(), attacker);
        }
        GetSEMan().OnDamaged(hit, attacker);
        ApplyDamage(hit, true, true, mod);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead || hit == null)
        {
            return;
        }
        // showDamageText and triggerEffects are not read: this method shows no damage numbers and
        // plays no hit effects, both of which the game does when they are set.
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        // A lethal blow leaves the health at zero; the death itself follows (CheckDeath), after the method returns.
        m_currentHealth = Mathf.Max(0f, m_currentHealth - total);
    }

    // Health at zero (and not already dead) means death.
    private void CheckDeath()
    {
        if (!m_dead && m_currentHealth <= 0f)
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        if (this is Humanoid humanoid)
        {
            humanoid.ApplyArmorDamageMods(ref mods);
        }
        GetSEMan().ApplyDamageMods(ref mods);
        return mods;
    }

    public BaseAI GetBaseAI()
    {
        return GetComponent<BaseAI>();
    }

    // ---- stamina and eitr (creatures have plenty; Player keeps real pools) ----

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float v)
    {
    }

    public virtual bool HaveEitr(float amount = 0f)
    {
        return true;
    }

    public virtual void UseEitr(float eitr)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryUseEitr(float eitrUse = 0f)
    {
        if (eitrUse <= 0f)
        {
            return true;
        }
        if (!HaveEitr(eitrUse))
        {
            return false;
        }
        UseEitr(eitrUse);
        return true;
    }

    public virtual void AddEitr(float v)
    {
    }

    public virtual float GetEitr()
    {
        return 0f;
    }

    public virtual float GetMaxEitr()
    {
        return 0f;
    }

    public virtual void AddAdrenaline(float v)
    {
    }

    // ---- skills ----

    public virtual Skills GetSkills()
    {
        return null;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetSkillLevel(skill) : 0f;
    }

    public float GetSkillFactor(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetSkillFactor(skill) : 0f;
    }

    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetRandomSkillFactor(skill) : 0.5f;
    }

    // ---- messages ----

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showToAll = false)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
        else
        {
            System.Console.WriteLine("[" + type + "] " + msg);
        }
    }

    // ---- state ----

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = Math.Max(1, level);
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsOnGround()
    {
        return m_onGround;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public bool IsStaggering()
    {
        return m_staggering;
    }

    public bool InDodge()
    {
        return m_inDodge;
    }

    public bool IsBlocking()
    {
        return m_blocking;
    }

    public bool IsCrouching()
    {
        return m_crouching;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsEncumbered()
    {
        return false;
    }

    public virtual bool IsSitting()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public Vector3 GetVelocity()
    {
        return m_body != null ? m_body.linearVelocity : m_currentVel;
    }

    public Vector3 GetCenterPoint()
    {
        // This is the point one unit above the feet. The game uses the centre of the character's
        // collider.
        return transform.position + Vector3.up;
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir == Vector3.zero ? transform.forward : m_lookDir;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetRunSpeedFactor()
    {
        return 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRun(bool run)
    {
        m_run = run;
    }

    /// <summary>
    /// This body is empty, so the character never leaves the ground. The game's Jump pushes the
    /// body up when the character can jump.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddNoise(float range)
    {
        m_lastNoise = Mathf.Max(m_lastNoise, range);
    }

    // ---- movement hooks (nothing is simulated: these only exist to be patched) ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRootMotion(ref Vector3 vel)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyRootMotion(ref Vector3 vel)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFlying(float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDebugFly(float dt)
    {
        float speed = m_run ? m_debugFlySpeed * 2.5f : m_debugFlySpeed;
        // The full velocity along m_moveDir is set at once. The game's debug flight eases into it
        // by halves each step and also rises or sinks with the jump and crouch keys.
        m_currentVel = m_moveDir * speed;
        if (m_body != null)
        {
            m_body.linearVelocity = m_currentVel;
        }
    }
}
