using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// Sverm can eat anything edible. Every edible source item is copied into a
    /// "SvermMeal_{prefab}" clone with `m_itemType` Consumable and Sverm's own numbers, registered
    /// with `ItemManager`, and `Humanoid.UseItem` is intercepted so a Sverm player eats the clone
    /// in place of the item.
    ///
    /// Raw meat is scaled from its cooked counterpart. Seeds are gated off below stage 3.
    /// Honey is scaled by its multiplier. Royal jelly takes its configured numbers.
    /// Blood is refused as food.
    public static class SvermFood
    {
        private const string ClonePrefix = "SvermMeal_";

        private static readonly Dictionary<string, string> meals = new Dictionary<string, string>();
        private static readonly HashSet<string> gatedSeeds = new HashSet<string>();
        private static bool registered;

        /// `(prefab, health, stamina, eitr, duration, regen)`: the stats a seed restores.
        private struct SeedFood
        {
            public SeedFood(string prefab, float health, float stamina, float eitr,
                            float duration, float regen)
            {
                Prefab = prefab;
                Health = health;
                Stamina = stamina;
                Eitr = eitr;
                Duration = duration;
                Regen = regen;
            }

            public string Prefab;
            public float Health, Stamina, Eitr, Duration, Regen;
        }

        private static readonly SeedFood[] Seeds =
        {
            new SeedFood("CarrotSeeds",    8f, 12f, 0f,  900f, 1f),
            new SeedFood("TurnipSeeds",    8f, 12f, 0f,  900f, 1f),
            new SeedFood("BeechSeeds",     8f, 10f, 0f,  900f, 1f),
            new SeedFood("BirchSeeds",     8f, 10f, 0f,  900f, 1f),
            new SeedFood("Acorn",         12f, 16f, 0f, 1000f, 1f),
            new SeedFood("FirCone",       12f, 16f, 0f, 1000f, 1f),
            new SeedFood("PineCone",      12f, 16f, 0f, 1000f, 1f),
            new SeedFood("OnionSeeds",    16f, 20f, 0f, 1200f, 1f),
            new SeedFood("VineberrySeeds", 20f, 24f, 8f, 1200f, 2f),
            new SeedFood("VineGreenSeeds", 20f, 24f, 8f, 1200f, 2f),
        };

        public static void Register()
        {
            if (registered)
                return;
            registered = true;

            // Raw meat, scaled from the cooked counterpart's numbers; the burn time and regen
            // are kept as they are.
            foreach (KeyValuePair<string, string> kv in DraughFoodPatches.rawToCookedMapping)
            {
                var shared = SharedOf(kv.Value);
                if (shared == null)
                    continue;

                BuildMeal(kv.Key,
                          shared.m_food * SvermConfig.RawMeatFraction,
                          shared.m_foodStamina * SvermConfig.RawMeatFraction,
                          shared.m_foodEitr * SvermConfig.RawMeatFraction,
                          shared.m_foodBurnTime, shared.m_foodRegen, "raw meat");
            }

            // The seeds, gated off in `MealFor`.
            foreach (SeedFood s in Seeds)
            {
                if (!BuildMeal(s.Prefab, s.Health, s.Stamina, s.Eitr, s.Duration, s.Regen, "seed"))
                    continue;
                gatedSeeds.Add(s.Prefab);
            }

            // Honey, scaled by its multiplier.
            var honey = SharedOf("Honey");
            if (honey != null)
            {
                BuildMeal("Honey",
                          honey.m_food * SvermConfig.HoneyMultiplier,
                          honey.m_foodStamina * SvermConfig.HoneyMultiplier,
                          honey.m_foodEitr * SvermConfig.HoneyMultiplier,
                          honey.m_foodBurnTime * SvermConfig.HoneyMultiplier,
                          honey.m_foodRegen, "honey");
            }

            // Royal jelly, from its configured numbers.
            BuildMeal("RoyalJelly",
                      SvermConfig.RoyalJellyHealth, SvermConfig.RoyalJellyStamina,
                      SvermConfig.RoyalJellyEitr, SvermConfig.RoyalJellyDuration,
                      SvermConfig.RoyalJellyRegen, "royal jelly");

            Jotunn.Logger.LogInfo($"[Sverm] Insect Metabolism: {meals.Count} edibles registered.");
        }

        // ----- Nectar and seedlings -----

        private static ItemDrop.ItemData.SharedData SharedOf(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            if (item == null || item.m_itemData == null)
                return null;
            return item.m_itemData.m_shared;
        }

        /// Returns false when `sourcePrefab` is not a prefab on this install or its clone
        /// cannot be built.
        private static bool BuildMeal(string sourcePrefab, float health, float stamina, float eitr,
                                      float duration, float regen, string label)
        {
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefab);
            if (source == null)
            {
                Jotunn.Logger.LogWarning($"[Sverm] No '{sourcePrefab}' to build a {label} from; skipped.");
                return false;
            }

            string cloneName = ClonePrefix + sourcePrefab;
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(cloneName, source);
            if (clone == null)
                return false;

            var item = clone.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                return false;

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodEitr = eitr;
            shared.m_foodBurnTime = duration;
            shared.m_foodRegen = regen;

            ItemManager.Instance.AddItem(new CustomItem(clone, false));

            meals[sourcePrefab] = cloneName;
            return true;
        }

        /// The edible clone for `item` - raw meat, a seed, honey, royal jelly - or null if there
        /// is none. Seeds below stage 3 get none.
        private static string MealFor(ItemDrop.ItemData item, int state)
        {
            if (item == null || item.m_shared == null)
                return null;

            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(prefab))
                return null;
            if (gatedSeeds.Contains(prefab) && state < SvermConfig.SeedsEdibleState)
                return null;

            return meals.TryGetValue(prefab, out string clone) ? clone : null;
        }

        public static bool IsGatedSeed(string prefabName)
        {
            return gatedSeeds.Contains(prefabName);
        }

        // ----- The intercept -----

        /// For the local Sverm player: a medicine goes to `SvermMedicine.TryAdminister`, blood is
        /// refused, and an item with a clone is eaten as that clone. Anything else lets
        /// `Humanoid.UseItem` run unchanged.
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        public static class Sverm_UseItem_Patch
        {
            public static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                    return true;
                if (!SvermVisuals.IsSvermPlayer(player))
                    return true;
                if (item == null || item.m_shared == null)
                    return true;

                // A medicine first; it never reaches `MealFor`.
                if (SvermMedicine.TryAdminister(player, item))
                    return false;

                // Blood is not food for Sverm.
                if (item.m_dropPrefab != null && !item.m_dropPrefab.name.StartsWith(ClonePrefix) && IsAswidBlood(item))
                {
                    player.Message(MessageHud.MessageType.Center,
                        ModText.Get("rov_msg_sverm_alchemical_blood_not_food"), 0, null);
                    return false;
                }

                string clone = MealFor(item, BossProgressionManager.GetCurrentProgressionState());
                if (clone == null)
                    return true;

                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(clone) : null;
                ItemDrop cloneDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (cloneDrop == null)
                    return true;

                if (!player.EatFood(cloneDrop.m_itemData))
                    return false;

                if (inventory != null)
                    inventory.RemoveItem(item, 1);

                // The effects and the animation of eating.
                var consume = Traverse.Create(player).Field<EffectList>("m_consumeItemEffects").Value;
                if (consume != null)
                {
                    consume.Create(player.transform.position, Quaternion.identity,
                                   player.transform, 1f, -1, default(ZDOID));
                }

                var anim = Traverse.Create(player).Field<ZSyncAnimation>("m_zanim").Value;
                if (anim != null)
                    anim.SetTrigger("eat");

                return false;
            }
            
            // Blood, by drop prefab name: anything starting "Aswid", "BloodEssence", and any
            // "BloodPotion".
            private static bool IsAswidBlood(ItemDrop.ItemData item)
            {
                string key = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                return key.StartsWith("Aswid") || key == "BloodEssence" || key.Contains("BloodPotion");
            }
        }
    }
}
