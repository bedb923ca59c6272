// Stand-in for the game's own assembly: Player (the human-controlled character: food, stamina, eitr, building).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain()
        {
            return m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
        }
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_eitrRegenDelay = 1f;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public float m_scrollAmountThreshold = 0.1f;
    public float m_maxAirAltitude = -10000f;
    public int m_maxFoods = 3;
    public bool m_debugFly;
    public bool m_godMode;
    public bool m_underRoof;
    public bool m_attached;
    public bool m_attachedToShip;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public Ship m_standingOnShip;
    public Ship m_controlledShip;
    public bool m_teleporting;
    public bool m_inCutscene;
    public bool m_sleeping;
    public bool m_inInterior;
    public bool m_inShelter;
    public bool m_pvp;
    public float m_foodRegenTimer;
    public float m_eitrRegenTimer;
    public float m_staminaRegenTimer;
    public GameObject m_placementGhost;
    public int m_placeRotation;
    public float m_scrollCurrAmount;
    public PlacementStatus m_placementStatus;
    public Piece m_hoveringPiece;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public Piece m_buildPiece;
    public List<Piece> m_buildPieces = new List<Piece>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public List<Food> m_foods = new List<Food>();
    public Skills m_skills;

    protected float m_stamina = 50f;
    protected float m_maxStamina = 50f;
    protected float m_eitr;
    protected float m_maxEitr;
    protected long m_playerID;
    private static long s_nextPlayerID = 1L;
    protected string m_playerName = "Player";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (m_skills == null)
        {
            m_skills = GetComponent<Skills>();
        }
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
        m_skills.m_player = this;
        // IDs count up from 1 for each Player created in this process; the game takes the ID from
        // the player's profile.
        m_playerID = s_nextPlayerID++;
        if (!s_players.Contains(this))
        {
            s_players.Add(this);
        }
        UpdateFood(0f, true);
        m_currentHealth = GetMaxHealth();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    // Called when the player has been placed in the world (the host calls it after spawning).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        ZNetView nview = NView;
        if (nview == null || !nview.IsValid() || nview.IsOwner())
        {
            m_localPlayer = this;
        }
    }

    /// <summary>
    /// Empty here, so no input, hover or building runs per frame as it does in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        base.FixedUpdate();
        if (IsDead())
        {
            return;
        }
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateEnvStatusEffects(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player player in GetAllPlayers())
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = player;
            }
        }
        return best;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override Skills GetSkills()
    {
        return m_skills;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showToAll = false)
    {
        // A message for a player other than the local one is dropped here; the game sends it to
        // that player's peer by RPC.
        if (this != m_localPlayer && m_localPlayer != null)
        {
            return;
        }
        base.Message(type, msg, amount, icon, showToAll);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        base.OnDeath();
        ClearFood();
    }

    // ---- food ----

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
        {
            return CanEat(item, true);
        }
        return true;
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (food.CanEatAgain())
                {
                    return true;
                }
                if (showMessages)
                {
                    Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                }
                return false;
            }
        }
        if (m_foods.Count < m_maxFoods)
        {
            return true;
        }
        foreach (Food food in m_foods)
        {
            if (food.CanEatAgain())
            {
                return true;
            }
        }
        if (showMessages)
        {
            Message(MessageHud.MessageType.Center, "$msg_isfull");
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || !CanConsumeItem(item))
        {
            return false;
        }
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
        {
            if (!EatFood(item))
            {
                return false;
            }
        }
        return base.ConsumeItem(inventory, item, checkWorldLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || !CanEat(item, false))
        {
            return false;
        }
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (!food.CanEatAgain())
                {
                    return false;
                }
                food.m_time = item.m_shared.m_foodBurnTime;
                food.m_health = item.m_shared.m_food;
                food.m_stamina = item.m_shared.m_foodStamina;
                food.m_eitr = item.m_shared.m_foodEitr;
                UpdateFood(0f, true);
                return true;
            }
        }
        if (m_foods.Count >= m_maxFoods)
        {
            Food oldest = null;
            foreach (Food food in m_foods)
            {
                if (food.CanEatAgain() && (oldest == null || food.m_time < oldest.m_time))
                {
                    oldest = food;
                }
            }
            if (oldest == null)
            {
                return false;
            }
            m_foods.Remove(oldest);
        }
        Food added = new Food();
        added.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        added.m_item = item;
        added.m_time = item.m_shared.m_foodBurnTime;
        added.m_health = item.m_shared.m_food;
        added.m_stamina = item.m_shared.m_foodStamina;
        added.m_eitr = item.m_shared.m_foodEitr;
        m_foods.Add(added);
        UpdateFood(0f, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodRegenTimer += dt;
        foreach (Food food in m_foods)
        {
            food.m_time -= dt;
            float left = food.m_item.m_shared.m_foodBurnTime > 0f ? Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime) : 0f;
            food.m_health = food.m_item.m_shared.m_food * left;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * left;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * left;
        }
        bool removed = m_foods.RemoveAll(f => f.m_time <= 0f) > 0;
        float hp;
        float stamina;
        float eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        if (m_stamina > m_maxStamina)
        {
            m_stamina = m_maxStamina;
        }
        if (m_eitr > m_maxEitr)
        {
            m_eitr = m_maxEitr;
        }
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food food in m_foods)
            {
                regen += food.m_item.m_shared.m_foodRegen;
            }
            if (regen > 0f)
            {
                float multiplier = 1f;
                GetSEMan().ModifyHealthRegen(ref multiplier);
                Heal(regen * multiplier, true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneFood()
    {
        if (m_foods.Count == 0)
        {
            return false;
        }
        m_foods.RemoveAt(UnityEngine.Random.Range(0, m_foods.Count));
        UpdateFood(0f, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearFood()
    {
        m_foods.Clear();
        UpdateFood(0f, true);
    }

    // ---- stamina and eitr ----

    private void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float multiplier = 1f;
            GetSEMan().ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            float multiplier = 1f;
            GetSEMan().ModifyEitrRegen(ref multiplier);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * multiplier * dt);
        }
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_godMode || m_stamina > amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override float GetEitr()
    {
        return m_eitr;
    }

    public override float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public override void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool HaveEitr(float amount = 0f)
    {
        return m_godMode || m_eitr > amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseEitr(float v)
    {
        if (v <= 0f)
        {
            return;
        }
        // Applied locally with sender 0; the game sends the eitr use as an RPC to the player's
        // owner.
        RPC_UseEitr(0L, v);
    }

    public void RPC_UseEitr(long sender, float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    // ---- armour and carrying ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        ItemDrop.ItemData[] worn = { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem };
        foreach (ItemDrop.ItemData item in worn)
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        GetSEMan().ModifyArmor(ref armor);
        return armor;
    }

    // Sum of the attack stamina modifiers of the worn items (none in the stand-in's item data).
    public float GetEquipmentAttackStaminaModifier()
    {
        return 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float weight = m_maxCarryWeight;
        GetSEMan().ModifyMaxCarryWeight(m_maxCarryWeight, ref weight);
        return weight;
    }

    public override bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    // ---- state ----

    public override bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InDebugFlyMode()
    {
        return m_debugFly;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDebugFlying()
    {
        return m_debugFly && m_flying;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public bool InCutscene()
    {
        return m_inCutscene;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public bool InInterior()
    {
        return m_inInterior;
    }

    public bool InShelter()
    {
        return m_inShelter;
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public bool IsAttachedToShip()
    {
        return m_attached && m_attachedToShip;
    }

    // Sits the player on the attach point until AttachStop (nothing is animated).
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        if (attachPoint != null)
        {
            transform.position = attachPoint.position;
            transform.rotation = attachPoint.rotation;
        }
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }
        m_attached = false;
        m_attachedToShip = false;
        m_attachPoint = null;
    }

    public Ship GetStandingOnShip()
    {
        return m_standingOnShip;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        if (WorldGenerator.instance != null)
        {
            m_currentBiome = WorldGenerator.instance.GetBiome(transform.position);
        }
        return m_currentBiome;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        // Moves at once here; the game fades out and waits for the target area to load before
        // placing the player.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera()
    {
        return false;
    }

    // No gameplay input while dead, in a cutscene, teleporting or with the trade window open.
    public bool TakeInput()
    {
        return !IsDead() && !InCutscene() && !IsTeleporting() && !StoreGui.IsVisible();
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public Piece GetHoveringPiece()
    {
        return m_hoveringPiece;
    }

    /// <summary>
    /// Empty here, so m_hovering and m_hoveringPiece change only when set directly; the game finds
    /// them by a raycast from the camera each frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack())
        {
            return false;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>
    /// Empty here; the game plays the emote animation and shares it over the network.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEmote(string emote, bool oneshot = true)
    {
    }

    /// <summary>
    /// Empty here; the game starts the selected guardian power when its cooldown allows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateGuardianPower()
    {
    }

    /// <summary>
    /// Empty here; the game drains stamina while swimming, which therefore never happens in this
    /// stub.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSwimming(Vector3 targetVel, float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Cold at night, freezing in the mountains and the deep north, unless sheltered; frost resistance turns
    // freezing into cold and frost immunity removes both.
    public void UpdateEnvStatusEffects(float dt)
    {
        // Only cold and freezing are handled here; the game also sets shelter, campfire warmth,
        // resting and wet in this update.
        Heightmap.Biome biome = GetCurrentBiome();
        bool freezingPlace = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
        bool coldEnv = !m_inShelter && (freezingPlace || EnvMan.IsNight());
        HitData.DamageModifier frost = GetDamageModifiers(null).GetModifier(HitData.DamageType.Frost);
        SEMan seman = GetSEMan();
        if (!coldEnv || frost == HitData.DamageModifier.Immune)
        {
            seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
        }
        else if (freezingPlace && frost != HitData.DamageModifier.Resistant)
        {
            seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            if (!seman.HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                seman.AddStatusEffect(SEMan.s_statusEffectFreezing, false, 0, 0f, 0);
            }
        }
        else
        {
            seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            if (!seman.HaveStatusEffect(SEMan.s_statusEffectCold))
            {
                seman.AddStatusEffect(SEMan.s_statusEffectCold, false, 0, 0f, 0);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEvents()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
    }

    // ---- input ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // autoRun and dodge are ignored here, while the game runs forward on autoRun and dodges on
        // dodge.
        m_moveDir = movedir;
        m_run = run;
        m_crouching = crouch;
        m_blocking = block || blockHold;
        if (jump)
        {
            Jump();
        }
        if (attack || attackHold)
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack || secondaryAttackHold)
        {
            StartAttack(null, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAttackInput(float dt)
    {
    }

    // ---- building ----

    public bool InPlaceMode()
    {
        return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    }

    public Piece GetSelectedPiece()
    {
        return m_buildPiece;
    }

    public void AddKnownPiece(Piece piece)
    {
        if (piece != null)
        {
            m_knownRecipes.Add(piece.m_name);
        }
    }

    /// <summary>
    /// Empty here, so m_buildPieces is never filled from the build tool and known recipes as it is
    /// in the game.
    /// </summary>
    public void UpdateAvailablePiecesList()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
        {
            return false;
        }
        if (m_godMode || piece.m_resources == null)
        {
            return true;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            // CanAlmostBuild is treated like CanBuild here; the game only asks that some of each
            // material be carried, and also checks the piece's crafting station.
            if (mode == RequirementMode.IsKnown)
            {
                if (!m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name))
                {
                    return false;
                }
            }
            else if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null)
        {
            return;
        }
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem != null)
            {
                int amount = req.GetAmount(qualityLevel) * multiplier;
                if (amount > 0)
                {
                    m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null)
        {
            available = new List<Recipe>();
        }
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null)
            {
                available.Add(recipe);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            return false;
        }
        Vector3 position = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rotation = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        if (!PlacePiece(piece, position, rotation, true, true))
        {
            return false;
        }
        ConsumeResources(piece.m_resources, 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool spawnEffects)
    {
        if (piece == null)
        {
            return false;
        }
        // Always places and returns true here, ignoring doAttack and spawnEffects; the game checks
        // the placement status first and plays the place effects.
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null)
        {
            placedPiece.SetCreator(GetPlayerID());
        }
        return true;
    }

    /// <summary>
    /// Empty here, so m_placementGhost is never made and TryPlacePiece falls back to two metres in
    /// front of the player; the game builds a ghost copy of the selected piece to preview
    /// placement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
    }

    /// <summary>
    /// Empty here; the game moves the ghost to the aimed spot and sets m_placementStatus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
    }

    /// <summary>
    /// Empty here; in the game it takes build input and calls placing and removing of pieces.
    /// </summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
    }
}
