/*
 * Harmony prefixes that apply the Trenta diet to the local player whenever the Trenta race check
 * passes. The UseItem prefix swaps listed raw seed foods for their awakened items once the Eikthyr
 * progression state is reached, and it refuses any other food that is not on the vegan list. The
 * first EatFood prefix gives vegan and awakened food a longer burn time by handing vanilla a copy
 * of the item. The second EatFood prefix stops an awakened food from taking a second slot: a
 * matching food already eaten is refreshed through RaceFoodRefresh instead.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    public static class TrentaFoodPatches
    {
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        public static class Trenta_Humanoid_UseItem_Patch
        {
            public static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Only the local player's own use is changed; other humanoids and remote players
                // fall through to vanilla UseItem.
                Player targetPlayer = __instance as Player;
                if (targetPlayer == null || targetPlayer != Player.m_localPlayer) return true;

                if (!TrentaRace.IsTrenta()) return true;

                if (item == null || item.m_dropPrefab == null) return true;

                string name = item.m_dropPrefab.name;

                // Before the Eikthyr state this returns true ahead of the vegan check, so vanilla
                // UseItem handles the raw seed unchanged.
                if (TrentaConfig.AwakenedSeedFoodByRawPrefab.TryGetValue(name, out var seedData))
                {
                    if (BossProgressionManager.GetCurrentProgressionState() < TrentaConfig.EikthyrDefeatedState) return true;

                    GameObject awakenedPrefab = ObjectDB.instance.GetItemPrefab(seedData.AwakenedPrefabName);
                    if (awakenedPrefab == null)
                    {
                        Jotunn.Logger.LogWarning($"[Trenta] Missing awakened seed prefab: {seedData.AwakenedPrefabName}");
                        return true;
                    }

                    ItemDrop awakenedDrop = awakenedPrefab.GetComponent<ItemDrop>();
                    if (awakenedDrop == null)
                    {
                        return true;
                    }

                    // The awakened item's data is what gets eaten. One raw item is removed only
                    // when EatFood reports success. The effects and the "eat" trigger are played
                    // here by hand because vanilla UseItem, which would play them, is skipped.
                    if (targetPlayer.EatFood(awakenedDrop.m_itemData))
                    {
                        inventory.RemoveItem(item, 1);

                        // Both fields are read through Traverse because they are not public
                        // members.
                        var consumeEffects = Traverse.Create(targetPlayer).Field("m_consumeItemEffects").GetValue<EffectList>();
                        if (consumeEffects != null)
                        {
                            consumeEffects.Create(targetPlayer.transform.position, Quaternion.identity, targetPlayer.transform);
                        }

                        var zanim = Traverse.Create(targetPlayer).Field("m_zanim").GetValue<ZSyncAnimation>();
                        if (zanim != null)
                        {
                            zanim.SetTrigger("eat");
                        }
                    }
                    
                    // Returning false even when EatFood fails keeps vanilla from eating the raw
                    // item; in that case the raw item stays in the inventory.
                    return false;
                }

                if (item.m_shared == null) return true;

                // An item counts as food if any of its health, stamina or eitr value is positive;
                // tools and materials fall through to vanilla.
                bool hasFoodStats = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
                
                if (!hasFoodStats) return true;

                if (TrentaConfig.VeganFoodPrefabNames.Contains(name)) return true;

                // Non-vegan food is refused with a centre message, and vanilla UseItem is skipped.
                targetPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trenta_trenta_eat_only_what_grows"));
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "EatFood")]
        public static class Trenta_Player_EatFood_Patch
        {
            public static void Prefix(Player __instance, ref ItemDrop.ItemData item)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;

                if (!TrentaRace.IsTrenta()) return;

                if (item == null || item.m_dropPrefab == null) return;

                string name = item.m_dropPrefab.name;

                // Only vegan foods and awakened seeds (prefab names starting with TrentaAwakened_)
                // get the longer duration.
                if (!TrentaConfig.VeganFoodPrefabNames.Contains(name) && !name.StartsWith("TrentaAwakened_")) return;

                // Clone the item and scale its food burn time without touching prefabs.
                // Shallow-cloning m_shared (rather than mutating the live SharedData in place) keeps the change scoped to
                // this one clone, so the original prefab's data is not written to.
                var clonedItem = item.Clone();
                clonedItem.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(clonedItem.m_shared, null);
                // For example, a burn time of 1800 s with a multiplier of 1.5 becomes 2700 s on
                // the copy. Because item is a ref parameter, vanilla EatFood receives the copy.
                clonedItem.m_shared.m_foodBurnTime *= TrentaConfig.FoodDurationMultiplier;
                item = clonedItem;
            }
        }

        [HarmonyPatch(typeof(Player), "EatFood")]
        public static class Trenta_Player_EatFood_DuplicateGuard_Patch
        {
            /// <summary>
            /// Matches foods by SharedData.m_name, so an awakened food whose name is already in the
            /// stomach is refreshed rather than added again.
            /// </summary>
            public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || !TrentaRace.IsTrenta()) return true;
                if (item == null || item.m_dropPrefab == null) return true;

                string name = item.m_dropPrefab.name;
                if (!name.StartsWith("TrentaAwakened_")) return true;

                var foodsTraverse = Traverse.Create(__instance).Field("m_foods");
                var foods = foodsTraverse.GetValue<System.Collections.IList>();
                if (foods == null) return true;

                // Three entries means every food slot is full. Success comes only from refreshing
                // a matching food that CanEatAgain allows; otherwise the eat is reported as failed
                // and vanilla is skipped.
                if (foods.Count >= 3)
                {
                    foreach (var food in foods)
                    {
                        var f = food as Player.Food;
                        if (f != null && f.m_item.m_shared.m_name == item.m_shared.m_name && f.CanEatAgain())
                        {
                            RaceFoodRefresh.Refresh(__instance, f, item);
                            __result = true;
                            return false;
                        }
                    }
                    __result = false;
                    return false;
                }

                // With a free slot, a matching food is refreshed if CanEatAgain allows it and
                // refused if not. Vanilla never runs for a match, so the same food cannot fill two
                // slots.
                for (int i = foods.Count - 1; i >= 0; i--)
                {
                    object foodObj = foods[i];
                    var itemField = Traverse.Create(foodObj).Field("m_item");
                    var foodItem = itemField.GetValue<ItemDrop.ItemData>();

                    if (foodItem != null && foodItem.m_shared.m_name == item.m_shared.m_name)
                    {
                        var f = foodObj as Player.Food;
                        __result = f != null && f.CanEatAgain();
                        if (__result)
                            RaceFoodRefresh.Refresh(__instance, f, item);
                        return false;
                    }
                }

                // No matching food was found, so vanilla EatFood puts it in a free slot.
                return true;
            }
        }
    }
}
