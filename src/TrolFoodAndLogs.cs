/*
 * Gives Trol players up to two extra food slots and a liftable log weapon, and passes resource
 * hits to a shared unarmed-tool helper. TrolFoodManager keeps the extra foods per player in two
 * dictionaries and mirrors each food's prefab name and elapsed time in the player's custom data.
 * OnSpawned loads them, eating and removal save them, Player.Save refreshes their times,
 * UpdateFood ages them and GetTotalFoodValue adds them to the stats. Eating fills the base food
 * list first, then slot four, then slot five once progression state reaches 6, and a full slot
 * takes a refill only after half its burn time. TrolGammelLog reads a projectile attack off the
 * TrollFrost prefab for log throws, and GrabLog and the hover patch let a Trol with the
 * SE_TrolTrueForm effect at progression state 7 pick up a log.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SoftReferenceableAssets;

namespace RacesOfValheim
{
    /// <summary>
    /// Each damage prefix below passes the hit to the shared Trol tool helper before the original
    /// applies it, along with whether the target counts as a tree or log.
    /// </summary>
    [HarmonyPatch(typeof(TreeLog), "Damage")]
	public static class Trol_TreeLog_RPC_Damage_Patch
	{
		public static void Prefix(HitData hit)
		{
			TrolFarmingHelper.ApplyTrolUnarmedToolBuff(hit, isTreeOrLog: true);
		}
	}

	[HarmonyPatch(typeof(Destructible), "Damage")]
	public static class Trol_Destructible_RPC_Damage_Patch
	{
		public static void Prefix(HitData hit, Destructible __instance)
		{
			// Only destructibles of the Tree type count as trees; every other destructible type is
			// passed as not a tree or log.
			bool isTree = __instance.m_destructibleType == DestructibleType.Tree;
			TrolFarmingHelper.ApplyTrolUnarmedToolBuff(hit, isTreeOrLog: isTree);
		}
	}

	[HarmonyPatch(typeof(MineRock), "Damage")]
	public static class Trol_MineRock_RPC_Hit_Patch
	{
		public static void Prefix(HitData hit)
		{
			TrolFarmingHelper.ApplyTrolUnarmedToolBuff(hit, isTreeOrLog: false);
		}
	}

	[HarmonyPatch(typeof(MineRock5), "Damage")]
	public static class Trol_MineRock5_DamageArea_Patch
	{
		public static void Prefix(HitData hit)
		{
			TrolFarmingHelper.ApplyTrolUnarmedToolBuff(hit, isTreeOrLog: false);
		}
	}

    /// <summary>
    /// Extra food slots four and five, keyed by the player object. The dictionary entry is what
    /// feeds the stats; the custom data keys below are its saved copy, holding the item prefab name
    /// and the elapsed seconds as an invariant-culture number.
    /// </summary>
    public static class TrolFoodManager
    {
        public static Dictionary<Player, Player.Food> ExtraFoods = new Dictionary<Player, Player.Food>();
        public static Dictionary<Player, Player.Food> ExtraFoods5 = new Dictionary<Player, Player.Food>();

        private const string Slot4Prefab = "TrolFood_Prefab";
        private const string Slot4Time = "TrolFood_Time";
        private const string Slot5Prefab = "TrolFood5_Prefab";
        private const string Slot5Time = "TrolFood5_Time";

        public static void LoadFood(Player player)
        {
            if (player == null) return;
            string race = FactionHostilityPatch.GetPlayerRace(player);
            // A player of another race loses both slots. A null race clears only the in-memory
            // entries and leaves the saved keys, while any known non-Trol race also wipes those
            // keys through ClearFood.
            if (race != "Trol")
            {
                ExtraFoods.Remove(player);
                ExtraFoods5.Remove(player);
                if (race != null) ClearFood(player);
                return;
            }
            LoadSlot(player, ExtraFoods, Slot4Prefab, Slot4Time);
            LoadSlot(player, ExtraFoods5, Slot5Prefab, Slot5Time);
        }

        private static void LoadSlot(Player player, Dictionary<Player, Player.Food> dict, string prefabKey, string timeKey)
        {
            // Removing first means any failed step below leaves the slot empty rather than holding
            // a stale food.
            dict.Remove(player);

            if (!player.m_customData.TryGetValue(prefabKey, out string prefabName)) return;
            if (ObjectDB.instance == null) return;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return;

            float time = 0f;
            // A missing or unparsable time leaves time at 0, so the food loads at full values.
            if (player.m_customData.TryGetValue(timeKey, out string timeStr))
                float.TryParse(timeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out time);

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // A food whose burn time has already passed is dropped from the save instead of
            // loaded.
            if (shared.m_foodBurnTime > 0f && time >= shared.m_foodBurnTime)
            {
                player.m_customData.Remove(prefabKey);
                player.m_customData.Remove(timeKey);
                return;
            }

            Player.Food food = new Player.Food();
            food.m_item = drop.m_itemData.Clone();
            food.m_item.m_stack = 1;
            food.m_time = time;

            // Values fall linearly from full to a fifth over the burn time. Example: 60 health,
            // 1200 s burn and 600 s elapsed give frac 0.5 and health Lerp(60, 12, 0.5) = 36. A
            // zero burn time gives frac 0 and full values.
            float frac = shared.m_foodBurnTime > 0f ? Mathf.Clamp01(time / shared.m_foodBurnTime) : 0f;
            food.m_health = Mathf.Lerp(shared.m_food, shared.m_food * 0.2f, frac);
            food.m_stamina = Mathf.Lerp(shared.m_foodStamina, shared.m_foodStamina * 0.2f, frac);
            food.m_eitr = Mathf.Lerp(shared.m_foodEitr, shared.m_foodEitr * 0.2f, frac);

            dict[player] = food;
        }

        public static void SaveFood(Player player)
        {
            if (player == null) return;
            SaveSlot(player, ExtraFoods, Slot4Prefab, Slot4Time);
            SaveSlot(player, ExtraFoods5, Slot5Prefab, Slot5Time);
        }

        /// <summary>
        /// Refreshes only the times. Unlike SaveFood it never removes keys, so a slot emptied in
        /// memory keeps its last saved keys until SaveFood or ClearFood runs.
        /// </summary>
        public static void SaveFoodTimes(Player player)
        {
            if (player == null) return;
            SaveTime(player, ExtraFoods, Slot4Time);
            SaveTime(player, ExtraFoods5, Slot5Time);
        }

        private static void SaveSlot(Player player, Dictionary<Player, Player.Food> dict, string prefabKey, string timeKey)
        {
            // An empty slot removes both keys, so the next load finds nothing for it.
            if (dict.TryGetValue(player, out Player.Food food) && food != null && food.m_item != null)
            {
                player.m_customData[prefabKey] = food.m_item.m_dropPrefab.name;
                player.m_customData[timeKey] = food.m_time.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                player.m_customData.Remove(prefabKey);
                player.m_customData.Remove(timeKey);
            }
        }

        private static void SaveTime(Player player, Dictionary<Player, Player.Food> dict, string timeKey)
        {
            if (dict.TryGetValue(player, out Player.Food food) && food != null && food.m_item != null)
                player.m_customData[timeKey] = food.m_time.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fills slot four with a copy of the eaten item at full values and elapsed time 0, then
        /// saves both slots at once.
        /// </summary>
        public static void SetExtraFood(Player player, ItemDrop.ItemData item)
        {
            Player.Food food = new Player.Food();
            food.m_item = item.Clone();
            food.m_item.m_stack = 1;
            food.m_time = 0f;
            food.m_health = item.m_shared.m_food;
            food.m_stamina = item.m_shared.m_foodStamina;
            food.m_eitr = item.m_shared.m_foodEitr;

            ExtraFoods[player] = food;
            SaveFood(player);
        }

        /// <summary>
        /// Same as SetExtraFood, for slot five.
        /// </summary>
        public static void SetExtraFood5(Player player, ItemDrop.ItemData item)
        {
            Player.Food food = new Player.Food();
            food.m_item = item.Clone();
            food.m_item.m_stack = 1;
            food.m_time = 0f;
            food.m_health = item.m_shared.m_food;
            food.m_stamina = item.m_shared.m_foodStamina;
            food.m_eitr = item.m_shared.m_foodEitr;

            ExtraFoods5[player] = food;
            SaveFood(player);
        }

        public static void ClearFood(Player player)
        {
            if (player == null) return;
            ExtraFoods.Remove(player);
            ExtraFoods5.Remove(player);
            player.m_customData.Remove(Slot4Prefab);
            player.m_customData.Remove(Slot4Time);
            player.m_customData.Remove(Slot5Prefab);
            player.m_customData.Remove(Slot5Time);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class Trol_PlayerOnSpawned_Patch
    {
        public static void Postfix(Player __instance)
        {
            // Slots are loaded only for the local player, matching the food patches below, which
            // all act on the local player only.
            if (__instance == Player.m_localPlayer)
            {
                TrolFoodManager.LoadFood(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "CanConsumeItem")]
    public static class Trol_PlayerCanConsumeItem_Patch
    {
        public static bool CanTrolEat(Player player, ItemDrop.ItemData item)
        {
            // m_foods is private, so it is read by reflection; a null list is treated as holding
            // no base foods.
            List<Player.Food> foods = Traverse.Create(player).Field("m_foods").GetValue<List<Player.Food>>();
            if (foods != null)
            {
                foreach (Player.Food food in foods)
                {
                    // Foods match by shared name. A food already in the base list decides by its
                    // own CanEatAgain, and the extra slots are not consulted.
                    if (food.m_item.m_shared.m_name == item.m_shared.m_name)
                    {
                        return food.CanEatAgain();
                    }
                }
            }
            
            // Slot five opens at progression state 6 or higher. A full slot counts as refillable
            // once half its burn time has passed: with a 1200 s burn, from 600 s elapsed.
            bool fifthSlotUnlocked = BossProgressionManager.GetCurrentProgressionState() >= 6;
            bool hasExtra = TrolFoodManager.ExtraFoods.TryGetValue(player, out Player.Food extraFood) && extraFood != null;
            bool extraHalf = hasExtra && extraFood.m_time >= extraFood.m_item.m_shared.m_foodBurnTime * 0.5f;
            
            bool hasExtra5 = TrolFoodManager.ExtraFoods5.TryGetValue(player, out Player.Food extraFood5) && extraFood5 != null;
            bool extraHalf5 = hasExtra5 && extraFood5.m_time >= extraFood5.m_item.m_shared.m_foodBurnTime * 0.5f;

            // A food already held in an extra slot can only go back into that same slot.
            if (hasExtra && extraFood.m_item.m_shared.m_name == item.m_shared.m_name) return extraHalf;
            if (hasExtra5 && extraFood5.m_item.m_shared.m_name == item.m_shared.m_name) return fifthSlotUnlocked && extraHalf5;
            
            // Order of choice: a free base slot while the base list holds fewer than three foods,
            // then slot four, then slot five when open.
            if (foods != null && foods.Count < 3) return true;
            if (!hasExtra || extraHalf) return true;
            if (fifthSlotUnlocked && (!hasExtra5 || extraHalf5)) return true;

            return false;
        }

        public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local Trol player eating a consumable with a health value is handled here;
            // the computed answer replaces the original check, which is skipped. Anything else
            // runs the original.
            if (__instance == Player.m_localPlayer && TrolRace.IsTrol() && item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f)
            {
                __result = CanTrolEat(__instance, item);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    public static class Trol_PlayerEatFood_Patch
    {
        public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !TrolRace.IsTrol()) return true;

            List<Player.Food> foods = Traverse.Create(__instance).Field("m_foods").GetValue<List<Player.Food>>();
            if (foods != null)
            {
                foreach (Player.Food food in foods)
                {
                    // A matching base food is handed to the original EatFood when it can be eaten
                    // again; otherwise the no-more message shows and eating fails.
                    if (food.m_item.m_shared.m_name == item.m_shared.m_name)
                    {
                        if (food.CanEatAgain())
                        {
                            return true;
                        }
                        else
                        {
                            __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nomore", item.m_shared.m_name));
                            __result = false;
                            return false;
                        }
                    }
                }
            }

            bool fifthSlotUnlocked = BossProgressionManager.GetCurrentProgressionState() >= 6;
            bool hasExtra = TrolFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food extraFood) && extraFood != null;
            bool extraHalf = hasExtra && extraFood.m_time >= extraFood.m_item.m_shared.m_foodBurnTime * 0.5f;
            
            bool hasExtra5 = TrolFoodManager.ExtraFoods5.TryGetValue(__instance, out Player.Food extraFood5) && extraFood5 != null;
            bool extraHalf5 = hasExtra5 && extraFood5.m_time >= extraFood5.m_item.m_shared.m_foodBurnTime * 0.5f;

            // Refilling an extra slot resets it to full values and time 0 and skips the original,
            // so the consume effect is played here.
            if (hasExtra && extraFood.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (extraHalf) { TrolFoodManager.SetExtraFood(__instance, item); ConsumeItemEffect(__instance, item); __result = true; return false; }
                else { __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nomore", item.m_shared.m_name)); __result = false; return false; }
            }
            
            if (hasExtra5 && extraFood5.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (fifthSlotUnlocked && extraHalf5) { TrolFoodManager.SetExtraFood5(__instance, item); ConsumeItemEffect(__instance, item); __result = true; return false; }
                else { __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nomore", item.m_shared.m_name)); __result = false; return false; }
            }

            // With a free base slot the original EatFood takes the food; the extra slots fill only
            // once the base list holds three.
            if (foods != null && foods.Count < 3) return true;
            if (!hasExtra || extraHalf)
            {
                TrolFoodManager.SetExtraFood(__instance, item);
                ConsumeItemEffect(__instance, item);
                __result = true;
                return false;
            }
            else if (fifthSlotUnlocked && (!hasExtra5 || extraHalf5))
            {
                TrolFoodManager.SetExtraFood5(__instance, item);
                ConsumeItemEffect(__instance, item);
                __result = true;
                return false;
            }

            __instance.Message(MessageHud.MessageType.Center, "$msg_isfull");
            __result = false;
            return false;
        }

        /// <summary>
        /// Used whenever an extra slot takes the food and the original is skipped: plays the
        /// consume effects and the eat animation, both read from private fields by reflection, and
        /// passes the food's health value to Heal.
        /// </summary>
        private static void ConsumeItemEffect(Player player, ItemDrop.ItemData item)
        {
            EffectList consumeItemEffects = Traverse.Create(player).Field("m_consumeItemEffects").GetValue<EffectList>();
            if (consumeItemEffects != null)
            {
                consumeItemEffects.Create(player.transform.position, Quaternion.identity, player.transform);
            }
            ZSyncAnimation zanim = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (zanim != null)
            {
                zanim.SetTrigger("eat");
            }
            if (item.m_shared.m_food > 0f)
            {
                player.Heal(item.m_shared.m_food, true);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    public static class Trol_PlayerUpdateFood_Patch
    {
        public static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            if (__instance != Player.m_localPlayer || !TrolRace.IsTrol()) return;

            UpdateExtraFood(__instance, TrolFoodManager.ExtraFoods, dt, 4);
            UpdateExtraFood(__instance, TrolFoodManager.ExtraFoods5, dt, 5);
        }

        private static void UpdateExtraFood(Player player, Dictionary<Player, Player.Food> dict, float dt, int slot)
        {
            if (dict.TryGetValue(player, out Player.Food food) && food != null)
            {
                // Time advances before the expiry check, so a food with a zero burn time is
                // dropped on its first update.
                food.m_time += dt;
                if (food.m_item != null && food.m_item.m_shared != null)
                {
                    if (food.m_time >= food.m_item.m_shared.m_foodBurnTime)
                    {
                        dict.Remove(player);
                        // The literal keys equal the TrolFoodManager slot constants; slot 4 picks
                        // the first pair and any other number the slot-five pair.
                        if (slot == 4) { player.m_customData.Remove("TrolFood_Prefab"); player.m_customData.Remove("TrolFood_Time"); }
                        else { player.m_customData.Remove("TrolFood5_Prefab"); player.m_customData.Remove("TrolFood5_Time"); }
                    }
                    else
                    {
                        // Example: 60 health, 1200 s burn and 900 s elapsed give timeFrac 0.75 and
                        // health Lerp(60, 12, 0.75) = 24, the same curve LoadSlot uses.
                        float timeFrac = food.m_time / food.m_item.m_shared.m_foodBurnTime;
                        food.m_health = Mathf.Lerp(food.m_item.m_shared.m_food, food.m_item.m_shared.m_food * 0.2f, timeFrac);
                        food.m_stamina = Mathf.Lerp(food.m_item.m_shared.m_foodStamina, food.m_item.m_shared.m_foodStamina * 0.2f, timeFrac);
                        food.m_eitr = Mathf.Lerp(food.m_item.m_shared.m_foodEitr, food.m_item.m_shared.m_foodEitr * 0.2f, timeFrac);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "RemoveOneFood")]
    public static class Trol_PlayerRemoveOneFood_Patch
    {
        public static bool Prefix(Player __instance, List<Player.Food> ___m_foods, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !TrolRace.IsTrol()) return true;

            // Only extra slots that hold food are collected, slot four first, so its index comes
            // before slot five's.
            List<Dictionary<Player, Player.Food>> activeDicts = new List<Dictionary<Player, Player.Food>>(2);

            if (TrolFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food f1) && f1 != null)
                activeDicts.Add(TrolFoodManager.ExtraFoods);
            if (TrolFoodManager.ExtraFoods5.TryGetValue(__instance, out Player.Food f2) && f2 != null)
                activeDicts.Add(TrolFoodManager.ExtraFoods5);

            if (activeDicts.Count == 0) return true;

            int baseCount = ___m_foods != null ? ___m_foods.Count : 0;
            // Random.Range with ints excludes the upper bound. Example: 3 base foods and both
            // extras give r in 0 to 4; 0 to 2 let the original run, 3 removes slot four and 4
            // removes slot five.
            int r = UnityEngine.Random.Range(0, baseCount + activeDicts.Count);
            if (r < baseCount) return true;

            activeDicts[r - baseCount].Remove(__instance);
            // Saving removes the emptied slot's keys at once.
            TrolFoodManager.SaveFood(__instance);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class Trol_PlayerGetTotalFoodValue_Patch
    {
        /// <summary>
        /// Adds the extra slots' current decayed values onto the totals the original computed.
        /// </summary>
        public static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance != Player.m_localPlayer || !TrolRace.IsTrol()) return;
            
            if (TrolFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food extraFood) && extraFood != null)
            {
                hp += extraFood.m_health;
                stamina += extraFood.m_stamina;
                eitr += extraFood.m_eitr;
            }
            
            // Slot five counts only at progression state 6 or higher; below that a food held there
            // still ages in UpdateFood but adds nothing.
            if (BossProgressionManager.GetCurrentProgressionState() >= 6 &&
                TrolFoodManager.ExtraFoods5.TryGetValue(__instance, out Player.Food extraFood5) && extraFood5 != null)
            {
                hp += extraFood5.m_health;
                stamina += extraFood5.m_stamina;
                eitr += extraFood5.m_eitr;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Message")]
    public static class Trol_PlayerMessage_Patch
    {
        /// <summary>
        /// Returns true, so the original Message always runs.
        /// </summary>
        public static bool Prefix(Player __instance, MessageHud.MessageType type, string msg)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    public static class Trol_PlayerSave_Patch
    {
        /// <summary>
        /// Puts the current elapsed times into custom data before the original Save runs.
        /// </summary>
        public static void Prefix(Player __instance)
        {
            TrolFoodManager.SaveFoodTimes(__instance);
        }
    }

    /// <summary>
    /// Looks up the projectile that the TrollFrost prefab's attacks fire, for use as a thrown log,
    /// and caches it together with its launch speed.
    /// </summary>
    public static class TrolGammelLog
    {
        private const string GammeltrollPrefab = "TrollFrost";

        private static GameObject cachedProjectile;
        private static float cachedVelocity;
        private static bool warned;

        /// <summary>
        /// Resolves lazily once ZNetScene exists. A failed lookup leaves the cache null, so it is
        /// retried on later calls, but the warning is logged only once. The velocity comes from the
        /// chosen attack when positive, otherwise from TrolConfig.ThrowLogVelocity; the returned
        /// prefab can be null.
        /// </summary>
        public static GameObject GetProjectile(out float velocity)
        {
            if (cachedProjectile == null && ZNetScene.instance != null)
            {
                Resolve(out cachedProjectile, out cachedVelocity, null);
                if (cachedProjectile == null && !warned)
                {
                    warned = true;
                    Jotunn.Logger.LogWarning("[Trol] Gammeltroll log projectile not found - falling back to the physical log throw. Run 'dumpgammel' to see why.");
                }
            }

            velocity = cachedVelocity > 0f ? cachedVelocity : TrolConfig.ThrowLogVelocity.Value;
            return cachedProjectile;
        }

        /// <summary>
        /// log may be null; every log call is null-conditional, so GetProjectile resolves silently
        /// while the console command prints each step.
        /// </summary>
        internal static void Resolve(out GameObject projectile, out float velocity, Action<string> log)
        {
            projectile = null;
            velocity = 0f;

            GameObject gammeltroll = FindGammeltroll();
            if (gammeltroll == null)
            {
                log?.Invoke("Gammeltroll prefab 'TrollFrost' not found in ZNetScene.");
                return;
            }

            log?.Invoke($"Monster prefab: '{gammeltroll.name}'");

            Humanoid humanoid = gammeltroll.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                log?.Invoke("  no Humanoid on it.");
                return;
            }

            Attack chosen = null;

            // Items are visited in ItemsOf order, and each item's primary attack before its
            // secondary.
            foreach (GameObject item in ItemsOf(humanoid))
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                foreach (Attack atk in new[] { shared.m_attack, shared.m_secondaryAttack })
                {
                    if (atk == null)
                    {
                        continue;
                    }

                    log?.Invoke($"  item '{item.name}' anim='{atk.m_attackAnimation}' projectile='{(atk.m_attackProjectile != null ? atk.m_attackProjectile.name : "-")}' count={atk.m_projectiles} bursts={atk.m_projectileBursts} vel={atk.m_projectileVel} acc={atk.m_projectileAccuracy}");

                    if (atk.m_attackProjectile == null)
                    {
                        continue;
                    }

                    // The first attack with a projectile is kept unless a later one fires several
                    // projectiles while the kept one fires at most one. Example: a single-shot
                    // primary and then a three-projectile secondary: the secondary wins, and no
                    // later attack replaces it.
                    if (chosen == null || (atk.m_projectiles > 1 && chosen.m_projectiles <= 1))
                    {
                        chosen = atk;
                    }
                }
            }

            if (chosen == null)
            {
                log?.Invoke("  no attack with a projectile.");
                return;
            }

            projectile = chosen.m_attackProjectile;
            velocity = chosen.m_projectileVel;

            Projectile proj = projectile.GetComponent<Projectile>();
            if (proj != null)
            {
                log?.Invoke($"  chosen '{projectile.name}': spawnOnHit='{(proj.m_spawnOnHit != null ? proj.m_spawnOnHit.name : "-")}' spawnCount={proj.m_spawnCount} randomSpawns={(proj.m_randomSpawnOnHit != null ? proj.m_randomSpawnOnHit.Count : 0)} damage={proj.m_damage.GetTotalDamage()}");

                // A projectile that spawns more than one projectile on hit is swapped for that
                // child, while the velocity stays that of the chosen attack.
                if (proj.m_spawnOnHit != null
                    && proj.m_spawnCount > 1
                    && proj.m_spawnOnHit.GetComponent<Projectile>() != null)
                {
                    projectile = proj.m_spawnOnHit;
                    log?.Invoke($"  it splits on hit - using the child '{projectile.name}' instead.");
                }
            }

            log?.Invoke($"=> thrown log: '{projectile.name}', velocity {velocity}");
        }

        private static GameObject FindGammeltroll()
        {
            return ZNetScene.instance.GetPrefab(GammeltrollPrefab);
        }

        /// <summary>
        /// Yields default items, random weapons, random set items and random item prefabs in that
        /// order; entries can be null, and Resolve skips them.
        /// </summary>
        private static IEnumerable<GameObject> ItemsOf(Humanoid h)
        {
            if (h.m_defaultItems != null)
            {
                foreach (GameObject o in h.m_defaultItems) yield return o;
            }
            if (h.m_randomWeapon != null)
            {
                foreach (GameObject o in h.m_randomWeapon) yield return o;
            }
            if (h.m_randomSets != null)
            {
                foreach (Humanoid.ItemSet set in h.m_randomSets)
                {
                    if (set.m_items == null)
                    {
                        continue;
                    }
                    foreach (GameObject o in set.m_items) yield return o;
                }
            }
            if (h.m_randomItems != null)
            {
                foreach (Humanoid.RandomItem r in h.m_randomItems) yield return r.m_prefab;
            }
        }
    }

    public class DumpGammelCommand : ConsoleCommand
    {
        public override string Name => "dumpgammel";
        public override string Help => "[DEBUG] Logs the Gammeltroll's projectile attacks and which one the Trol throws as a log";

        /// <summary>
        /// Needs a loaded world because Resolve reads ZNetScene; the resolved values are discarded
        /// and only the log lines are printed and logged.
        /// </summary>
        public override void Run(string[] args)
        {
            if (ZNetScene.instance == null)
            {
                Console.instance.Print("Load a world first.");
                return;
            }

            TrolGammelLog.Resolve(out _, out _, line =>
            {
                Jotunn.Logger.LogInfo("[dumpgammel] " + line);
                Console.instance.Print(line);
            });
        }
    }

    public static class TrolLogWeapon
    {
        /// <summary>
        /// Turns a tree log into a held weapon item for a Trol at progression state 7 or higher
        /// with the SE_TrolTrueForm effect, then removes the log from the world. Each failed check
        /// before the animation returns without changing anything, some with a centre message.
        /// </summary>
        public static void GrabLog(Humanoid user, TreeLog logTarget)
        {
            if (user == null || logTarget == null) return;

            if (!TrolRace.IsTrol()) return;

            if (BossProgressionManager.GetCurrentProgressionState() < 7) return;

            SEMan seMan = user.GetSEMan();
            if (seMan == null) return;

            if (!seMan.HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode()))
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trol_must_true_form_lift_this"));
                return;
            }

            // Names are brought to the half-log form. Example: "beech_log" becomes
            // "beech_log_half" and the prefab "TrolWeapon_beech_log_half"; a name already ending
            // in _half is kept. A missing weapon prefab falls back to the beech one.
            string prefabName = Utils.GetPrefabName(logTarget.gameObject);
            if (!prefabName.EndsWith("_half"))
            {
                prefabName += "_half";
            }
            
            string customPrefabName = "TrolWeapon_" + prefabName;
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(customPrefabName);

            if (prefab == null)
            {
                customPrefabName = "TrolWeapon_beech_log_half";
                prefab = PrefabManager.Cache.GetPrefab<GameObject>(customPrefabName);
            }

            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("TrolWeapon prefab not found: " + customPrefabName);
                return;
            }

            ItemDrop.ItemData rightItem = Traverse.Create(user).Field<ItemDrop.ItemData>("m_rightItem").Value;
            // Any right-hand item whose drop prefab name starts with TrolWeapon_ counts as an
            // already held log.
            if (rightItem != null && rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name.StartsWith("TrolWeapon_"))
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trol_are_already_holding_log"));
                return;
            }

            ZSyncAnimation zanim = Traverse.Create(user).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (zanim != null)
            {
                zanim.SetTrigger("interact");
            }

            // Both hands are emptied before the new log is equipped.
            ItemDrop.ItemData curRight = Traverse.Create(user).Field<ItemDrop.ItemData>("m_rightItem").Value;
            if (curRight != null)
            {
                user.UnequipItem(curRight, true);
            }
            ItemDrop.ItemData curLeft = Traverse.Create(user).Field<ItemDrop.ItemData>("m_leftItem").Value;
            if (curLeft != null)
            {
                user.UnequipItem(curLeft, true);
            }

            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;

            // FindEmptySlot is private and is called through reflection; an x of -1 is treated as
            // no free cell.
            Vector2i emptySlot = Traverse.Create(user.GetInventory()).Method("FindEmptySlot", false).GetValue<Vector2i>();
            if (emptySlot.x == -1)
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trol_no_room_lift"));
                return;
            }
            item.m_gridPos = emptySlot;
            item.m_durability = item.GetMaxDurability();
            
            // The item goes straight into the private inventory list at the found cell, and the
            // private Changed method is then invoked.
            List<ItemDrop.ItemData> inventoryList = Traverse.Create(user.GetInventory()).Field<List<ItemDrop.ItemData>>("m_inventory").Value;
            if (inventoryList != null)
            {
                inventoryList.Add(item);
                Traverse.Create(user.GetInventory()).Method("Changed").GetValue();
            }

            user.EquipItem(item, true);

            // A log with a valid ZNetView is destroyed through the view after claiming ownership;
            // one without is destroyed locally.
            ZNetView netView = logTarget.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                netView.ClaimOwnership();
                netView.Destroy();
            }
            else
            {
                UnityEngine.Object.Destroy(logTarget.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(HoverText), "GetHoverText")]
    public static class Trol_LogHoverText_Patch
    {
        /// <summary>
        /// Appends the grab-log hint with the bound key's name only under the checks GrabLog makes:
        /// Trol, progression state 7 or higher, the true-form effect, a TreeLog on the hovered
        /// object or a parent, and no log already held.
        /// </summary>
        public static void Postfix(HoverText __instance, ref string __result)
        {
            if (Player.m_localPlayer == null || !TrolRace.IsTrol()) return;

            if (BossProgressionManager.GetCurrentProgressionState() < 7) return;

            if (!Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode())) return;

            if (__instance.GetComponentInParent<TreeLog>() == null) return;

            ItemDrop.ItemData rightItem = Traverse.Create(Player.m_localPlayer).Field<ItemDrop.ItemData>("m_rightItem").Value;
            if (rightItem != null && rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name.StartsWith("TrolWeapon_")) return;

            string keyStr = TrolConfig.GrabLogKey.Value.MainKey.ToString();
            __result += ModText.Get("rov_hover_trol_grab_log", keyStr);
        }
    }
}
