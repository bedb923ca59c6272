// Stand-in for the game's own assembly: InventoryGui, the inventory and crafting window. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    // The recipe being crafted, the item being upgraded (null for a new craft) and the chosen variant.
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;

    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Ends a craft of m_craftRecipe for the player; the stand-in has no crafting window, so nothing is made here.
    private void DoCrafting(Player player)
    {
    }

    // Picks up an item (or part of a stack) to drag it to another slot.
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }
}
