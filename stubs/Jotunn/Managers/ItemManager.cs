// Stand-in for the Jotunn mod library: ItemManager (mods' items, recipes and status effects; hands them to ObjectDB).
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        private static ItemManager instance;

        public static ItemManager Instance => instance ?? (instance = new ItemManager());

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null)
            {
                Logger.LogWarning("Cannot add an item without a prefab.");
                return false;
            }
            if (customItem.ItemDrop == null)
            {
                Logger.LogWarning("Item '" + customItem.ItemPrefab.name + "' has no ItemDrop.");
                return false;
            }
            if (GetItem(customItem.ItemPrefab.name) != null)
            {
                Logger.LogWarning("Item '" + customItem.ItemPrefab.name + "' was already added.");
                return false;
            }
            Items.Add(customItem);
            PrefabManager.Instance.Register(customItem.ItemPrefab);
            // Jotunn adds items to ObjectDB from its own hooks when the game sets ObjectDB up.
            // This stub adds them here at once if the game's content is already marked ready, and
            // otherwise waits until PrefabManager.RaiseVanillaPrefabsAvailable calls HandOn.
            if (PrefabManager.VanillaPrefabsAvailable)
            {
                HandOn();
            }
            return true;
        }

        public CustomItem GetItem(string itemName)
        {
            foreach (CustomItem item in Items)
            {
                if (item.ItemPrefab != null && item.ItemPrefab.name == itemName)
                {
                    return item;
                }
            }
            return null;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || customRecipe.Recipe == null)
            {
                Logger.LogWarning("Cannot add a null recipe.");
                return false;
            }
            if (Recipes.Contains(customRecipe))
            {
                return false;
            }
            Recipes.Add(customRecipe);
            if (PrefabManager.VanillaPrefabsAvailable)
            {
                HandOn();
            }
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || customStatusEffect.StatusEffect == null)
            {
                Logger.LogWarning("Cannot add a null status effect.");
                return false;
            }
            // Effects destroyed with an earlier world (the host's reset) no longer count.
            StatusEffects.RemoveAll(known => known.StatusEffect == null);
            foreach (CustomStatusEffect known in StatusEffects)
            {
                if (known.StatusEffect == customStatusEffect.StatusEffect
                    || known.StatusEffect.name == customStatusEffect.StatusEffect.name)
                {
                    Logger.LogWarning("Status effect '" + customStatusEffect.StatusEffect.name + "' was already added.");
                    return false;
                }
            }
            StatusEffects.Add(customStatusEffect);
            if (PrefabManager.VanillaPrefabsAvailable)
            {
                HandOn();
            }
            return true;
        }

        // Items to ObjectDB and ZNetScene, status effects and recipes to ObjectDB.
        internal void HandOn()
        {
            ObjectDB db = ObjectDB.instance;
            // Items and recipes destroyed with an earlier world (the host's reset) are not handed on again.
            Items.RemoveAll(known => known.ItemPrefab == null);
            Recipes.RemoveAll(known => known.Recipe == null);
            bool itemsAdded = false;
            foreach (CustomItem item in Items)
            {
                PrefabManager.AddToScene(item.ItemPrefab);
                if (db != null && !db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.Add(item.ItemPrefab);
                    itemsAdded = true;
                }
            }
            if (db == null)
            {
                return;
            }
            if (itemsAdded)
            {
                // The game rebuilds its item lookups from m_items.
                try
                {
                    typeof(ObjectDB).GetMethod("UpdateRegisters", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null)?.Invoke(db, null);
                }
                catch (TargetInvocationException e)
                {
                    Logger.LogError("ObjectDB.UpdateRegisters failed: " + e.InnerException);
                }
            }
            foreach (CustomStatusEffect se in StatusEffects)
            {
                if (!db.m_StatusEffects.Contains(se.StatusEffect))
                {
                    db.m_StatusEffects.Add(se.StatusEffect);
                }
            }
            foreach (CustomRecipe recipe in Recipes)
            {
                if (!db.m_recipes.Contains(recipe.Recipe) && recipe.Resolve())
                {
                    db.m_recipes.Add(recipe.Recipe);
                }
            }
        }
    }
}
