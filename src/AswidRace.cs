/*
 * Runs the Aswid race for the local player. At load it registers effects and builds one devour
 * food per listed creature, either cloned from a cooked food or derived from the creature's
 * health, then balances each food by biome tier from stored base values. Every frame, Update
 * drives the day and night messages, the cold-vapour tint, the life-drain aura and key handling;
 * once per second it syncs progression and applies the sunlight and open-sea penalties. Bat and
 * mist forms are coroutines that share IsTransformed, isTransformingSequence and the tracked
 * formRoutine, so only one transition runs at a time and a hard reset can stop it. The aura
 * finishes weak victims and feeds them to the player through a throwaway inventory, while the
 * eclipse coroutine holds the environment clock at dusk.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Attached as a component so that Awake publishes it as Instance; form and timer state is per
    /// instance, but the food tables, devour stamps and several toggles are static and shared by
    /// every copy.
    /// </summary>
    public class AswidRace : MonoBehaviour
    {
        // Display name prefix of the Aswid's devour foods, followed by the creature's name.
        public const string AswidFoodNamePrefix = "$rov_item_aswid_food_name";

        /// <summary>
        /// Set in Awake, so it holds the most recently awakened component and stays null until one
        /// exists.
        /// </summary>
        public static AswidRace Instance { get; private set; }

        /// <summary>
        /// True for the whole eclipse coroutine, cast time included; InSunlight treats the player
        /// as shaded and TryCastEclipse refuses a second cast while it holds.
        /// </summary>
        public bool IsEclipseActive { get; private set; }
        /// <summary>
        /// True only from the end of the bat shrink until the revert or hard reset completes; mist
        /// form never sets it.
        /// </summary>
        public bool IsTransformed { get; private set; }

        /// <summary>
        /// Accumulates frame time; Update runs the once-a-second checks when it reaches
        /// UpdateInterval and then sets it back to zero.
        /// </summary>
        private float updateTimer = 0f;
        /// <summary>
        /// Also passed as the elapsed time to the sunlight and sea drains, so their per-second
        /// rates are applied once per tick.
        /// </summary>
        private const float UpdateInterval = 1f;
        /// <summary>
        /// True while any form coroutine is mid-transition; Update skips form input and automatic
        /// reverts while it holds, and every form routine sets it as its first statement.
        /// </summary>
        private bool isTransformingSequence = false;
        public bool IsTransforming => isTransformingSequence;
        /// <summary>
        /// Bat model parented under the player while in bat form; destroyed on revert or hard
        /// reset.
        /// </summary>
        private GameObject currentTransformation;
        /// <summary>
        /// Wraith visual parented under the player during mist form; it shrinks away and is
        /// destroyed on revert.
        /// </summary>
        private GameObject mistTransformation;
        /// <summary>
        /// Rules the current bat form was entered with; the daytime check in Update reads
        /// NeedsNight from it, and it returns to null when the form ends.
        /// </summary>
        private AswidProgression.FormRules activeRules;
        /// <summary>
        /// Starts far enough in the past that the first eclipse is ready as long as the configured
        /// cooldown is at most 900 s plus the time since load.
        /// </summary>
        private float lastEclipseTime = -900f;
        /// <summary>
        /// Stamped whenever bat form ends; the very low start leaves the first transform free of
        /// the bat cooldown.
        /// </summary>
        private float lastBatEndTime = -100000f;
        // Biome tiers up to this one use the early stamina share.
        public const int EarlyBiomeTier = 2;

        // static dictionary for mob to trophy mapping
        static Dictionary<string, string> mobToTrophyMap = new Dictionary<string, string>
        {
            { "Boar", "TrophyBoar" },
            { "Greyling", "TrophyGreyling" },
            { "Neck", "TrophyNeck" },
            { "Greydwarf", "TrophyGreydwarf" },
            { "Greydwarf_Elite", "TrophyGreydwarfBrute" },
            { "Greydwarf_Shaman", "TrophyGreydwarfShaman" },
            { "Troll", "TrophyFrostTroll" },
            { "Deer", "TrophyDeer" },
            { "Wolf", "TrophyWolf" },
            { "Fenring", "TrophyFenring" },
            { "Leech", "TrophyLeech" },
            { "Hatchling", "TrophyHatchling" },
            { "Lox", "TrophyLox" },
            { "Goblin", "TrophyGoblin" },
            { "GoblinArcher", "TrophyGoblin" },
            { "GoblinShaman", "TrophyGoblinShaman" },
            { "GoblinBrute", "TrophyGoblinBrute" },
            { "Deathsquito", "TrophyDeathsquito" },
            { "Hare", "TrophyHare" },
            { "Seeker", "TrophySeeker" },
            { "SeekerBrood", "TrophySeekerBrood" },
            { "SeekerBrute", "TrophySeekerBrute" },
            { "Gjall", "TrophyGjall" },
            { "Tick", "TrophyTick" },
            { "Ulv", "TrophyUlv" },
            { "Fenring_Cultist", "TrophyCultist" },
            { "Asksvin", "TrophyAsksvin" },
            { "Volture", "TrophyVolture" },
            { "Greydwarf_Frozen", "TrophyGreydwarf" },
            { "Greydwarf_Shaman_Frozen", "TrophyGreydwarfShaman" },
            { "Elaking", "TrophyElaking" },
            { "ElakingLantern", "TrophyElaking" },
            // Deep North
            { "Moose", "TrophyMoose" },
            { "Moose_calf", "TrophyMoose" },
            { "Barka", "TrophyBarka" },
            { "JotunWarrior", "TrophyJotunWarrior" },
            { "JotunWarriorDualWield", "TrophyJotunWarrior" },
            { "JotunWitch", "TrophyJotunWitch" },
            { "ElakingMole", "TrophyMole" },
            { "GoblinDeepNorth", "TrophyGoblin" },
            { "DvergerDeepNorth", "TrophyDvergr" },
            // Dverger
            { "Dverger", "TrophyDvergr" },
            { "DvergerMage", "TrophyDvergr" },
            { "DvergerMageFire", "TrophyDvergr" },
            { "DvergerMageIce", "TrophyDvergr" },
            { "DvergerMageSupport", "TrophyDvergr" },
            { "DvergerAshlands", "TrophyDvergr" },

            // Ocean
            { "Seal", "TrophySeal" },
            { "Seal_Pup", "TrophySeal" }
        };

        // Base food each mob's devour food is cloned from.
        static Dictionary<string, string> mobToFoodMap = new Dictionary<string, string>
        {
            { "Boar", "CookedMeat" },
            { "Neck", "NeckTailGrilled" },
            { "Deer", "CookedDeerMeat" },
            { "Wolf", "CookedWolfMeat" },
            { "Lox", "CookedLoxMeat" },
            { "Hare", "CookedHareMeat" },
            { "Asksvin", "CookedAsksvinMeat" },
            { "Volture", "CookedVoltureMeat" },
            { "Tick", "BloodPudding" },
            { "Deathsquito", "BloodPudding" },
            { "Leech", "BloodPudding" },
            { "Ulv", "BloodPudding" },
            { "Seeker", "CookedBugMeat" },
            { "SeekerBrute", "CookedBugMeat" },
            { "SeekerBrood", "CookedBugMeat" },
            { "Surtling", "BloodPudding" },
            { "Bear", "CookedBearMeat" },
            { "Greydwarf_Frozen", "SealSoup" },
            { "Greydwarf_Shaman_Frozen", "SealSoup" },
            { "Elaking", "CookedAsksvinMeat" },
            { "ElakingLantern", "CookedAsksvinMeat" },
            { "Moose", "CookedMooseMeat" },
            { "Moose_calf", "CookedMooseMeat" },
            { "Seal", "SealSoup" },
            { "Seal_Pup", "SealSoup" }
        };

        // Bypass identity check for cross-race consumption
        public static bool BypassAswidFoodCheck = false;

        // Base food scaling
        class BaseFood { public string Mob; public float Health, Stamina, Regen; public ItemDrop.ItemData.SharedData Shared; }
        /// <summary>
        /// Keyed by devour food name; holds each food's values from before balancing together with
        /// its live shared data, so ApplyFoodBalance always recomputes from the same start and
        /// writes straight into that shared data object.
        /// </summary>
        private static readonly Dictionary<string, BaseFood> baseFoods = new Dictionary<string, BaseFood>();
        // Foods whose values come from the mob's health formula; only these are capped by tier.
        private static readonly HashSet<string> formulaFoods = new HashSet<string>();
        // Biome tier per mob. Mobs absent here count as tier 8.
        private static readonly Dictionary<string, int> mobBiomeTier = new Dictionary<string, int>
        {
            { "Boar", 1 }, { "Neck", 1 }, { "Deer", 1 }, { "Greyling", 1 },
            { "Greydwarf", 2 }, { "Greydwarf_Elite", 2 }, { "Greydwarf_Shaman", 2 }, { "Troll", 2 },
            { "Leech", 3 },
            { "Wolf", 4 }, { "Fenring", 4 }, { "Fenring_Cultist", 4 }, { "Ulv", 4 }, { "Hatchling", 4 },
            { "Lox", 5 },
            { "Goblin", 5 }, { "GoblinArcher", 5 }, { "GoblinShaman", 5 }, { "GoblinBrute", 5 }, { "Deathsquito", 5 },
            { "Hare", 6 },
            { "Seeker", 6 }, { "SeekerBrood", 6 }, { "SeekerBrute", 6 }, { "Gjall", 6 }, { "Tick", 6 },
            { "Dverger", 6 }, { "DvergerMage", 6 }, { "DvergerMageFire", 6 }, { "DvergerMageIce", 6 }, { "DvergerMageSupport", 6 },
            { "Asksvin", 7 }, { "Volture", 7 }, { "DvergerAshlands", 7 }
        };

        private static int GetBiomeTier(string mob)
        {
            // Seal, Moose and the Deep North creatures have no entry, so they take tier 8: the
            // later stamina share and the largest cap.
            return mobBiomeTier.TryGetValue(mob, out int tier) ? tier : 8;
        }

        // Applies the balance to one devour food from its stored base values (no compounding across runs).
        private static void ApplyFoodBalance(string foodName)
        {
            // Names that were never stored are skipped silently, so ApplyAllFoodBalance is
            // harmless before any food exists.
            if (!baseFoods.TryGetValue(foodName, out BaseFood b) || b.Shared == null) return;
            int tier = GetBiomeTier(b.Mob);
            float food = b.Health;
            // Only formula foods are capped. Example: with a base health of 150 and a cap of 60
            // plus 10 per tier, a tier 2 mob's food drops to 80; fixed-value and cloned foods keep
            // their stored health.
            if (formulaFoods.Contains(foodName))
                food = Mathf.Min(food, AswidConfig.FoodCapBase.Value + AswidConfig.FoodCapPerBiome.Value * tier);
            float mult = AswidConfig.DevourHealthMultiplier.Value;
            // The multiplier is applied after the cap, so a capped 80 with a multiplier of 1.5
            // becomes 120, not the cap times anything.
            food *= mult;
            // Part of the health moves to stamina; early tiers use their own share.
            float staminaShare = tier <= EarlyBiomeTier ? AswidConfig.EarlyStaminaShare.Value : AswidConfig.DevourStaminaShare.Value;
            // Example with multiplier 1 and a share of 0.25: 80 health splits into 20 stamina and
            // 60 health.
            float staminaTotal = food * staminaShare;
            b.Shared.m_food = food - staminaTotal;
            // Stamina is the stored base stamina plus the moved share; formula foods start from 0,
            // so theirs is just the share.
            b.Shared.m_foodStamina = b.Stamina + staminaTotal;
            // Regen scales with the health left against the base health, never below 1.
            float healthRatio = b.Health > 0f ? b.Shared.m_food / b.Health : 0f;
            b.Shared.m_foodRegen = Mathf.Max(1f, b.Regen * healthRatio);
        }

        public static void ApplyAllFoodBalance()
        {
            // Reapplies the current config to every stored food; since each pass starts from the
            // stored base, calling it repeatedly gives the same result.
            foreach (string foodName in baseFoods.Keys) ApplyFoodBalance(foodName);
        }

        // Enslave Cooldown Getter
        public static float GetEnslaveCooldown()
        {
            // Without a local player there is no stored start, so the cooldown reads as ready.
            if (Player.m_localPlayer == null) return 0f;

            // The start is kept as UTC DateTime ticks in the player's custom data; a missing or
            // unparseable value also reads as ready.
            if (Player.m_localPlayer.m_customData.TryGetValue("AswidEnslaveTime", out string timeStr) &&
                long.TryParse(timeStr, out long ticks))
            {
                DateTime lastStart = new DateTime(ticks);
                // Elapsed time comes from the system clock, not game time. With a 300 s cooldown
                // started 120 s ago this returns 180; once past the cooldown it stays at 0.
                float elapsed = (float)(DateTime.UtcNow - lastStart).TotalSeconds;
                float remaining = AswidConfig.EnslaveCooldown.Value - elapsed;
                return Mathf.Max(0f, remaining);
            }
            
            return 0f;
        }

        public static void StartEnslaveCooldown()
        {
            if (Player.m_localPlayer != null)
            {
                // Overwrites any earlier start, so calling it again restarts the full cooldown;
                // without a local player nothing is stored.
                Player.m_localPlayer.m_customData["AswidEnslaveTime"] = DateTime.UtcNow.Ticks.ToString();
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        public void CreateModAssets()
        {
            AswidStatusEffects.RegisterStatusEffects();
            // Builds the devour foods and stores their base values; ApplyAllFoodBalance only has
            // something to work on after this has run.
            CreateFoodItems();
            AswidBloodRefinery.Register();

            AswidClaws.Instance.EnsureRegistered();


            // Dump Hildir Geirrhafa visual components and bones for reconstruction
            GameObject hildirPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Fenring_Cultist_Hildir");
            if (hildirPrefab != null)
            {
                Jotunn.Logger.LogInfo("[Aswid] GEIRRHAFA DUMP:");
                var smrs = hildirPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (var smr in smrs)
                {
                    Jotunn.Logger.LogInfo($"[Aswid] SMR: {smr.name}, RootBone: {(smr.rootBone ? smr.rootBone.name : "none")}, Bones: {smr.bones.Length}");
                }
            }
        }

        void CreateFoodItems()
        {
            // Only creatures listed in the trophy map get a devour food. Entries found only in the
            // base food map, such as Surtling and Bear, get none, so TryConsumeMob finds no item
            // for them.
            foreach (var entry in mobToTrophyMap)
            {
                string creatureName = entry.Key;
                string trophyName = entry.Value;

                // TryConsumeMob rebuilds this same name from the slain creature's prefab name, so
                // each key must match the spawned prefab name exactly.
                string foodItemName = "AswidFood_" + creatureName;

                // Create item config
                ItemConfig itemConfig = new ItemConfig();
                var prefab = PrefabManager.Cache.GetPrefab<Character>(creatureName);
                string nameToken = prefab?.m_name;

                // The display name is the prefix followed by the creature's m_name token when its
                // prefab is cached, or else by the raw key.
                itemConfig.Name = $"{AswidFoodNamePrefix} {(string.IsNullOrEmpty(nameToken) ? creatureName : nameToken)}";
                itemConfig.Description = "$rov_item_aswid_food_desc";

                CustomItem customItem = null;
                // Mobs with a mapped cooked food keep that food's stock values; only the rest are
                // rebuilt from their health below.
                if (mobToFoodMap.TryGetValue(creatureName, out string foodName))
                {
                    // Clone from existing base food
                    customItem = new CustomItem(foodItemName, foodName, itemConfig);
                    if (customItem == null || customItem.ItemDrop == null)
                    {
                        Jotunn.Logger.LogWarning($"[Aswid] Failed to clone base prefab '{foodName}' for {foodItemName}. Falling back to 'CookedMeat'.");
                        // The fallback keeps the same item name but starts from CookedMeat's
                        // values.
                        customItem = new CustomItem(foodItemName, "CookedMeat", itemConfig);
                    }
                }
                else
                {
                    // Default to CookedMeat
                    customItem = new CustomItem(foodItemName, "CookedMeat", itemConfig);
                }

                // A clone without an ItemDrop skips that creature entirely: no base values, no
                // balance and no item.
                if (customItem != null && customItem.ItemDrop != null)
                {
                    // Mobs without a mapped base food get their values from their health.
                    if (!mobToFoodMap.ContainsKey(creatureName))
                    {
                        // The prefab is looked up again as a GameObject to read its Character
                        // health. If it is missing, the cloned CookedMeat values stay and the food
                        // is not marked as a formula food.
                        var mobPrefab = PrefabManager.Cache.GetPrefab<GameObject>(creatureName);
                        if (mobPrefab != null)
                        {
                            var character = mobPrefab.GetComponent<Character>();
                            if (character != null)
                            {
                                // Health is half the mob's health, capped at 150.
                                float food = Mathf.Min(character.m_health / 2f, 150f);
                                // Mobs with fixed values below are not capped by the formula.
                                bool underFormula = true;
                                // Burn time is twice the mob's health, capped at 3000 s, with fixed values for some mobs.
                                float foodBurnTime = Mathf.Min(character.m_health * 2f, 3000f);
                                // Branches are tested in order and the first match wins. Fenring
                                // and Goblin names, including Fenring_Cultist and GoblinDeepNorth,
                                // only get a fixed 1200 s burn and stay under the formula; the
                                // later names replace both values and leave it.
                                if (creatureName == "Cultist" || creatureName.StartsWith("Fenring") || creatureName.StartsWith("Goblin"))
                                    foodBurnTime = 1200f;
                                else if (creatureName == "JotunWitch")
                                { food = 120f; foodBurnTime = 3600f; underFormula = false; }
                                else if (creatureName == "ElakingMole")
                                { food = 100f; foodBurnTime = 1800f; underFormula = false; }
                                else if (creatureName.StartsWith("Dverger") && creatureName != "DvergerDeepNorth")
                                { food = 90f; foodBurnTime = 1500f; underFormula = false; }
                                else if (creatureName == "DvergerDeepNorth")
                                { food = 100f; foodBurnTime = 1800f; underFormula = false; }
                                else if (creatureName == "Greyling")
                                { food = 20f; foodBurnTime = 1200f; underFormula = false; }
                                else if (creatureName == "Greydwarf")
                                { food = 25f; foodBurnTime = 1200f; underFormula = false; }
                                else if (creatureName == "Greydwarf_Shaman")
                                { food = 30f; foodBurnTime = 1200f; underFormula = false; }
                                else if (creatureName == "Greydwarf_Elite")
                                { food = 60f; foodBurnTime = 1800f; underFormula = false; }

                                // Override the cloned food's values
                                customItem.ItemDrop.m_itemData.m_shared.m_food = food;
                                // Stamina and eitr inherited from CookedMeat are zeroed, so the
                                // food is pure health before ApplyFoodBalance moves part of it to
                                // stamina.
                                customItem.ItemDrop.m_itemData.m_shared.m_foodStamina = 0f;
                                customItem.ItemDrop.m_itemData.m_shared.m_foodEitr = 0f;
                                customItem.ItemDrop.m_itemData.m_shared.m_foodBurnTime = foodBurnTime;
                                // Regen is a fifteenth of the health, at least 1: 150 gives 10, 20
                                // gives about 1.33, and 12 gives 1.
                                customItem.ItemDrop.m_itemData.m_shared.m_foodRegen = Mathf.Max(1f, food / 15f);
                                // Only foods added here are capped later by ApplyFoodBalance.
                                if (underFormula)
                                    formulaFoods.Add(foodItemName);
                            }
                        }
                    }

                    // Store this food's base stock values and apply the affordability balance (from base, so repeated applications don't compound).
                    var shared = customItem.ItemDrop.m_itemData.m_shared;
                    // Read after the overrides above, so a formula food's base is its
                    // health-derived value and a cloned food's base is its stock value.
                    baseFoods[foodItemName] = new BaseFood
                    {
                        Mob = creatureName, Health = shared.m_food, Stamina = shared.m_foodStamina,
                        Regen = shared.m_foodRegen, Shared = shared
                    };
                    ApplyFoodBalance(foodItemName);

                    // Copy food icon from the creature trophy prefab
                    GameObject trophyPrefab = PrefabManager.Cache.GetPrefab<GameObject>(trophyName);
                    if (trophyPrefab != null)
                    {
                        ItemDrop trophyDrop = trophyPrefab.GetComponent<ItemDrop>();
                        if (trophyDrop != null)
                        {
                            // The trophy's icon array is assigned by reference, so the food shows
                            // the creature's trophy; a missing trophy prefab leaves the base
                            // food's icon.
                            customItem.ItemDrop.m_itemData.m_shared.m_icons = trophyDrop.m_itemData.m_shared.m_icons;
                        }
                    }

                    // Registered only after the values and icon are set.
                    ItemManager.Instance.AddItem(customItem);
                }
            }
        }

        // Form coroutines are tracked so the reset can stop the one in flight.
        private Coroutine formRoutine;
        /// <summary>
        /// Keeps only the most recent handle, which is the one HardResetForReset stops.
        /// </summary>
        private void RunFormRoutine(IEnumerator routine) => formRoutine = StartCoroutine(routine);

        // Reset: stops the running form coroutine and tears down bat and mist forms.
        // Returns whether any form was active.
        public bool HardResetForReset()
        {
            var player = Player.m_localPlayer;
            // No local player means nothing to tear down, and the method reports false.
            if (player == null) return false;
            // Stopping the routine first keeps a half-run transition from changing scale, effects
            // or flags after the teardown below.
            if (formRoutine != null)
            {
                StopCoroutine(formRoutine);
                formRoutine = null;
            }
            // Both flags are read before HardResetBatForm clears state, so the return value
            // reflects the state at entry. Mist counts if either the wraith visual or the status
            // effect remains.
            bool mist = mistTransformation != null || player.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode());
            bool posed = IsTransformed || isTransformingSequence;
            // Clears bat form only if it was on or mid-transition; otherwise it returns at once.
            HardResetBatForm();
            if (mist)
            {
                if (mistTransformation != null)
                {
                    UnityEngine.Object.Destroy(mistTransformation);
                    mistTransformation = null;
                }
                var playerVisual = player.transform.Find("Visual");
                PlayerVisualHider.Show(playerVisual, "aswid-reset-mist");
                // The Visual may be partly shrunk from an interrupted crossfade, so its scale is
                // set back to one.
                if (playerVisual != null) playerVisual.localScale = Vector3.one;
                player.GetSEMan().RemoveStatusEffect("SE_MistForm".GetStableHashCode(), true);
                var mistZnv = player.GetComponent<ZNetView>();
                // The ZDO flag is cleared so remote clients reading Aswid_IsMistForm stop showing
                // the mist form.
                if (mistZnv != null && mistZnv.IsValid())
                    mistZnv.GetZDO().Set("Aswid_IsMistForm", false);
            }
            // Cleared again for the mist-only case, where HardResetBatForm returned before
            // touching it.
            isTransformingSequence = false;
            // True when bat form, a transition or mist form was active at entry.
            return posed || mist;
        }

        // Starts the revert of an active bat or mist form unless a transition is already running.
        public void ForceRevert()
        {
            // Only one revert starts per call. StartCoroutine runs RevertToHumanRoutine up to its
            // first yield at once, which already sets isTransformingSequence, so the mist check
            // below then fails.
            if (IsTransformed && !isTransformingSequence)
                RunFormRoutine(RevertToHumanRoutine());
            if (Player.m_localPlayer != null
                && Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode())
                && !isTransformingSequence)
                RunFormRoutine(RevertMistFormRoutine());
        }

        // Immediately tears down the bat form without the revert animation.
        public void HardResetBatForm()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Returns at once unless bat form is on or a transition is running.
            if (!IsTransformed && !isTransformingSequence) return;
            if (currentTransformation != null)
            {
                Destroy(currentTransformation);
                currentTransformation = null;
            }
            var playerVisual = player.transform.Find("Visual");
            PlayerVisualHider.Show(playerVisual, "aswid-bat-death-reset");
            if (player.GetSEMan() != null)
                player.GetSEMan().RemoveStatusEffect("SE_BatForm".GetStableHashCode(), true);
            var znv = player.GetComponent<ZNetView>();
            if (znv != null && znv.IsValid())
                znv.GetZDO().Set("Aswid_IsBatForm", false);
            BatFormBehavior.SetFlying(false);
            // The transform shrank the whole player to 0.05, so scale goes straight back to one
            // here without the grow animation.
            player.transform.localScale = Vector3.one;
            // A hard reset still starts the bat cooldown, the same as a normal revert.
            lastBatEndTime = Time.time;
            IsTransformed = false;
            activeRules = null;
            isTransformingSequence = false;
        }

        // Aswid Vampiric Aura Abilities
        private float damageTickTimer = 0f;

        // Grants Superhuman Senses from progression state 5 and marks nearby creatures
        private void UpdateSuperhumanSenses()
        {
            try
            {
                // Read every frame; below state 5 the effect is removed and HunterSenses.Clear is
                // called.
                int state = BossProgressionManager.GetCurrentProgressionState();
                var seMan = Player.m_localPlayer.GetSEMan();

                int senseHash = "SE_SuperhumanSenses".GetStableHashCode();
                bool hasSense = seMan.HaveStatusEffect(senseHash);

                if (state < 5)
                {
                    if (hasSense) seMan.RemoveStatusEffect(senseHash, false);
                    HunterSenses.Clear();
                    return;
                }

                // Added only when missing, so the effect is not restarted every frame.
                if (!hasSense) seMan.AddStatusEffect(senseHash, true);

                // Superhuman Senses
                int markHash = "SE_AswidSensesMark".GetStableHashCode();
                // The callback adds the mark effect to each creature HunterSenses hands it within
                // the configured radius.
                HunterSenses.Tick(AswidConfig.SensesRadius.Value,
                    c => c.GetSEMan().AddStatusEffect(markHash, true));
            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown, so a failure here does not stop the rest
                // of Update.
                Jotunn.Logger.LogError($"[Aswid] Error in SuperhumanSenses: {ex}");
            }
        }

        private void Update()
        {
            // Any frame without a living Aswid player resets the aura timer and the night memory
            // and removes spectral claws. With wasNight back at null, the first active frame
            // records the time of day without a message.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || !IsAswid())
            {
                damageTickTimer = 0f;
                wasNight = null;
                HunterSenses.Clear();
                if (Player.m_localPlayer != null)
                {
                    AswidSpectralClaw.PurgeAll(Player.m_localPlayer);
                }
                return;
            }

            if (EnvMan.instance != null)
            {
                bool currentIsNight = EnvMan.IsNight();
                // A message appears only on a change between two active frames, for example when
                // night begins during play.
                if (wasNight.HasValue && wasNight.Value != currentIsNight)
                {
                    if (currentIsNight)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_what_horrible_night_have_curse"));
                    }
                    else
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_morning_sun_has_vanquished_horrible"));
                    }
                }
                wasNight = currentIsNight;
            }

            // Handle Superhuman Senses (Progression Level 5)
            UpdateSuperhumanSenses();

            try
            {
                // The tint runs only while the Cold effect is on, at most every 0.1 s; each pass
                // touches only vfx that are not yet flagged.
                if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("Cold".GetStableHashCode()))
                {
                    m_tintCheckTimer += Time.deltaTime;
                    if (m_tintCheckTimer > 0.1f)
                    {
                        m_tintCheckTimer = 0f;
                        ApplyNightAuraTint();
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"[Aswid] Error in Cold status check: {ex}");
            }

            updateTimer += Time.deltaTime;
            // One pass of the slow checks runs per second of accumulated frame time; the surplus
            // beyond one second is discarded when the timer is zeroed.
            if (updateTimer >= UpdateInterval)
            {
                updateTimer = 0f;
                UpdateAswidState();
                // Both drains receive the full interval, so their configured per-second rates take
                // effect once per second.
                UpdateSunlight(UpdateInterval);
                UpdateOpenSea(UpdateInterval);
            }

            // Process Vampiric Aura lifesteal
            try
            {
                // The aura runs every frame, including during a transition; only its own timer
                // limits how often it hits.
                HandleVampiricAura();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"[Aswid] Error in HandleVampiricAura: {ex}");
            }

            // While a form is animating, the external-removal check, key input and daytime reverts
            // all wait until it ends.
            if (isTransformingSequence)
            {
                return;
            }

            // The bat status was removed from outside: revert the form.
            if (IsTransformed && !Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_BatForm".GetStableHashCode()))
            {
                ForceRevert();
                return;
            }

            // A single state read serves all four abilities this frame.
            int state = BossProgressionManager.GetCurrentProgressionState();
            // Only one ability key is handled per frame, and handling it returns from Update, so
            // the automatic reverts below wait for the next frame.
            if (RaceInput.Allowed)
            {
                // Handle Bat Form Toggle
                if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.BatFormKey.Value))
                {
                    // TryTransformWithRules ignores rules that are null or whose form is None.
                    TryTransformWithRules(AswidProgression.GetGKeyRules(state));
                    return;
                }
                // Handle Mist Form Toggle
                else if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.MistFormKey.Value))
                {
                    TryToggleMistForm();
                    return;
                }
                // Handle Eclipse ability
                else if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.EclipseKey.Value))
                {
                    TryCastEclipse(state);
                    return;
                }
                // Handle Tame Hover ability
                else if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.TameKey.Value))
                {
                    TryTameHoverObject(state);
                    return;
                }
            }

            // Morning auto-reversion of mist form
            if (EnvMan.instance != null && EnvMan.IsDay() && !isTransformingSequence && Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode()))
            {
                // The revert routine sets isTransformingSequence at once, so this morning check
                // starts only one revert.
                RunFormRoutine(RevertMistFormRoutine());
            }

            // Auto-revert Bat Form if daytime arrives
            if (IsTransformed && !isTransformingSequence && activeRules != null && activeRules.NeedsNight)
            {
                if (EnvMan.instance != null && EnvMan.IsDay())
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_morning_sun_drives_bat_back"));
                    RunFormRoutine(RevertToHumanRoutine());
                }
            }
        }

        private string DumpGameObject(GameObject go, string indent)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(indent + "- " + go.name + " (Layer: " + LayerMask.LayerToName(go.layer) + ")");

            foreach (var light in go.GetComponents<Light>())
            {
                sb.AppendLine(indent + "  [Light] " + light.type + ", Color: " + light.color + ", Range: " + light.range);
            }
            foreach (var ps in go.GetComponents<ParticleSystem>())
            {
                sb.AppendLine(indent + "  [ParticleSystem]");
            }

            foreach (Transform child in go.transform)
            {
                sb.Append(DumpGameObject(child.gameObject, indent + "  "));
            }
            return sb.ToString();
        }

        // Timer-gated night tint check
        private float m_tintCheckTimer = 0f;
        private bool? wasNight = null;

        private void ApplyNightAuraTint()
        {
            try
            {
                // Scans every transform under the player on each pass; the name test accepts both
                // capitalisations of the cold vfx.
                foreach (Transform t in Player.m_localPlayer.GetComponentsInChildren<Transform>())
                {
                    if (t.name.StartsWith("vfx_Cold") || t.name.StartsWith("vfx_cold"))
                    {
                        // The flag component marks a vfx as done, so the darkening and multipliers
                        // below are applied once per vfx rather than again every 0.1 s.
                        if (t.GetComponent<NightAuraTintFlag>() == null)
                        {
                            t.gameObject.AddComponent<NightAuraTintFlag>();

                            // Darken colors in Renderer materials so billboard particles don't stay brightly lit
                            foreach (var rend in t.GetComponentsInChildren<ParticleSystemRenderer>(true))
                            {
                                // Reading material gives the renderer its own material instance,
                                // so other users of the same shared material are not darkened.
                                if (rend.material != null)
                                {
                                    if (rend.material.HasProperty("_Color")) rend.material.SetColor("_Color", Color.black);
                                    if (rend.material.HasProperty("_TintColor")) rend.material.SetColor("_TintColor", Color.black);
                                    if (rend.material.HasProperty("_EmissionColor")) rend.material.SetColor("_EmissionColor", Color.black);
                                }
                            }

                            foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(true))
                            {
                                var main = ps.main;
                                // Force black start color
                                main.startColor = Color.black;

                                // Scale up component by factor
                                bool inMistForm = Player.m_localPlayer != null && Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode());
                                // The form at the moment a vfx is first flagged decides its
                                // density: 100 max particles become 1000 in mist form or 200
                                // otherwise, and later form changes do not rescale it.
                                float mult = inMistForm ? 10.0f : 2.0f;
                                main.maxParticles = (int)(main.maxParticles * mult);
                                var emission = ps.emission;
                                // Example: a constant rate of 10 per second becomes 100 in mist
                                // form or 20 otherwise.
                                emission.rateOverTime = new ParticleSystem.MinMaxCurve(emission.rateOverTime.constant * mult);

                                if (inMistForm)
                                {
                                    main.startSpeedMultiplier *= 3.0f;
                                    main.startSizeMultiplier *= 1.2f;
                                }

                                var colOverLt = ps.colorOverLifetime;
                                // Where colour over lifetime is enabled, it is replaced by black
                                // that fades from full alpha at birth to clear at death.
                                if (colOverLt.enabled)
                                {
                                    Gradient blackGrad = new Gradient();
                                    blackGrad.SetKeys(
                                        new GradientColorKey[] { new GradientColorKey(Color.black, 0.0f), new GradientColorKey(Color.black, 1.0f) },
                                        new GradientAlphaKey[] { new GradientAlphaKey(1.0f, 0.0f), new GradientAlphaKey(0.0f, 1.0f) }
                                    );
                                    colOverLt.color = new ParticleSystem.MinMaxGradient(blackGrad);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"[Aswid] Error in ApplyNightAuraTint: {ex}");
            }
        }

        /// <summary>
        /// Compared against Time.time for the bat combat lock; it starts far in the past so the
        /// lock is open after load.
        /// </summary>
        public static float LastHurtTime = -100000f;

        private void TryTransformWithRules(AswidProgression.FormRules rules)
        {
            if (rules == null || rules.Form == AswidProgression.FormType.None)
                return;

            // Bat and mist forms exclude each other; mist is checked first, so the bat key does
            // nothing in mist form.
            if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode()))
            {
                return;
            }

            // A second press while already a bat reverts at once, without the night, weight,
            // combat or cooldown checks.
            if (IsTransformed)
            {
                RunFormRoutine(RevertToHumanRoutine());
            }
            else
            {
                if (rules.NeedsNight)
                {
                    // A missing environment counts as not night, so night-only forms are refused.
                    if (EnvMan.instance == null || !EnvMan.IsNight())
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_sun_burns_can_only_take"));
                        return;
                    }
                }

                // Encumbrance blocks the transform only in the Blocked mode; other modes let it
                // start.
                if (AswidConfig.BatEncumbered.Value == AswidConfig.EncumberedMode.Blocked && Player.m_localPlayer.IsEncumbered())
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_too_heavy_for_bat"));
                    return;
                }

                // Combat lock after being hurt
                float lockRemaining = AswidConfig.BatCombatLock.Value - (Time.time - LastHurtTime);
                // Example: with a 10 s lock and a hit 3.4 s ago the remainder is 6.6 and the
                // message shows 7; once the hit is older than the lock the value is negative and
                // the check passes.
                if (lockRemaining > 0f)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_bat_combat_lock", Mathf.CeilToInt(lockRemaining)));
                    return;
                }

                // Bat cooldown
                float cooldownRemaining = AswidConfig.BatCooldown.Value - (Time.time - lastBatEndTime);
                // Rounded the same way and measured from the end of the previous bat form, whether
                // it ended by revert or by hard reset.
                if (cooldownRemaining > 0f)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_bat_cooldown", Mathf.CeilToInt(cooldownRemaining)));
                    return;
                }

                RunFormRoutine(TransformIntoBatRoutine(rules));
            }
        }

        private IEnumerator TransformIntoBatRoutine(AswidProgression.FormRules rules)
        {
            // Both are set before the first yield, so Update stops taking form input while the
            // pose plays.
            isTransformingSequence = true;
            activeRules = rules;

            var zanim = Player.m_localPlayer.GetComponent<ZSyncAnimation>();
            if (zanim != null)
            {
                // The 2 s window from SuppressGuardianPowerBriefly outlasts the 1.1 s pose wait
                // below.
                RaceInput.SuppressGuardianPowerBriefly(2f);
                zanim.SetTrigger("gpower"); // guardian power pose
            }

            yield return new WaitForSeconds(1.1f); // let the pose play

            GameObject deathPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_boar_death");
            if (deathPrefab != null)
                Instantiate(deathPrefab, Player.m_localPlayer.transform.position, Quaternion.identity);

            float elapsed = 0f;
            float duration = 0.5f;
            Vector3 startScale = Vector3.one;
            Vector3 endScale = Vector3.one * 0.05f;
            // The frame-driven shrink can stop short of 0.05 on its last frame, so the scale is
            // set exactly after the loop.
            while (elapsed < duration)
            {
                Player.m_localPlayer.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Player.m_localPlayer.transform.localScale = endScale;
            yield return new WaitForSeconds(0.1f);

            // The status effect goes on only after the shrink; until then Update does not see bat
            // form, but the transition flag keeps its checks paused.
            Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_BatForm".GetStableHashCode(), true);
            if (Player.m_localPlayer.GetComponent<ZNetView>() != null)
            {
                // The ZDO flag lets other clients show this player as a bat.
                Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().Set("Aswid_IsBatForm", true);
            }

            // Hide the local player mesh while in bat form
            PlayerVisualHider.Hide(Player.m_localPlayer.transform.Find("Visual"), "aswid-local-bat");

            GameObject batPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Bat");
            if (batPrefab != null)
            {
                // The GameObject holding the bat prefab's Animator is what gets copied as the
                // model.
                var visualChild = batPrefab.GetComponentInChildren<Animator>()?.gameObject;
                if (visualChild != null)
                {
                    // Parented to the shrunken player, so the model inherits its 0.05 scale and
                    // follows its movement.
                    currentTransformation = Instantiate(visualChild, Player.m_localPlayer.transform.position, Player.m_localPlayer.transform.rotation, Player.m_localPlayer.transform);
                    currentTransformation.transform.localPosition = Vector3.zero;
                    currentTransformation.transform.localScale = Vector3.one;
                    // BatFormBehavior receives the same rules that activeRules now holds.
                    currentTransformation.AddComponent<BatFormBehavior>().Initialize(rules);
                }
            }

            // Set last, so if the bat prefab or its Animator is missing the player still ends in
            // bat form, with the status effect but no model.
            IsTransformed = true;
            isTransformingSequence = false;
        }

        private IEnumerator RevertToHumanRoutine()
        {
            isTransformingSequence = true;

            GameObject deathPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_boar_death");
            if (deathPrefab != null)
                Instantiate(deathPrefab, Player.m_localPlayer.transform.position, Quaternion.identity);

            // The model and status are removed before the grow, so the player is already out of
            // bat form while scaling back up.
            if (currentTransformation != null)
            {
                Destroy(currentTransformation);
                currentTransformation = null;
            }

            PlayerVisualHider.Show(Player.m_localPlayer.transform.Find("Visual"), "aswid-local-bat-revert");

            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_BatForm".GetStableHashCode(), true);
            if (Player.m_localPlayer.GetComponent<ZNetView>() != null)
            {
                Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().Set("Aswid_IsBatForm", false);
            }

            float elapsed = 0f;
            float duration = 0.5f;
            Vector3 startScale = Vector3.one * 0.05f;
            Vector3 endScale = Vector3.one;
            while (elapsed < duration)
            {
                Player.m_localPlayer.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Player.m_localPlayer.transform.localScale = endScale;

            // The cooldown counts from the end of the grow, about 0.5 s after the revert began.
            lastBatEndTime = Time.time;
            IsTransformed = false;
            activeRules = null;
            isTransformingSequence = false;
        }

        private void TryToggleMistForm()
        {
            var state = BossProgressionManager.GetCurrentProgressionState();
            // Mist form unlocks at state 7; below that the key does nothing and shows no message.
            if (state < 7)
            {
                return;
            }

            if (isTransformingSequence) return;

            if (IsTransformed)
            {
                return; // Cannot be in mist form while a bat
            }

            if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode()))
            {
                RunFormRoutine(RevertMistFormRoutine());
            }
            else
            {
                RunFormRoutine(TransformIntoMistRoutine());
            }
        }

        private IEnumerator TransformIntoMistRoutine()
        {
            isTransformingSequence = true;

            GameObject deathPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_wraith_death");
            if (deathPrefab != null)
                Instantiate(deathPrefab, Player.m_localPlayer.transform.position, Quaternion.identity);

            // Unlike bat form, the status effect and ZDO flag go on at the start, so mist form
            // counts as active for the whole crossfade.
            Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_MistForm".GetStableHashCode(), true);
            if (Player.m_localPlayer.GetComponent<ZNetView>() != null)
            {
                Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().Set("Aswid_IsMistForm", true);
            }

            var playerVisual = Player.m_localPlayer.transform.Find("Visual");
            GameObject wraithPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Wraith");
            if (wraithPrefab != null)
            {
                // The wraith's own Visual child is copied; it starts at 1% size, and each material
                // with _Color is set to 30% alpha on the renderer's own instance.
                var visualChild = wraithPrefab.transform.Find("Visual")?.gameObject;
                if (visualChild != null)
                {
                    mistTransformation = Instantiate(visualChild, Player.m_localPlayer.transform.position, Player.m_localPlayer.transform.rotation, Player.m_localPlayer.transform);
                    mistTransformation.transform.localPosition = Vector3.zero;
                    mistTransformation.transform.localScale = Vector3.one * 0.01f;
                    foreach (var rend in mistTransformation.GetComponentsInChildren<Renderer>())
                    {
                        if (rend.material != null && rend.material.HasProperty("_Color"))
                        {
                            var col = rend.material.GetColor("_Color");
                            col.a = 0.3f;
                            rend.material.SetColor("_Color", col);
                        }
                    }
                }
            }

            float elapsed = 0f;
            float duration = 1.0f;
            Vector3 pStart = Vector3.one;
            Vector3 pEnd = Vector3.one * 0.01f;
            Vector3 mStart = Vector3.one * 0.01f;
            Vector3 mEnd = Vector3.one;

            // Over one second the player's Visual shrinks from full to 1% while the wraith grows
            // from 1% to full. Only the Visual child is scaled, so the player transform keeps
            // scale one, unlike bat form.
            while (elapsed < duration)
            {
                float t = elapsed / duration;
                if (playerVisual != null)
                    playerVisual.localScale = Vector3.Lerp(pStart, pEnd, t);
                if (mistTransformation != null)
                    mistTransformation.transform.localScale = Vector3.Lerp(mStart, mEnd, t);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Hidden only after the crossfade; the wraith is then snapped to full size in case the
            // last frame stopped short of 1.
            PlayerVisualHider.Hide(playerVisual, "aswid-local-mist");
            if (mistTransformation != null) mistTransformation.transform.localScale = Vector3.one;

            isTransformingSequence = false;
            yield return null;
        }

        private IEnumerator RevertMistFormRoutine()
        {
            isTransformingSequence = true;

            GameObject deathPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_wraith_death");
            if (deathPrefab != null)
                Instantiate(deathPrefab, Player.m_localPlayer.transform.position, Quaternion.identity);

            var playerVisual = Player.m_localPlayer.transform.Find("Visual");
            // Shown first so the player is visible while it grows back.
            PlayerVisualHider.Show(playerVisual, "aswid-local-mist-revert");

            float elapsed = 0f;
            float duration = 1.0f;
            Vector3 pStart = Vector3.one * 0.01f;
            Vector3 pEnd = Vector3.one;
            Vector3 mStart = Vector3.one;
            Vector3 mEnd = Vector3.one * 0.01f;

            while (elapsed < duration)
            {
                float t = elapsed / duration;
                if (playerVisual != null)
                    playerVisual.localScale = Vector3.Lerp(pStart, pEnd, t);
                if (mistTransformation != null)
                    mistTransformation.transform.localScale = Vector3.Lerp(mStart, mEnd, t);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Scales are snapped after the loop, since the last frame may stop short of the end
            // values.
            if (playerVisual != null)
                playerVisual.localScale = Vector3.one;
            if (mistTransformation != null)
            {
                Destroy(mistTransformation);
                mistTransformation = null;
            }

            // The status effect and ZDO flag are cleared last, so mist form stays active through
            // the whole crossfade, mirroring the transform.
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_MistForm".GetStableHashCode(), true);
            if (Player.m_localPlayer.GetComponent<ZNetView>() != null)
            {
                Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().Set("Aswid_IsMistForm", false);
            }

            isTransformingSequence = false;
            yield return null;
        }

        // Tames the hovered boar, wolf, lox or asksvin when the progression state allows
        private void TryTameHoverObject(int state)
        {
            GameObject hoverObj = Player.m_localPlayer.GetHoverObject();
            if (hoverObj != null)
            {
                // GetComponentInParent lets a hover on a child collider still find the creature's
                // Tameable.
                Tameable tameable = hoverObj.GetComponentInParent<Tameable>();
                if (tameable != null)
                {
                    var character = tameable.GetComponent<Character>();
                    if (character != null && !character.IsTamed())
                    {
                        // Matching is by substring of the lowercased object name, so "Wolf(Clone)"
                        // matches "wolf" and any name containing "boar" counts as a boar.
                        string name = character.gameObject.name.ToLower();
                        bool canTame = false;

                        // Each animal unlocks at its own state: boar at 2, wolf at 5, lox at 6 and
                        // asksvin at 8. At state 5 a hovered lox is ignored without a message.
                        if (state >= 2 && name.Contains("boar")) canTame = true;
                        if (state >= 5 && name.Contains("wolf")) canTame = true;
                        if (state >= 6 && name.Contains("lox")) canTame = true;
                        if (state >= 8 && name.Contains("asksvin")) canTame = true;

                        if (canTame)
                        {
                            // The tamed flag is set first, then Tameable's non-public Tame is
                            // called through Harmony's Traverse, and a command is issued from the
                            // local player.
                            character.SetTamed(true);
                            Traverse.Create(tameable).Method("Tame").GetValue();
                            tameable.Command(Player.m_localPlayer);

                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_tamed"));
                        }
                    }
                }
            }
        }

        // Midday Eclipse ability logic
        private void TryCastEclipse(int state)
        {
            // The eclipse unlocks at state 6 and works only outside night; with no environment the
            // night check passes.
            if (state < 6) return;

            if (EnvMan.instance != null && EnvMan.IsNight()) return;

            if (IsEclipseActive) return;

            float cooldown = AswidConfig.EclipseCooldown.Value;
            if (Time.time - lastEclipseTime < cooldown)
            {
                // Remaining seconds are truncated: with a 600 s cooldown and a cast 100.7 s ago
                // the message shows 499.
                int remaining = (int)(cooldown - (Time.time - lastEclipseTime));
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_eclipse_cooldown_remaining_s", remaining));
                return;
            }

            // Started with StartCoroutine directly rather than RunFormRoutine, so
            // HardResetForReset does not stop it.
            StartCoroutine(EclipseRoutine());
        }

        // Dusk curve of the eclipse as (seconds, day fraction) keys.
        private static readonly Vector2[] EclipseDuskKeys =
        {
            new Vector2(0f, 0f), new Vector2(0.5f, 0.7f), new Vector2(3.5f, 0.95f), new Vector2(4f, 1f)
        };

        // Day fraction `seconds` seconds into the dusk, starting from `from`.
        private static float EclipseDuskFraction(float from, float seconds)
        {
            // Walks the keys as line segments starting from the given fraction; each key's target
            // is raised to at least `from`, so the sky never moves backwards.
            float span0 = 0f, to0 = from;
            for (int i = 1; i < EclipseDuskKeys.Length; i++)
            {
                float span1 = EclipseDuskKeys[i].x;
                // Example from 0.5 at 2 s: the segment from 0.5 s to 3.5 s runs from 0.7 to 0.95,
                // and halfway gives 0.825. From 0.8, the first segment stays flat at 0.8 because
                // 0.7 is raised to it.
                float to1 = Mathf.Max(EclipseDuskKeys[i].y, from);
                if (seconds <= span1)
                    return Mathf.Lerp(to0, to1, Mathf.InverseLerp(span0, span1, seconds));
                span0 = span1;
                to0 = to1;
            }
            // Past the last key at 4 s the result is 1.
            return 1f;
        }

        private IEnumerator EclipseRoutine()
        {
            // Both are set before the first yield, so a second press during the cast is refused
            // and the cooldown counts from the start of the cast.
            IsEclipseActive = true;
            lastEclipseTime = Time.time;

            // The private m_zanim field is read through Traverse to play the galdr cast trigger.
            var anim = Traverse.Create(Player.m_localPlayer).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (anim != null)
            {
                anim.SetTrigger("galdr_cast");
            }
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_eclipse_descends"));

            float castTimer = 0f;
            // The non-public SetRun(false) is called every frame of the cast, so running stays
            // cancelled for the whole cast time.
            while (castTimer < AswidConfig.EclipseCastTime.Value)
            {
                Traverse.Create(Player.m_localPlayer).Method("SetRun", new object[] { false }).GetValue();
                castTimer += Time.deltaTime;
                yield return null;
            }

            // The debug-time override is claimed before the dip and released in every branch.
            try
            {
                if (EnvMan.instance != null)
                {
                    float dayFraction = EnvMan.instance.GetDayFraction();
                    // The current fraction is copied into m_debugTime before m_debugTimeOfDay is
                    // switched on, so the sky does not jump when the override takes hold.
                    EnvMan.instance.m_debugTime = dayFraction;
                    EnvMan.instance.m_debugTimeOfDay = true;
                    // The dip lasts as long as the last key's time, 4 s.
                    float duskSeconds = EclipseDuskKeys[EclipseDuskKeys.Length - 1].x;
                    // The loop also stops if the environment disappears mid-dip.
                    for (float t = 0f; t < duskSeconds && EnvMan.instance != null; t += Time.deltaTime)
                    {
                        EnvMan.instance.m_debugTime = EclipseDuskFraction(dayFraction, t);
                        yield return null;
                    }
                    if (EnvMan.instance != null)
                        EnvMan.instance.m_debugTime = 1f;
                }

                yield return new WaitForSeconds(AswidConfig.EclipseDuration.Value);
            }
            finally
            {
                if (EnvMan.instance != null)
                    EnvMan.instance.m_debugTimeOfDay = false;
                IsEclipseActive = false;
            }

            // The player may be gone by the end, so it is checked before the message.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_eclipse_has_ended"));
            }
        }

        /// <summary>
        /// Static switch read by TryConsumeMob; when false, no corpse is eaten.
        /// </summary>
        public static bool DevourEnabled = true;
        /// <summary>
        /// Static switch read by HandleVampiricAura; when false, the aura does nothing and its
        /// timer stays at zero.
        /// </summary>
        public static bool AuraEnabled = true;

        private void HandleVampiricAura()
        {
            // No aura when disabled, or in bat form unless allowed
            if (!AuraEnabled
                || (IsBatForm() && !BatAuraAllowed(BossProgressionManager.GetCurrentProgressionState())))
            {
                // The timer is zeroed while the aura is off, so turning it back on waits a full
                // interval before the first hit.
                damageTickTimer = 0f;
                return;
            }

            damageTickTimer += Time.deltaTime;
            // Checked every frame; with a 0.5 s interval the drain runs about twice a second, and
            // any frame surplus is dropped when the timer resets.
            if (damageTickTimer < AswidConfig.AuraTickInterval.Value)
                return;
            damageTickTimer = 0f;
            PerformLifeDrain();
        }

        private static bool IsBatForm()
        {
            // Uses the status effect rather than IsTransformed, so bat form counts from the moment
            // the effect is added near the end of the transform.
            return Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_BatForm".GetStableHashCode());
        }

        // In bat form the aura runs if the config allows it, or from the unlock state on (0 disables the unlock).
        public static bool BatAuraAllowed(int state)
        {
            // With AuraInBatForm on, every state is allowed. Otherwise, with an unlock state of 6,
            // state 5 is refused and 6 allowed; an unlock of 0 always refuses.
            if (AswidConfig.AuraInBatForm.Value) return true;
            int unlock = AswidConfig.BatAuraUnlockState.Value;
            return unlock > 0 && state >= unlock;
        }

        // 0.5x in human form, 1x in bat form, 2x in mist form
        private float GetAuraFormMultiplier()
        {
            var seMan = Player.m_localPlayer.GetSEMan();
            // Mist is checked first, so it wins if both effects are present.
            if (seMan.HaveStatusEffect("SE_MistForm".GetStableHashCode())) return 2.0f;
            if (seMan.HaveStatusEffect("SE_BatForm".GetStableHashCode())) return 1.0f;
            return 0.5f;
        }

        private void PerformLifeDrain()
        {
            if (Player.m_localPlayer == null) return;

            try
            {
                Vector3 playerPos = Player.m_localPlayer.transform.position;
                // Night uses its own radius; with no environment the day radius applies.
                float auraRadius = AswidConfig.AuraRadiusDay.Value;

                if (EnvMan.instance != null && EnvMan.IsNight())
                {
                    auraRadius = AswidConfig.AuraRadiusNight.Value;
                }

                // Only the character layers are queried, so terrain and buildings never enter the
                // loop.
                int charMask = LayerMask.GetMask("character", "character_net", "character_ghost");
                Collider[] colliders = Physics.OverlapSphere(playerPos, auraRadius, charMask);
                HashSet<Character> drainedChars = new HashSet<Character>();

                bool drained = false;

                foreach (var col in colliders)
                {
                    Character c = col.GetComponentInParent<Character>();
                    // The local player, dead characters and tamed characters, pets included, are
                    // all skipped.
                    if (c != null && drainedChars.Add(c) && c != Player.m_localPlayer && !c.IsDead() && !c.IsTamed())
                    {
                        // Skip players unless both have PvP enabled
                        if (c.IsPlayer() && (!c.IsPVPEnabled() || !Player.m_localPlayer.IsPVPEnabled()))
                            continue;

                        // Skip creatures we're not hostile to by faction
                        if (!c.IsPlayer() && !BaseAI.IsEnemy(Player.m_localPlayer, c)) continue;

                        float cMaxHp = c.GetMaxHealth();
                        float cHp = c.GetHealth();

                        float baseDmg = AswidConfig.AuraBaseDamage.Value;
                        // GetSkillFactor runs from 0 to 1. Example with base 2, scaling 8 and
                        // factor 0.25: the hit is (2 + 2) × 0.5 = 2 in human form, 4 as a bat and
                        // 8 in mist.
                        float bloodSkillLevel = Player.m_localPlayer.GetSkillFactor(Skills.SkillType.BloodMagic); // 0.0 -> 1.0
                        float damage = (baseDmg + bloodSkillLevel * AswidConfig.AuraBloodMagicScaling.Value) * GetAuraFormMultiplier();

                        // Below the execute threshold a non-boss victim is finished and devoured
                        if (cHp > 0f && cHp <= cMaxHp * AswidConfig.AuraExecuteThreshold.Value && !c.IsBoss())
                        {
                            damage = cHp * 2f;
                            TryConsumeMob(c, cMaxHp);
                        }

                        // Create HitData for drain damage
                        HitData blood = new HitData();
                        // Only the generic damage field is filled, with the hit pointing from the
                        // player to the victim's centre and the local player as attacker.
                        blood.m_damage.m_damage = damage;
                        blood.m_point = c.GetCenterPoint();
                        blood.m_dir = (c.GetCenterPoint() - playerPos).normalized;
                        blood.m_attacker = Player.m_localPlayer.GetZDOID();

                        c.Damage(blood);
                        drained = true;

                        // Spawn blood hit effect
                        SpawnBloodVFX(c);
                    }
                }

                if (drained)
                {
                    // Raised once per tick that hit anything, scaled by the interval: 0.05 per 0.5
                    // s tick keeps the gain at 0.1 per second whatever the interval.
                    FormMelee.RaiseSkill(Skills.SkillType.BloodMagic, 0.1f * AswidConfig.AuraTickInterval.Value);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"[Aswid] Error in PerformLifeDrain: {ex}");
            }
        }

        /// <summary>
        /// Keyed by the creature's ZDOID, holding the Time.time of its last devour; static, so
        /// every component shares it.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> lastConsumedCorpse = new Dictionary<ZDOID, float>();
        private static float lastCorpseSweep = 0f;

        // Eat a slain mob's body if edible
        public static void TryConsumeMob(Character c, float maxHp)
        {
            if (!DevourEnabled) return;
            if (c == null) return;

            // One eat per corpse per window, by its stable ZDO identity
            float devourWindow = Mathf.Max(AswidConfig.DevourCooldown != null ? AswidConfig.DevourCooldown.Value : 5f, 1f);
            ZDOID corpseId = c.GetZDOID();
            // A creature eaten inside the window returns before any other work; the ZDOID
            // identifies the same creature across aura ticks.
            if (lastConsumedCorpse.TryGetValue(corpseId, out float consumedAt) && Time.time - consumedAt < devourWindow)
                return;
            // Sweeping after the check is enough, since an old stamp already fails the window test
            // above.
            SweepConsumedCorpses(devourWindow);

            // Clean the Unity clone suffix from the prefab name
            string creatureName = c.gameObject.name.Replace("(Clone)", "").Trim();
            string foodItemName = "AswidFood_" + creatureName;

            // Check item exists
            GameObject foodItem = ItemManager.Instance.GetItem(foodItemName)?.ItemPrefab;
            if (foodItem == null)
            {
                foodItem = PrefabManager.Cache.GetPrefab<GameObject>(foodItemName);
            }

            if (foodItem == null)
            {
                // Not edible - no food item exists for this mob.
                Jotunn.Logger.LogDebug($"[Aswid] '{creatureName}' has no '{foodItemName}' to drink - not edible.");
                return;
            }

            if (foodItem != null)
            {
                ItemDrop itemDrop = foodItem.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    // Mark as known so the eat check passes
                    var knownMaterial = Traverse.Create(Player.m_localPlayer).Field("m_knownMaterial").GetValue<HashSet<string>>();
                    if (knownMaterial != null)
                    {
                        knownMaterial.Add(itemDrop.m_itemData.m_shared.m_name);
                    }

                    // Create inventory item to consume
                    Inventory tempInv = new Inventory("AswidStomach", null, 1, 1);
                    // Adds a single unit at quality 1 with no crafter.
                    var food = tempInv.AddItem(foodItem.name, 1, 1, 0, 0, "");

                    if (food != null)
                    {
                        // Stamped before EatFood, so a refused eat, such as with full food slots,
                        // still closes the window for this creature.
                        lastConsumedCorpse[corpseId] = Time.time;
                        // The bypass flag is true only for the duration of this EatFood call.
                        BypassAswidFoodCheck = true;
                        bool success = Player.m_localPlayer.EatFood(food);
                        BypassAswidFoodCheck = false;

                        if (success)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_vae_victis"));
                            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"$msg_consumed {food.m_shared.m_name}");
                            // A successful eat raises Blood Magic by 1 directly, on top of the
                            // aura's per-tick gain.
                            Player.m_localPlayer.RaiseSkill(Skills.SkillType.BloodMagic, 1.0f);
                        }
                        else
                        {
                            // Report that no more of this food can be eaten
                            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                                Localization.instance.Localize("$msg_nomore", food.m_shared.m_name));
                        }
                    }
                    else
                    {
                        Jotunn.Logger.LogWarning($"[Aswid] Failed to add '{foodItemName}' to the virtual inventory.");
                    }
                }
            }
        }

        // Prune devour stamps older than the window - runs at most once per window, and only
        // while the dictionary is populated, so the common path never allocates
        private static void SweepConsumedCorpses(float window)
        {
            // With a 5 s window the sweep runs at most once every 5 s.
            if (Time.time - lastCorpseSweep < window) return;
            lastCorpseSweep = Time.time;
            if (lastConsumedCorpse.Count == 0) return;
            List<ZDOID> stale = null;
            foreach (var entry in lastConsumedCorpse)
            {
                if (Time.time - entry.Value >= window)
                    (stale ?? (stale = new List<ZDOID>())).Add(entry.Key);
            }
            if (stale == null) return;
            foreach (var id in stale)
                lastConsumedCorpse.Remove(id);
        }

        private static void SpawnBloodVFX(Character target)
        {
            try
            {
                // Spawned unparented at the victim's centre; if vfx_BloodHit is not cached, no
                // effect appears and nothing is logged.
                GameObject registeredPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_BloodHit");
                if (registeredPrefab != null)
                {
                    UnityEngine.Object.Instantiate(registeredPrefab, target.GetCenterPoint(), Quaternion.identity);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"[Aswid] Error in SpawnBloodVFX: {ex}");
            }
        }

        // Whether the fire weakness applies at this progression state
        public static bool HasFireWeakness(int state)
        {
            // A disabled weakness wins at every state; otherwise the weakness always applies, or
            // only below state 8 when the Fader option is on.
            if (!AswidConfig.FireWeaknessEnabled.Value) return false;

            // Optionally the weakness goes once the Fader is down (state 8).
            return !AswidConfig.FaderRemovesFireWeakness.Value || state < 8;
        }

        /// <summary>
        /// Hashes are computed once for the once-per-second status checks.
        /// </summary>
        private static readonly int SunlightHash = "SE_AswidSunlight".GetStableHashCode();
        private static readonly int OpenSeaHash = "SE_AswidOpenSea".GetStableHashCode();

        // Applies the sunlight effect and drains health down to the configured floor while in sunlight.
        private void UpdateSunlight(float dt)
        {
            Player player = Player.m_localPlayer;
            SEMan se = player.GetSEMan();
            // Leaving the sun removes the effect at once, and no drain happens outside it.
            bool inSun = InSunlight(player);
            bool hasSun = se.HaveStatusEffect(SunlightHash);

            if (!inSun)
            {
                if (hasSun) se.RemoveStatusEffect(SunlightHash, true);
                return;
            }

            // The effect is added if missing and then refreshed on every tick spent in the sun.
            if (!hasSun)
            {
                se.AddStatusEffect(SunlightHash, true);
            }
            (se.GetStatusEffect(SunlightHash) as SE_AswidSunlight)?.Refresh();

            // Example: 200 max health and a floor of 0.25 give 50. At 2 per second a player at 51
            // drops to 50 and then stays there; a player already at or below the floor loses
            // nothing.
            float floor = player.GetMaxHealth() * AswidConfig.SunHealthFloor.Value;
            float hp = player.GetHealth();
            float loss = AswidConfig.SunHealthLossPerSecond.Value * dt;
            if (loss > 0f && hp > floor)
                player.SetHealth(Mathf.Max(floor, hp - loss));
        }

        // Daytime, no eclipse, not indoors or sheltered, and outside the Swamp and Mistlands.
        private bool InSunlight(Player player)
        {
            // A disabled setting returns false first, which removes any sunlight effect on the
            // next tick.
            if (!AswidConfig.SunlightEnabled.Value) return false;
            if (EnvMan.instance == null || !EnvMan.IsDay()) return false;
            if (IsEclipseActive) return false;
            // Interior and shelter both count as shade.
            if (player.InInterior() || player.InShelter()) return false;

            Heightmap.Biome biome = player.GetCurrentBiome();
            return biome != Heightmap.Biome.Swamp && biome != Heightmap.Biome.Mistlands;
        }

        // True while in open water, or on a boat in an allowed biome.
        public static bool OnWater { get; private set; }

        // Open water drains stamina and health down to the configured floor.
        private void UpdateOpenSea(float dt)
        {
            Player player = Player.m_localPlayer;
            SEMan se = player.GetSEMan();
            // Being on a boat rules out the open-water drain entirely, even when the boat is at
            // sea.
            bool onBoat = OnBoat(player);
            bool open = !onBoat && InOpenWater(player);
            // Published every tick: swimming or flying over deep water counts, and so does riding
            // a boat in an allowed biome. With running water off it is always false.
            OnWater = AswidConfig.RunningWaterEnabled.Value && (open || (onBoat && BiomeAllowed(player)));

            bool hasSea = se.HaveStatusEffect(OpenSeaHash);

            if (!open)
            {
                if (hasSea) se.RemoveStatusEffect(OpenSeaHash, true);
                return;
            }

            if (!hasSea)
            {
                se.AddStatusEffect(OpenSeaHash, true);
            }

            // Stamina drains by rate times interval with no floor; health stops at the sea floor
            // fraction, in the same way as in sunlight.
            float drain = AswidConfig.SeaStaminaDrainPerSecond.Value * dt;
            if (drain > 0f) player.UseStamina(drain);

            float floor = player.GetMaxHealth() * AswidConfig.SeaHealthFloor.Value;
            float hp = player.GetHealth();
            float loss = AswidConfig.SeaHealthLossPerSecond.Value * dt;
            if (loss > 0f && hp > floor)
                player.SetHealth(Mathf.Max(floor, hp - loss));
        }

        // Standing on, attached to or steering a ship
        private static bool OnBoat(Player player)
        {
            // Any one of the three ship links counts.
            return player.GetStandingOnShip() != null || player.IsAttachedToShip()
                || player.GetControlledShip() != null;
        }

        // Whether the current biome counts for the water effects
        private static bool BiomeAllowed(Player player)
        {
            // With ocean-only off every biome is allowed; with it on, only Ocean is.
            return !AswidConfig.WaterOceanOnly.Value || player.GetCurrentBiome() == Heightmap.Biome.Ocean;
        }

        private static bool InOpenWater(Player player)
        {
            if (!AswidConfig.RunningWaterEnabled.Value) return false;
            if (!BiomeAllowed(player)) return false;
            // Once the setting and biome pass, swimming always counts.
            if (player.IsSwimming()) return true;
            // Standing on the ground, or having no zone system, never counts.
            if (player.IsOnGround() || ZoneSystem.instance == null) return false;
            // Airborne over water: a water level of 30 above ground at 28.5 leaves 1.5 m, which
            // meets the 1 m minimum; over ground at 29.5 it does not count.
            return ZoneSystem.instance.m_waterLevel - ZoneSystem.instance.GetGroundHeight(player.transform.position)
                   >= MinFlyOverDepth;
        }

        // Metres of water needed below the player to call it open water
        private const float MinFlyOverDepth = 1f;

        private void UpdateAswidState()
        {
            // Runs once per second, so spectral claws are also removed every second while the
            // player is Aswid.
            AswidSpectralClaw.PurgeAll(Player.m_localPlayer);

            int state = BossProgressionManager.GetCurrentProgressionState();
            
            var rules = AswidProgression.GetRules(state);

            // Sync progression state to networked ZDO for remote players
            var playerZNet = Player.m_localPlayer.GetComponent<ZNetView>();
            if (playerZNet != null && playerZNet.IsValid())
            {
                // Written as an int under RacesOfValheim_AswidState so remote clients can read
                // this player's state.
                playerZNet.GetZDO().Set("RacesOfValheim_AswidState", state);
            }

            // Add or update base stats status effect
            var currentEffect = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_AswidStats".GetStableHashCode()) as SE_AswidStats;
            // An existing stats effect is updated to the current state; when none is present it is
            // only added on this tick, with no UpdateStats call here.
            if (currentEffect != null)
            {
                currentEffect.UpdateStats(state);
            }
            else
            {
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_AswidStats".GetStableHashCode(), true);
            }
        }

        public static float GetStaminaBonus(int state)
        {
            // Linear with no cap: a base of 10 and 5 per state give 10 at state 0 and 40 at state
            // 6.
            return AswidConfig.BaseStaminaBonus.Value + (AswidConfig.StaminaBonusPerState.Value * state);
        }

        public static bool IsAswid()
        {
            // True only when custom data holds Race set to exactly "Aswid"; the comparison is
            // case-sensitive, and no player means false.
            return Player.m_localPlayer != null
                && Player.m_localPlayer.m_customData.ContainsKey("Race")
                && Player.m_localPlayer.m_customData["Race"] == "Aswid";
        }
    }
}
