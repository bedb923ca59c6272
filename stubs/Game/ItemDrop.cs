// Stand-in for the game's own assembly: ItemDrop (an item lying in the world, and the item data it carries).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            AttachAtgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_eitrRegenModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public AnimationState m_animationState = AnimationState.OneHanded;
            public PieceTable m_buildPieces;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = new Vector2i(0, 0);
        public bool m_equipped;
        public bool m_pickedUp;
        public GameObject m_dropPrefab;
        [NonSerialized]
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            ItemData clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality);
        }

        public float GetArmor(int quality)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetValue()
        {
            return m_shared.m_value * m_stack;
        }

        /// <summary>
        /// The stub's tooltip is only the description plus the weight of the stack, for example 0.5
        /// per item with stackOverride 3 gives "1.5". The game's tooltip lists many more stats of
        /// the item.
        /// </summary>
        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_description + "\n$item_weight: " + (m_shared.m_weight * stack).ToString("0.0");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        /// <summary>
        /// worldLevel is ignored in this stub, so only quality scales the damage. For quality 3
        /// that is the base damages plus twice m_damagesPerLevel. In the game, a world level above
        /// zero adds a further bonus.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            if (quality > 1)
            {
                damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            }
            return damages;
        }
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    public virtual void Awake()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
        }
    }

    // The prefab's name: the object's name without the "(Clone)" and anything after it.
    private static string PrefabName(string objectName)
    {
        int cut = objectName.IndexOf('(');
        return (cut >= 0 ? objectName.Substring(0, cut) : objectName).Trim();
    }

    // The engine's physics for a drop whose body was set moving: its velocity and gravity carry it until it lies on
    // the ground.
    public virtual void FixedUpdate()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || body.linearVelocity == Vector3.zero)
        {
            return;
        }
        body.linearVelocity += Vector3.down * 9.81f * Time.fixedDeltaTime;
        Vector3 at = transform.position + body.linearVelocity * Time.fixedDeltaTime;
        float ground = ZoneSystem.instance.GetGroundHeight(at);
        if (at.y <= ground)
        {
            at.y = ground;
            body.linearVelocity = Vector3.zero;
        }
        transform.position = at;
    }

    // The drop's stack, at most the item's stack size.
    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
    }

    public string GetHoverText()
    {
        return m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null)
        {
            return false;
        }
        return Pickup(character);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    public bool Pickup(Humanoid character)
    {
        if (character.GetInventory().AddItem(m_itemData))
        {
            Destroy(gameObject);
            return true;
        }
        return false;
    }

    // Gives a freshly spawned drop its own item data (the prefab's data is shared between copies).
    public static void OnCreateNew(GameObject go, bool doInitialSetup = false)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            OnCreateNew(drop, doInitialSetup);
        }
    }

    /// <summary>
    /// doInitialSetup is ignored in this stub, which only gives the drop its own copy of the item
    /// data while keeping the shared data. In the game, this flag also sets up a fresh item, such
    /// as its durability.
    /// </summary>
    public static void OnCreateNew(ItemDrop item, bool doInitialSetup = false)
    {
        if (item == null)
        {
            return;
        }
        ItemData.SharedData shared = item.m_itemData.m_shared;
        item.m_itemData = item.m_itemData.Clone();
        item.m_itemData.m_shared = shared;
    }

    // Spawns the item's prefab at the position carrying a copy of the item with the given stack.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        return drop;
    }
}
