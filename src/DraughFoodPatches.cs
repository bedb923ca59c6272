/*
 * Harmony prefixes that enforce the Draugh diet for the local player; returning false from either
 * one skips the game's own method. UseItem_Prefix runs when an item is used. It blocks Human Meat
 * for anyone not Draugh, lets EdibleUncooked_ foods through, swaps a mapped raw item for its
 * EdibleUncooked_ prefab and eats that directly, and refuses other consumables that give health,
 * stamina or eitr. EatFood_Prefix then handles eating EdibleUncooked_ items: if a slot already
 * holds the same item name, it refreshes that slot when it can be eaten again, and refuses
 * otherwise.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /**
    * Draugh diet: Human Meat is refused by anyone who is not Draugh, a Draugh eats raw meats as their
    * "EdibleUncooked_" counterparts and refuses any other food. Eating an uncooked food that is
    * already in a slot refreshes that slot instead of being blocked by it.
    */
    [HarmonyPatch]
    public static class DraughFoodPatches
    {
        /// <summary>
        /// Keys are raw item prefab names, matched against the used item's prefab name. In this
        /// file only the keys are read. Each key needs an "EdibleUncooked_" + key prefab, or the
        /// swap logs a warning and falls through to the consumable check.
        /// </summary>
        public static readonly Dictionary<string, string> rawToCookedMapping = new Dictionary<string, string>
        {
            { "RawMeat", "CookedMeat" },
            { "NeckTail", "NeckTailGrilled" },
            { "FishRaw", "FishCooked" },
            { "LoxMeat", "CookedLoxMeat" },
            { "SerpentMeat", "SerpentMeatCooked" },
            { "WolfMeat", "CookedWolfMeat" },
            { "DeerMeat", "CookedDeerMeat" },
            { "HareMeat", "CookedHareMeat" },
            { "ChickenMeat", "CookedChickenMeat" },
            { "BugMeat", "CookedBugMeat" },
            { "VoltureMeat", "RoastedVoltureMeat" },
            { "GreydwarfEye", "DeerStew" },
            { "Entrails", "Sausages" },
            { "Bloodbag", "BloodPudding" },
            { "MooseMeat", "CookedMooseMeat" },
            { "SealBlubber", "SealSoup" }
        };

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        public static bool UseItem_Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Item uses by other players or non-player Humanoids, and items without shared data,
            // go through the game unchanged.
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || item == null || item.m_shared == null)
                return true;

            // Human Meat is checked before the Draugh test so that players who are not Draugh get
            // a refusal message. A Draugh eats it through the game's normal path.
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == DraughHumanMeat.PrefabName)
            {
                if (!DraughRace.IsDraugh())
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_this_rotting_flesh_fatal_living"), 0, null, false);
                    return false;
                }
                return true;
            }

            // For players who are not Draugh, every other item uses the game's normal handling.
            if (!DraughRace.IsDraugh())
                return true;

            // Already-uncooked items are recognised by either their name token or their prefab
            // name and passed on, so EatFood_Prefix decides whether they can be eaten.
            if (item.m_shared.m_name.StartsWith("$item_edibleuncooked_")
                || (item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("EdibleUncooked_")))
                return true;

            // The prefab name is preferred. Without a prefab, the name token with "$item_" removed
            // is used as the lookup key instead.
            string rawName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (string.IsNullOrEmpty(rawName))
                rawName = item.m_shared.m_name.Replace("$item_", "");

            if (rawToCookedMapping.ContainsKey(rawName))
            {
                string uncookedName = "EdibleUncooked_" + rawName;
                var uncookedPrefab = ObjectDB.instance.GetItemPrefab(uncookedName);
                if (uncookedPrefab != null)
                {
                    var uncookedDrop = uncookedPrefab.GetComponent<ItemDrop>();
                    if (uncookedDrop != null)
                    {
                        // The uncooked item data is eaten instead of the raw item, so
                        // EatFood_Prefix's EdibleUncooked_ rules apply. Because the game's UseItem
                        // is skipped, one raw item is removed and the eat effects and animation
                        // are played by hand, only when eating succeeds.
                        if (player.EatFood(uncookedDrop.m_itemData))
                        {
                            inventory.RemoveItem(item, 1);
                            var consumeEffects = Traverse.Create(player).Field("m_consumeItemEffects").GetValue<EffectList>();
                            if (consumeEffects != null)
                                consumeEffects.Create(player.transform.position, Quaternion.identity, player.transform, 1f, -1, default(ZDOID));
                            var zanim = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
                            if (zanim != null)
                                zanim.SetTrigger("eat");
                        }
                        // Returns false whether or not eating succeeded, so a raw item with an
                        // uncooked prefab is never eaten as itself.
                        return false;
                    }
                }
                else
                {
                    Jotunn.Logger.LogWarning("[DraughFood] Could not find custom prefab: " + uncookedName);
                }
            }

            // Any consumable that gives health, stamina or eitr is refused. Consumables that give
            // none of the three still pass through.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_draugr_consume_only_raw_flesh"), 0, null, false);
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(Player), "EatFood")]
        [HarmonyPrefix]
        public static bool EatFood_Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local Draugh player's eating is intercepted.
            if (__instance != Player.m_localPlayer || !DraughRace.IsDraugh())
                return true;
            if (item == null || item.m_shared == null)
                return true;

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // Only EdibleUncooked_ foods get special handling. Other foods, Human Meat included,
            // go to the game's own EatFood.
            if (prefabName.StartsWith("EdibleUncooked_"))
            {
                // m_foods is private, so it is read through Traverse as a non-generic IList.
                var foods = Traverse.Create(__instance).Field("m_foods").GetValue<IList>();
                if (foods != null)
                {
                    // All slots full: refresh a matching slot if it can be eaten again, otherwise refuse.
                    if (foods.Count >= 3)
                    {
                        bool refreshed = false;
                        foreach (object entry in foods)
                        {
                            var food = entry as Player.Food;
                            if (food != null && food.m_item.m_shared.m_name == item.m_shared.m_name && food.CanEatAgain())
                            {
                                RaceFoodRefresh.Refresh(__instance, food, item);
                                refreshed = true;
                                break;
                            }
                        }
                        if (refreshed)
                        {
                            __result = true;
                            return false;
                        }
                        __result = false;
                        return false;
                    }

                    // A matching slot is refreshed here if it can be eaten again, otherwise eating is refused.
                    for (int i = foods.Count - 1; i >= 0; i--)
                    {
                        object entry = foods[i];
                        // The loop runs from the last entry backwards and stops at the first entry
                        // whose item name matches.
                        var foodItem = Traverse.Create(entry).Field("m_item").GetValue<ItemDrop.ItemData>();
                        if (foodItem != null && foodItem.m_shared.m_name == item.m_shared.m_name)
                        {
                            var food = entry as Player.Food;
                            // A match that cannot be eaten again yields false. If nothing matches,
                            // the loop ends and control falls through to the game's EatFood.
                            __result = food != null && food.CanEatAgain();
                            if (__result)
                                RaceFoodRefresh.Refresh(__instance, food, item);
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
