// Stand-in for the game's own assembly: Humanoid (a character with an inventory, equipment and attacks).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public string m_beardItem = "";
    public string m_hairItem = "";

    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    // Seconds since the block was raised; -1 when not blocking.
    public float m_blockTimer = -1f;
    public VisEquipment m_visEquipment;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public ItemDrop.ItemData RightItem
    {
        get { return m_rightItem; }
    }

    public ItemDrop.ItemData LeftItem
    {
        get { return m_leftItem; }
    }

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        if (m_visEquipment == null)
        {
            m_visEquipment = GetComponent<VisEquipment>();
        }
    }

    // A creature starts with its default items in hand.
    public virtual void Start()
    {
        if (!IsPlayer() && m_inventory.GetAllItems().Count == 0)
        {
            GiveDefaultItems();
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    // ---- equipment ----

    // Shows the equipped items on the VisEquipment (hashes of their prefabs' names).
    public void SetupEquipment()
    {
        if (m_visEquipment == null)
        {
            return;
        }
        // Only the helmet, chest and legs reach the VisEquipment here. Hand, shoulder, utility,
        // hair and beard items are not shown, unlike the game's class, which sets all of them.
        m_visEquipment.SetHelmetItem(VisualHash(m_helmetItem));
        m_visEquipment.SetChestItem(VisualHash(m_chestItem));
        m_visEquipment.SetLegItem(VisualHash(m_legItem));
        m_visEquipment.UpdateVisuals();
    }

    // The damage modifiers of the worn armour.
    public void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        ItemDrop.ItemData[] worn = { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_leftItem };
        foreach (ItemDrop.ItemData item in worn)
        {
            if (item != null)
            {
                mods.Apply(item.m_shared.m_damageModifiers);
            }
        }
    }

    private static int VisualHash(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && item.m_equipped;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null)
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        // Unlike the game's class, triggerEquipEffects is ignored and no effect plays. Every type
        // but shield and armour lands in the right hand, so a two-handed weapon leaves the left
        // item equipped, where the game's class frees both hands for it.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        // The animation argument is ignored. The game's class unequips the hidden items, but here
        // they keep m_equipped set and the VisEquipment is not refreshed.
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            m_rightItem = null;
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
        }
    }

    // Puts the default items (and one random set, if any) into the inventory and equips them.
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            GiveDefaultItem(prefab);
        }
        // m_randomWeapon, m_randomArmor, m_randomShield and m_randomItems are never used here. The
        // game's class also gives one random weapon, armour and shield, and each random item by
        // its chance.
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)];
            foreach (GameObject prefab in set.m_items)
            {
                GiveDefaultItem(prefab);
            }
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        ItemDrop.ItemData item = m_inventory.AddItem(prefab, 1) ? m_inventory.GetItem(prefab.name) : null;
        if (item != null && item.IsEquipable())
        {
            EquipItem(item, false);
        }
    }

    // ---- using and consuming ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item);
        }
        else if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (inventory == null || item == null || !inventory.ContainsItem(item))
        {
            return false;
        }
        if (item.m_shared.m_consumeStatusEffect != null)
        {
            GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    // ---- combat ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null)
        {
            return false;
        }
        Attack current = attack.Clone();
        if (!current.Start(this, m_body, m_zanim, null, null, weapon, m_currentAttack, 0f, 0f))
        {
            return false;
        }
        m_currentAttack = current;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.OnAttackTrigger();
        }
    }

    // The current attack runs its course: its hit, then its end.
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        m_blockTimer = m_blocking ? (m_blockTimer < 0f ? 0f : m_blockTimer + Time.fixedDeltaTime) : -1f;
        if (m_currentAttack != null && !m_currentAttack.IsDone())
        {
            m_currentAttack.Update();
        }
    }

    public override bool InAttack()
    {
        return m_currentAttack != null && !m_currentAttack.IsDone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // A raised block (shield or weapon) stops a blockable hit in full, paid for with stamina.
        if (!IsBlocking() || !hit.m_blockable || (m_leftItem == null && GetCurrentWeapon() == null))
        {
            return false;
        }
        float cost = hit.GetTotalDamage();
        if (!HaveStamina(cost))
        {
            return false;
        }
        UseStamina(cost);
        return true;
    }
}
