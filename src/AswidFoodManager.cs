/*
 * Keeps one extra food entry per player in a static dictionary and persists it in the player's
 * m_customData under AswidFood_Prefab and AswidFood_Time. SetExtraFood builds a fresh entry from
 * an eaten item and saves it at once. LoadFood rebuilds the entry from the saved prefab name and
 * elapsed time. ClearFood drops both the entry and the saved keys. The HUD and eating patches read
 * ExtraFoods directly.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AswidFoodManager
    {
        /// <summary>
        /// Keyed by Player object reference; an entry stays until it is replaced or ClearFood
        /// removes it.
        /// </summary>
        public static Dictionary<Player, Player.Food> ExtraFoods = new Dictionary<Player, Player.Food>();

        public static void LoadFood(Player player)
        {
            if (player == null) return;
            // A non-Aswid player loses both the in-memory entry and the saved keys.
            if (!AswidRace.IsAswid()) { ClearFood(player); return; }

            // If the key is missing or the prefab cannot be resolved, the dictionary is left
            // untouched.
            if (!player.m_customData.ContainsKey("AswidFood_Prefab")) return;
            string prefabName = player.m_customData["AswidFood_Prefab"];

            GameObject foodPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (foodPrefab == null) return;

            ItemDrop itemDrop = foodPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null) return;

            Player.Food food = new Player.Food();
            food.m_item = itemDrop.m_itemData.Clone();
            
            // Invariant culture matches SaveFood's ToString, so a value like 123.5 round-trips
            // under any locale; a missing or unparsable time leaves m_time as constructed.
            if (player.m_customData.TryGetValue("AswidFood_Time", out var timeStr) && float.TryParse(timeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float time))
            {
                food.m_time = time;
            }
            
            // Health, stamina and eitr are not saved; they are read again from the prefab's item
            // data.
            food.m_health = itemDrop.m_itemData.m_shared.m_food;
            food.m_stamina = itemDrop.m_itemData.m_shared.m_foodStamina;
            food.m_eitr = itemDrop.m_itemData.m_shared.m_foodEitr;

            ExtraFoods[player] = food;
        }

        public static void SaveFood(Player player)
        {
            if (player == null) return;

            if (ExtraFoods.TryGetValue(player, out Player.Food food) && food != null && food.m_item != null)
            {
                // Only the drop prefab name is stored, which LoadFood resolves through ObjectDB.
                player.m_customData["AswidFood_Prefab"] = food.m_item.m_dropPrefab.name;
                player.m_customData["AswidFood_Time"] = food.m_time.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // With no valid entry, the saved keys are removed so a later LoadFood finds
                // nothing.
                player.m_customData.Remove("AswidFood_Prefab");
                player.m_customData.Remove("AswidFood_Time");
            }
        }
        
        public static void ClearFood(Player player)
        {
            ExtraFoods.Remove(player);
            if (player != null)
            {
                player.m_customData.Remove("AswidFood_Prefab");
                player.m_customData.Remove("AswidFood_Time");
            }
        }

        public static void SetExtraFood(Player player, ItemDrop.ItemData item)
        {
            Player.Food food = new Player.Food();
            food.m_item = item.Clone();
            // m_time counts elapsed burn time, so the HUD computes the remaining time as
            // m_foodBurnTime minus m_time.
            food.m_time = 0f; // Fresh
            food.m_health = item.m_shared.m_food;
            food.m_stamina = item.m_shared.m_foodStamina;
            food.m_eitr = item.m_shared.m_foodEitr;

            ExtraFoods[player] = food;
            // Persists immediately, so the entry survives until the next LoadFood even without
            // another save.
            SaveFood(player);
        }
    }
}
