/*
 * Runs the local player's Aswid race powers: bat and mist forms, a daytime eclipse, a
 * life-draining aura that can finish off and devour weak enemies, taming, and senses that mark
 * nearby mobs. At start-up, CreateModAssets builds one edible item per mob in the trophy table.
 * Each frame, Update does nothing unless the local player is alive and has the Aswid race.
 * Otherwise it reads the boss progression state, runs the once-per-second state sync and the aura
 * timer, and sends key presses to the form, eclipse and tame handlers. Form changes run as
 * coroutines that set isTransformingSequence while they play, and the other handlers hold back
 * while that flag is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;

namespace RacesOfValheim
{
    /// <summary>
    /// MonoBehaviour that keeps one static Instance (set in Awake) and all per-session form, timer
    /// and light state for the local player.
    /// </summary>
    public class AswidRace : MonoBehaviour
    {
        /// <summary>
        /// Points at the most recently awakened component; Awake overwrites it with no check for an
        /// existing one.
        /// </summary>
        public static AswidRace Instance { get; private set; }
        
        /// <summary>
        /// Maps mob prefab names to trophy prefab names. CreateFoodItems makes one
        /// "AswidFood_&lt;mob&gt;" item per key and takes its icons from the trophy, so several
        /// mobs can share one trophy icon. Devouring only works for mobs whose stripped prefab name
        /// is a key here.
        /// </summary>
        private static Dictionary<string, string> mobToTrophyMap = new Dictionary<string, string>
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
            { "Moose", "TrophyMoose" },
            { "Moose_calf", "TrophyMoose" },
            { "Barka", "TrophyBarka" },
            { "JotunWarrior", "TrophyJotunWarrior" },
            { "JotunWarriorDualWield", "TrophyJotunWarrior" },
            { "JotunWitch", "TrophyJotunWitch" },
            { "ElakingMole", "TrophyMole" },
            { "GoblinDeepNorth", "TrophyGoblin" },
            { "DvergerDeepNorth", "TrophyDvergr" },
            { "Dverger", "TrophyDvergr" },
            { "DvergerMage", "TrophyDvergr" },
            { "DvergerMageFire", "TrophyDvergr" },
            { "DvergerMageIce", "TrophyDvergr" },
            { "DvergerMageSupport", "TrophyDvergr" },
            { "DvergerAshlands", "TrophyDvergr" },
            { "Seal", "TrophySeal" },
            { "Seal_Pup", "TrophySeal" }
        };

        /// <summary>
        /// Base item to clone for a mob's food, looked up by the keys of mobToTrophyMap. A mob
        /// found here keeps the cloned item's food stats. A mob missing here is cloned from
        /// CookedMeat and gets stats derived from its health.
        /// </summary>
        private static Dictionary<string, string> mobToFoodMap = new Dictionary<string, string> 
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


        /// <summary>
        /// Equals the localization token that CreateFoodItems writes at the start of every
        /// generated food name.
        /// </summary>
        public const string AswidFoodNamePrefix = "$rov_item_aswid_food_name";

        /// <summary>
        /// Set true only for the length of the EatFood call in TryConsumeMob, so that eating a
        /// devoured mob can be told apart from normal eating.
        /// </summary>
        public static bool BypassAswidFoodCheck = false;
        /// <summary>
        /// Global switch for TryConsumeMob; when false, executed mobs still take damage but nothing
        /// is eaten.
        /// </summary>
        public static bool DevourEnabled = true;
        /// <summary>
        /// Global switch for the aura; turning it off also zeroes the aura tick timer, so the next
        /// tick waits a full interval.
        /// </summary>
        public static bool AuraEnabled = true;

        /// <summary>
        /// Accumulates frame time for UpdateAswidState, which runs once UpdateInterval (one second)
        /// has built up.
        /// </summary>
        private float updateTimer = 0f;
        private const float UpdateInterval = 1f;

        /// <summary>
        /// True while a form coroutine is playing. Update skips input and day checks while it is
        /// set, and each routine clears it at its end.
        /// </summary>
        private bool isTransformingSequence = false;
        /// <summary>
        /// Bat visual parented under the player; it is destroyed on revert or hard reset.
        /// </summary>
        private GameObject currentTransformation;
        /// <summary>
        /// Wraith visual parented under the player during mist form; only RevertMistFormRoutine and
        /// HardResetForReset destroy it.
        /// </summary>
        private GameObject mistTransformation;
        /// <summary>
        /// Rules of the current bat form, read by Update to force a revert at daybreak when
        /// NeedsNight is set. It is null whenever the player is not in bat form.
        /// </summary>
        private AswidProgression.FormRules activeRules;
        /// <summary>
        /// Throttles ApplyNightAuraTint to one pass per 0.1 s of time spent with the Cold effect.
        /// </summary>
        private float m_tintCheckTimer = 0f;

        /// <summary>
        /// Counts down to the next senses scan; it is reset to AswidConfig.SensesRefreshInterval.
        /// </summary>
        private float sensesCheckTimer = 0f;
        /// <summary>
        /// Null until the first frame that sees an environment, so the first reading sets a
        /// baseline without showing a day/night message.
        /// </summary>
        private bool? wasNight = null;

        /// <summary>
        /// Handle of the last coroutine started through RunFormRoutine, kept so HardResetForReset
        /// can stop it. The eclipse coroutine is not stored here.
        /// </summary>
        private Coroutine formRoutine;

        /// <summary>
        /// Accumulates frame time toward the aura's tick interval.
        /// </summary>
        private float damageTickTimer = 0f;

        /// <summary>
        /// Starts 900 s in the past, so an eclipse cooldown of up to 900 s has already run out when
        /// the game begins.
        /// </summary>
        private float lastEclipseTime = -900f;
        /// <summary>
        /// One point light per marked character. This class creates the lights as children of the
        /// mob and destroys them when the mob drops out of range, dies, or the senses turn off.
        /// </summary>
        private Dictionary<Character, GameObject> activeSensesLight = new Dictionary<Character, GameObject>();

        /// <summary>
        /// Time.time of the last devour per victim ZDOID. It is shared by all callers of the static
        /// TryConsumeMob, so the same corpse cannot be eaten twice within the cooldown.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> lastConsumedCorpse = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Time.time of the last pruning pass over lastConsumedCorpse.
        /// </summary>
        private static float lastCorpseSweep = 0f;

        /// <summary>
        /// True from the start of EclipseRoutine until its finally block runs; TryCastEclipse
        /// refuses to start a second eclipse while it is set.
        /// </summary>
        public bool IsEclipseActive { get; private set; } = false;

        // Personal Eclipse timing: skip-past-day technique over 4 seconds: dawn -> noon -> dusk -> night
        private static readonly Vector2[] EclipseDuskKeys = new Vector2[]
        {
            new Vector2(0f, 0f),     // start: dawn
            new Vector2(0.5f, 0.7f), // push to noon
            new Vector2(3.5f, 0.95f), // noon -> dusk: transit the long daylight
            new Vector2(4f, 1f),      // fall to night by the end
        };

        /// <summary>
        /// Gives the day fraction at a time into the eclipse sweep by linear interpolation between
        /// EclipseDuskKeys, starting from the current fraction `from`. Each key's target is raised
        /// to at least `from`, so the clock never moves backward. Example: from 0.3 at 0.25 s gives
        /// Lerp(0.3, 0.7, 0.5) = 0.5. With from 0.8, the first segment stays at 0.8 and the next
        /// rises toward 0.95. Past the last key it returns 1.
        /// </summary>
        private static float EclipseDuskFraction(float from, float seconds)
        {
            // The curve begins at the caller's day fraction, not at the first key's 0.
            float prevX = 0f;
            float prevY = from;
            for (int i = 1; i < EclipseDuskKeys.Length; i++)
            {
                float x = EclipseDuskKeys[i].x;
                // Clamping to `from` keeps the sweep from rewinding when the eclipse is cast late
                // in the day.
                float y = Mathf.Max(EclipseDuskKeys[i].y, from);
                if (seconds <= x)
                    return Mathf.Lerp(prevY, y, Mathf.InverseLerp(prevX, x, seconds));
                prevX = x;
                prevY = y;
            }
            // Any time beyond the last key's x (4 s) pins the result to the end of the day
            // fraction.
            return 1f;
        }

        /// <summary>
        /// Set true only at the end of TransformIntoBatRoutine. It is cleared by
        /// RevertToHumanRoutine and HardResetBatForm.
        /// </summary>
        public bool IsTransformed { get; private set; } = false;

        private void Awake()
        {
            // Publishes the instance for static access.
            Instance = this;
        }

        /// <summary>
        /// Registers the status effects first and then builds the food items, the refinery and the
        /// claws. At the end it logs the renderer layout of one cultist prefab when the prefab
        /// cache has it.
        /// </summary>
        public void CreateModAssets()
        {
            AswidStatusEffects.RegisterStatusEffects();

            CreateFoodItems();
            AswidBloodRefinery.Register();
            AswidClaws.Instance.EnsureRegistered();

            // --- Geirrhafa Reskin Dump ---
            GameObject cultist = PrefabManager.Cache.GetPrefab<GameObject>("Fenring_Cultist_Hildir");
            if (cultist != null)
            {
                Jotunn.Logger.LogInfo("[Aswid] GEIRRHAFA DUMP:");
                SkinnedMeshRenderer[] smrs = cultist.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach(var smr in smrs)
                {
                    Jotunn.Logger.LogInfo($"[Aswid] SMR: {smr.name}, RootBone: {(smr.rootBone ? smr.rootBone.name : "none")}, Bones: {smr.bones.Length}");
                }
            }
        }

        /// <summary>
        /// Walks every entry in mobToTrophyMap and builds one cloned food item per mob. It picks
        /// the base prefab, sets health-derived stats only for mobs without a base food, copies the
        /// trophy icons, and registers the item with ItemManager.
        /// </summary>
        private void CreateFoodItems()
        {
            foreach (var kvp in mobToTrophyMap)
            {
                string mobName = kvp.Key;
                string trophyName = kvp.Value;
                // This name is the link to devouring: TryConsumeMob rebuilds the same "AswidFood_"
                // + prefab name to find the item.
                string customItemName = "AswidFood_" + mobName;
                
                ItemConfig config = new ItemConfig();
                string mobDisplayName = PrefabManager.Cache.GetPrefab<Character>(mobName)?.m_name;
                // Puts the shared Aswid food token before the mob's own name token, and falls back
                // to the raw prefab name when the mob prefab or its m_name is missing.
                config.Name = "$rov_item_aswid_food_name " + (string.IsNullOrEmpty(mobDisplayName) ? mobName : mobDisplayName);
                config.Description = "$rov_item_aswid_food_desc";

                CustomItem customItem = null;
                // A mob with a mapped base food is cloned from that item; otherwise CookedMeat is
                // used.
                if (mobToFoodMap.TryGetValue(mobName, out string baseFood))
                {
                    customItem = new CustomItem(customItemName, baseFood, config);
                    // If cloning the mapped base fails to produce an ItemDrop, it tries again with
                    // CookedMeat under the same item name.
                    if (customItem == null || customItem.ItemDrop == null)
                    {
                        Jotunn.Logger.LogWarning($"[Aswid] Failed to clone base prefab '{baseFood}' for {customItemName}. Falling back to 'CookedMeat'.");
                        customItem = new CustomItem(customItemName, "CookedMeat", config);
                    }
                }
                else
                {
                    customItem = new CustomItem(customItemName, "CookedMeat", config);
                }

                // Items whose clone still has no ItemDrop are skipped entirely and never
                // registered.
                if (customItem != null && customItem.ItemDrop != null)
                {
                    // Only mobs without a mapped base food get new food values; mapped mobs keep
                    // whatever the cloned item already had.
                    if (!mobToFoodMap.ContainsKey(mobName))
                    {
                        GameObject mobPrefab = PrefabManager.Cache.GetPrefab<GameObject>(mobName);
                        if (mobPrefab != null)
                        {
                            Character mobCharacter = mobPrefab.GetComponent<Character>();
                            if (mobCharacter != null)
                            {
                                // Food is half the mob's health, capped at 150, and burn time is
                                // twice its health, capped at 3000. Example: m_health 200 gives
                                // food 100 and burn 400.
                                float foodAmount = Mathf.Min(mobCharacter.m_health / 2f, 150f);
                                float burnTime = Mathf.Min(mobCharacter.m_health * 2f, 3000f);

                            // These overrides replace the derived values for named mobs and are
                            // checked in order. Any Fenring* or Goblin* name only gets burn time
                            // 1200 and keeps its health-derived food. Dverger variants other than
                            // DvergerDeepNorth get 90/1500.
                            if (mobName == "Cultist" || mobName.StartsWith("Fenring") || mobName.StartsWith("Goblin")) { burnTime = 1200f; }
                            else if (mobName == "JotunWitch") { foodAmount = 120f; burnTime = 3600f; }
                            else if (mobName == "ElakingMole") { foodAmount = 100f; burnTime = 1800f; }
                            else if (mobName.StartsWith("Dverger") && mobName != "DvergerDeepNorth") { foodAmount = 90f; burnTime = 1500f; }
                            else if (mobName == "DvergerDeepNorth") { foodAmount = 100f; burnTime = 1800f; }
                            else if (mobName == "Greyling") { foodAmount = 20f; burnTime = 1200f; }
                            else if (mobName == "Greydwarf") { foodAmount = 25f; burnTime = 1200f; }
                            else if (mobName == "Greydwarf_Shaman") { foodAmount = 30f; burnTime = 1200f; }
                            else if (mobName == "Greydwarf_Elite") { foodAmount = 60f; burnTime = 1800f; }

                            customItem.ItemDrop.m_itemData.m_shared.m_food = foodAmount;
                            customItem.ItemDrop.m_itemData.m_shared.m_foodStamina = 0f;
                            customItem.ItemDrop.m_itemData.m_shared.m_foodEitr = 0f;
                            customItem.ItemDrop.m_itemData.m_shared.m_foodBurnTime = burnTime;
                            // Stamina and eitr are zeroed so the item only feeds health. Regen is
                            // food/15 with a floor of 1: food 100 gives about 6.67, and food 10
                            // gives 1.
                            customItem.ItemDrop.m_itemData.m_shared.m_foodRegen = Mathf.Max(1f, foodAmount / 15f);
                            }
                        }
                    }

                    GameObject trophyPrefab = PrefabManager.Cache.GetPrefab<GameObject>(trophyName);
                    if (trophyPrefab != null)
                    {
                        ItemDrop trophyDrop = trophyPrefab.GetComponent<ItemDrop>();
                        if (trophyDrop != null)
                        {
                            // Shares the trophy's icon array, so the food shows the mob's trophy
                            // picture.
                            customItem.ItemDrop.m_itemData.m_shared.m_icons = trophyDrop.m_itemData.m_shared.m_icons;
                        }
                    }

                    // Registered for every mob with a usable clone, whether or not its stats were
                    // changed above.
                    ItemManager.Instance.AddItem(customItem);
                }
            }
        }

        /// <summary>Seconds left before the next enslave is allowed.</summary>
        public static float GetEnslaveCooldown()
        {
            // Without a local player there is no stored start time, so the result is no cooldown.
            if (Player.m_localPlayer == null)
                return 0f;

            // The start time is stored as a UTC tick count string in the player's custom data. A
            // missing or unparsable value counts as no cooldown.
            if (Player.m_localPlayer.m_customData.TryGetValue("AswidEnslaveTime", out string storedTicks) && long.TryParse(storedTicks, out long ticks))
            {
                DateTime startTime = new DateTime(ticks);
                float elapsed = (float)(DateTime.UtcNow - startTime).TotalSeconds;
                // Remaining equals configured cooldown minus elapsed seconds, floored at 0.
                // Example: cooldown 600 and 150 s elapsed gives 450.
                float remaining = AswidConfig.EnslaveCooldown.Value - elapsed;
                return Mathf.Max(0f, remaining);
            }
            return 0f;
        }

        /// <summary>
        /// Stores the current UTC time as ticks, the value GetEnslaveCooldown reads back. With no
        /// local player nothing is stored.
        /// </summary>
        public static void StartEnslaveCooldown()
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.m_customData["AswidEnslaveTime"] = DateTime.UtcNow.Ticks.ToString();
        }

        /// <summary>
        /// Keeps the senses effect on the player from progression state 5 on, and on every refresh
        /// marks each nearby living, untamed character. Marked characters get a status effect and a
        /// green point light. Lights on characters that are no longer marked are destroyed. Any
        /// exception is logged and the frame goes on.
        /// </summary>
        private void UpdateSuperhumanSenses()
        {
            try
            {
                int activeState = BossProgressionManager.GetCurrentProgressionState();

                SEMan seMan = Player.m_localPlayer.GetSEMan();
                int senseHash = StringExtensionMethods.GetStableHashCode("SE_SuperhumanSenses");
                bool hasSuperSenses = seMan.HaveStatusEffect(senseHash);

                // Below state 5 the senses are turned off, including any lights left from an
                // earlier state.
                if (activeState < 5)
                {
                    if (hasSuperSenses) seMan.RemoveStatusEffect(senseHash, false);
                    ClearSuperhumanSenses();
                    return;
                }

                // The effect is added once and then left in place while the state stays at 5 or
                // higher.
                if (!hasSuperSenses)
                    seMan.AddStatusEffect(senseHash, true);

                // The timer starts at 0, so the first scan happens on the first qualifying frame.
                sensesCheckTimer -= Time.deltaTime;
                if (sensesCheckTimer <= 0f)
                {
                    sensesCheckTimer = AswidConfig.SensesRefreshInterval.Value;

                    List<Character> allChars = Character.GetAllCharacters();
                    Vector3 playerPos = Player.m_localPlayer.transform.position;
                    int markHash = StringExtensionMethods.GetStableHashCode("SE_AswidSensesMark");
                    
                    // The set of characters marked in this scan; a light survives only if its
                    // owner is in it.
                    HashSet<Character> markedMobs = new HashSet<Character>();
                    foreach (var c in allChars)
                    {
                        if (c == null || c == Player.m_localPlayer) continue;
                        if (c.IsDead()) continue;
                        if (c.IsTamed()) continue;
                        if (Vector3.Distance(c.transform.position, playerPos) > AswidConfig.SensesRadius.Value) continue;
                        
                        try
                        {
                            markedMobs.Add(c);
                            
                            c.GetSEMan().AddStatusEffect(markHash, true);
                            
                            // Lights are created once per character and reused across scans; the
                            // mark effect is re-added on every scan.
                            if (!activeSensesLight.ContainsKey(c))
                            {
                                GameObject lightGo = new GameObject("AswidSensesLight");
                                lightGo.transform.SetParent(c.transform);
                                lightGo.transform.position = c.GetCenterPoint();
                                Light l = lightGo.AddComponent<Light>();
                                l.type = LightType.Point;
                                l.color = Color.green;
                                l.range = AswidConfig.SensesLightRange.Value;
                                l.intensity = AswidConfig.SensesLightIntensity.Value;
                                l.shadows = LightShadows.None;

                                activeSensesLight[c] = lightGo;
                            }
                        }
                        catch (Exception ex)
                        {
                            Jotunn.Logger.LogError("[Aswid] Error processing mob " + c.name + ": " + ex);
                        }
                    }
                    
                    // Entries to drop are gathered first because a Dictionary cannot be changed
                    // while it is being enumerated.
                    List<Character> toRemove = new List<Character>();
                    foreach (var kvp in activeSensesLight)
                    {
                        // Destroyed characters compare equal to null under Unity's rules, so their
                        // lights are removed here too.
                        if (kvp.Key == null || kvp.Key.IsDead() || !markedMobs.Contains(kvp.Key))
                        {
                            if (kvp.Value != null)
                                UnityEngine.Object.Destroy(kvp.Value);
                            toRemove.Add(kvp.Key);
                        }
                    }
                    
                    foreach (var c in toRemove)
                    {
                        activeSensesLight.Remove(c);
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Aswid] Error in SuperhumanSenses: " + ex);
            }
        }

        /// <summary>
        /// Destroys every senses light and empties the map. It runs every frame while the player is
        /// not an active Aswid, so lights never outlive the race.
        /// </summary>
        private void ClearSuperhumanSenses()
        {
            foreach (var kvp in activeSensesLight)
            {
                if (kvp.Value != null)
                    UnityEngine.Object.Destroy(kvp.Value);
            }
            activeSensesLight.Clear();
        }

        /// <summary>
        /// Per-frame driver. The order of steps matters: status reset and day/night messages come
        /// first, then senses, tint, the one-second state sync, and the aura. Input and form logic
        /// come last and are skipped while a form coroutine runs.
        /// </summary>
        private void Update()
        {
            // Resets the aura timer and the night baseline, clears the lights, and purges spectral
            // claws when there is a player. This means nothing carries over after death or a race
            // change.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || !IsAswid())
            {
                damageTickTimer = 0;
                wasNight = null;
                ClearSuperhumanSenses();
                if (Player.m_localPlayer != null)
                    AswidSpectralClaw.PurgeAll(Player.m_localPlayer);
                return;
            }
            
            if (EnvMan.instance != null)
            {
                bool nightActive = EnvMan.IsNight();
                // Shows a message only on a real change between two frames, not on the first
                // reading after a reset.
                if (wasNight != null && wasNight.Value != nightActive)
                {
                    if (nightActive)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_what_horrible_night_have_curse"));
                    }
                    else
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_morning_sun_has_vanquished_horrible"));
                    }
                }
                wasNight = nightActive;
            }

            UpdateSuperhumanSenses();

            try
            {
                // The tint pass runs only while the Cold effect is present, at most once per 0.1 s
                // of that time.
                if (Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Cold")))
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
                Jotunn.Logger.LogError("[Aswid] Error in Cold status check: " + ex);
            }

            // The timer is reset to 0 rather than reduced by the interval, so any overshoot is
            // dropped.
            updateTimer += Time.deltaTime;
            if (updateTimer >= UpdateInterval)
            {
                updateTimer = 0f;
                UpdateAswidState();
            }

            // Runs even during a form coroutine, so the aura keeps ticking while the player
            // transforms.
            try
            {
                HandleVampiricAura();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Aswid] Error in HandleVampiricAura: " + ex);
            }

            // No input, revert or daylight check may start a second form coroutine while one is
            // playing.
            if (isTransformingSequence)
            {
                return;
            }

            // If the bat status effect ended by other means (for example it expired), the form
            // state is brought back in line by reverting.
            if (IsTransformed && !Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_BatForm")))
            {
                ForceRevert();
                return;
            }

            var progression = BossProgressionManager.GetCurrentProgressionState();

            // Only one power is handled per frame, in this order: bat, mist, eclipse, tame. Each
            // branch returns, so the later checks wait for a later frame.
            if (RaceInput.Allowed)
            {
                if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.BatFormKey.Value))
                {
                    TryTransformWithRules(AswidProgression.GetGKeyRules(progression));
                    return;
                }
                if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.MistFormKey.Value))
                {
                    TryToggleMistForm();
                    return;
                }
                if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.EclipseKey.Value))
                {
                    TryCastEclipse(progression);
                    return;
                }
                if (RaceInput.IsDownIgnoringHeldKeys(AswidConfig.TameKey.Value))
                {
                    TryTameHoverObject(progression);
                    return;
                }
            }

            // At daybreak mist form is undone automatically, whatever the progression rules say.
            if (EnvMan.instance != null && EnvMan.IsDay() && !isTransformingSequence &&
                Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm")))
            {
                RunFormRoutine(RevertMistFormRoutine());
            }

            // A bat form whose rules need night is reverted at daybreak with a message. Forms
            // without that rule persist.
            if (IsTransformed && !isTransformingSequence && activeRules != null && activeRules.NeedsNight && EnvMan.instance != null && EnvMan.IsDay())
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_morning_sun_drives_bat_back"));

                RunFormRoutine(RevertToHumanRoutine());
            }
        }

        /// <summary>
        /// Recursively builds an indented text tree of a GameObject: its name and layer, its lights
        /// and particle systems, then each child one indent deeper.
        /// </summary>
        private string DumpGameObject(GameObject go, string indent)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(indent + "- " + go.name + " (Layer: " + LayerMask.LayerToName(go.layer) + ")");
            
            Light[] lights = go.GetComponents<Light>();
            foreach(var l in lights)
            {
                sb.AppendLine(indent + "  [Light] " + l.type + ", Color: " + l.color + ", Range: " + l.range);
            }
            
            ParticleSystem[] particles = go.GetComponents<ParticleSystem>();
            foreach(var ps in particles)
            {
                sb.AppendLine(indent + "  [ParticleSystem]");
            }
            
            foreach(Transform child in go.transform)
            {
                sb.Append(DumpGameObject(child.gameObject, indent + "  "));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Darkens the Cold effect's visuals on the player to black and boosts their particle
        /// counts. A NightAuraTintFlag component marks each tinted object so the boosts are applied
        /// once and not again on every 0.1 s pass.
        /// </summary>
        private void ApplyNightAuraTint()
        {
            try
            {
                Transform[] allTransforms = Player.m_localPlayer.GetComponentsInChildren<Transform>();
                foreach (var t in allTransforms)
                {
                    if (t.name.StartsWith("vfx_Cold") || t.name.StartsWith("vfx_cold"))
                    {
                        // Without the flag check, every pass would multiply particle counts and
                        // rates again.
                        if (t.GetComponent<NightAuraTintFlag>() == null)
                        {
                            t.gameObject.AddComponent<NightAuraTintFlag>();
                            
                            ParticleSystemRenderer[] psrs = t.GetComponentsInChildren<ParticleSystemRenderer>(true);
                            foreach (var psr in psrs)
                            {
                                if (psr.material != null)
                                {
                                    if (psr.material.HasProperty("_Color")) psr.material.SetColor("_Color", Color.black);
                                    if (psr.material.HasProperty("_TintColor")) psr.material.SetColor("_TintColor", Color.black);
                                    if (psr.material.HasProperty("_EmissionColor")) psr.material.SetColor("_EmissionColor", Color.black);
                                }
                            }
                            
                            ParticleSystem[] particleSystems = t.GetComponentsInChildren<ParticleSystem>(true);
                            foreach (var ps in particleSystems)
                            {
                                var main = ps.main;
                                main.startColor = Color.black;
                                
                                // The mist check is made at tint time; if the form changes later,
                                // already flagged particles keep their old boost.
                                bool isMist = Player.m_localPlayer != null && Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm"));

                                float multiplier = isMist ? 10f : 2f;

                                // Outside mist form the counts are doubled, and in mist form they
                                // are multiplied by ten. Example: 50 max particles becomes 100, or
                                // 500 in mist.
                                main.maxParticles = (int)(main.maxParticles * multiplier);

                                var emission = ps.emission;
                                // Only the curve's constant is read and scaled, and the result is
                                // set as a plain constant rate.
                                emission.rateOverTime = new ParticleSystem.MinMaxCurve(emission.rateOverTime.constant * multiplier);

                                if (isMist)
                                {
                                    main.startSpeedMultiplier *= 3f;
                                    main.startSizeMultiplier *= 1.2f;
                                }

                                // Where a color-over-lifetime module is on, it is replaced with
                                // solid black that fades from opaque to transparent.
                                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                                if (col.enabled)
                                {
                                    Gradient g = new Gradient();
                                    g.SetKeys(
                                        new GradientColorKey[] { new GradientColorKey(Color.black, 0.0f), new GradientColorKey(Color.black, 1.0f) },
                                        new GradientAlphaKey[] { new GradientAlphaKey(1.0f, 0.0f), new GradientAlphaKey(0.0f, 1.0f) }
                                    );
                                    col.color = new ParticleSystem.MinMaxGradient(g);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Aswid] Error in ApplyNightAuraTint: " + ex);
            }
        }

        /// <summary>
        /// Toggles bat form. It does nothing during mist form and reverts if already a bat. A
        /// night-only form asked for by day, or with no environment, gets a refusal message instead
        /// of a transformation.
        /// </summary>
        private void TryTransformWithRules(AswidProgression.FormRules rules)
        {
            if (rules == null || rules.Form == AswidProgression.Form.None) return;

            SEMan seMan = Player.m_localPlayer.GetSEMan();

            // Mist form blocks bat form outright; the player has to leave mist first.
            if (seMan.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm")))
                return;

            if (IsTransformed)
            {
                RunFormRoutine(RevertToHumanRoutine());
                return;
            }

            // A null EnvMan counts as not night, so night-only forms cannot start before the
            // environment exists.
            if (rules.NeedsNight && (EnvMan.instance == null || !EnvMan.IsNight()))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_sun_burns_can_only_take"));
                return;
            }

            RunFormRoutine(TransformIntoBatRoutine(rules));
        }
        /// <summary>
        /// Starts a form coroutine and keeps only the newest handle, replacing any older one.
        /// </summary>
        private void RunFormRoutine(IEnumerator routine)
        {
            formRoutine = StartCoroutine(routine);
        }

        /// <summary>
        /// Hard reset: stops the running form coroutine, finishes off a bat form and
        /// restores the player from a mist form.
        /// </summary>
        /// <returns>True if anything was actually reset.</returns>
        public bool HardResetForReset()
        {
            // With no local player nothing can be reset, so false is returned.
            Player player = Player.m_localPlayer;
            if (player == null)
                return false;
            if (formRoutine != null)
            {
                StopCoroutine(formRoutine);
                formRoutine = null;
            }
            // The bat and mist flags are read before HardResetBatForm, which clears IsTransformed
            // and isTransformingSequence.
            bool mist = mistTransformation != null ||
                        player.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm"));
            bool bat = IsTransformed || isTransformingSequence;
            // Cleans up bat form only if a bat was active or forming. A stopped bat coroutine may
            // have left the player small, and this resets the scale.
            HardResetBatForm();

            if (mist)
            {
                if (mistTransformation != null)
                {
                    UnityEngine.Object.Destroy(mistTransformation);
                    mistTransformation = null;
                }
                Transform visual = player.transform.Find("Visual");
                PlayerVisualHider.Show(visual, "aswid-reset-mist", false);
                if (visual != null)
                    visual.localScale = Vector3.one;
                player.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm"), true);
                ZNetView netView = player.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid())
                    netView.GetZDO().Set("Aswid_IsMistForm", false);
            }

            // Cleared even when no bat or mist was found, in case a stopped coroutine left it set.
            isTransformingSequence = false;
            return bat || mist;
        }

        /// <summary>
        /// Starts the smooth revert for bat and for mist separately. If both are active, the bat
        /// routine sets isTransformingSequence first, so the mist revert is not started this call.
        /// </summary>
        public void ForceRevert()
        {
            if (IsTransformed && !isTransformingSequence)
                RunFormRoutine(RevertToHumanRoutine());

            if (Player.m_localPlayer != null &&
                Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm")) &&
                !isTransformingSequence)
                RunFormRoutine(RevertMistFormRoutine());
        }

        /// <summary>
        /// Instant bat teardown with no animation. It destroys the bat visual, shows the player
        /// model, and removes the bat effect. It clears the synced bat and fly flags plus the
        /// player's private m_debugFly field, and restores full scale.
        /// </summary>
        public void HardResetBatForm()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // There is nothing to undo unless a bat form exists or is in progress.
            if (!IsTransformed && !isTransformingSequence)
                return;

            if (currentTransformation != null)
            {
                UnityEngine.Object.Destroy(currentTransformation);
                currentTransformation = null;
            }

            PlayerVisualHider.Show(player.transform.Find("Visual"), "aswid-bat-death-reset", false);

            if ((player.GetSEMan() != null)) player.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_BatForm"), true);
            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                netView.GetZDO().Set("Aswid_IsBatForm", false);
                netView.GetZDO().Set(ZDOVars.s_debugFly, false);
            }
            // m_debugFly is private, so it is set through HarmonyLib's Traverse reflection.
            Traverse.Create(player).Field("m_debugFly").SetValue(false);
            player.transform.localScale = Vector3.one;

            IsTransformed = false;
            activeRules = null;
            isTransformingSequence = false;
        }

        /// <summary>
        /// Bat transformation, timed: a gpower animation, a 1.1 s wait, a death VFX, a 0.5 s shrink
        /// of the player root to 5%, and a 0.1 s pause. Then the bat effect is added, the synced
        /// flag set, the player model hidden and the bat visual attached. IsTransformed is set only
        /// at the very end.
        /// </summary>
        private IEnumerator TransformIntoBatRoutine(AswidProgression.FormRules rules)
        {
            isTransformingSequence = true;
            activeRules = rules;

            ZSyncAnimation playerAnim = Player.m_localPlayer.GetComponent<ZSyncAnimation>();
            if (playerAnim != null)
            {
                // Guardian power input is held back for 2 s so the borrowed gpower animation
                // trigger does not also fire the real power.
                RaceInput.SuppressGuardianPowerBriefly(2f);
                playerAnim.SetTrigger("gpower");
            }

            yield return new WaitForSeconds(1.1f);

            GameObject deathVfx = PrefabManager.Cache.GetPrefab<GameObject>("vfx_boar_death");
            if (deathVfx != null) UnityEngine.Object.Instantiate(deathVfx, Player.m_localPlayer.transform.position, Quaternion.identity);

            float elapsed = 0f;
            float duration = 0.5f;
            Vector3 startScale = Vector3.one;
            Vector3 endScale = Vector3.one * 0.05f;

            // Scales the whole player root, not just the visual. The root stays at 0.05 for the
            // whole bat form until a revert grows it back.
            while (elapsed < duration)
            {
                Player.m_localPlayer.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }
            // The loop can end just short of t = 1, so the final scale is set exactly.
            Player.m_localPlayer.transform.localScale = endScale;

            yield return new WaitForSeconds(0.1f);

            Player.m_localPlayer.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode("SE_BatForm"), true);

            ZNetView netView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (netView != null)
                netView.GetZDO().Set("Aswid_IsBatForm", true);

            PlayerVisualHider.Hide(Player.m_localPlayer.transform.Find("Visual"), "aswid-local-bat", false);

            GameObject batPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Bat");
            if (batPrefab != null)
            {
                GameObject batVisual = batPrefab.GetComponentInChildren<Animator>()?.gameObject;
                if (batVisual != null)
                {
                    // The bat's animated child is cloned under the player at local scale 1, so it
                    // inherits the shrunken root scale. It gets a BatFormBehavior set up with the
                    // active rules.
                    currentTransformation = UnityEngine.Object.Instantiate(batVisual, Player.m_localPlayer.transform.position, Player.m_localPlayer.transform.rotation, Player.m_localPlayer.transform);
                    currentTransformation.transform.localPosition = Vector3.zero;
                    currentTransformation.transform.localScale = Vector3.one;
                    currentTransformation.AddComponent<BatFormBehavior>().Initialize(rules);
                }
            }

            IsTransformed = true;
            isTransformingSequence = false;
        }

        /// <summary>
        /// Reverts bat form: it plays the death VFX, destroys the bat visual, shows the player
        /// model, and removes the bat effect and synced flag right away. Then it grows the root
        /// from 5% to full size over 0.5 s.
        /// </summary>
        private IEnumerator RevertToHumanRoutine()
        {
            isTransformingSequence = true;

            GameObject deathVfx = PrefabManager.Cache.GetPrefab<GameObject>("vfx_boar_death");
            if (deathVfx != null) UnityEngine.Object.Instantiate(deathVfx, Player.m_localPlayer.transform.position, Quaternion.identity);

            if (currentTransformation != null)
            {
                UnityEngine.Object.Destroy(currentTransformation);
                currentTransformation = null;
            }

            PlayerVisualHider.Show(Player.m_localPlayer.transform.Find("Visual"), "aswid-local-bat-revert", false);

            Player.m_localPlayer.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_BatForm"), true);

            ZNetView netView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (netView != null)
                netView.GetZDO().Set("Aswid_IsBatForm", false);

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

            // The rules are cleared only after the regrow finishes, so Update's daylight check
            // does not fire again mid-revert.
            IsTransformed = false;
            activeRules = null;
            isTransformingSequence = false;
        }

        /// <summary>
        /// Toggles mist form. It needs progression state 7 or more and is refused during any form
        /// animation or bat form.
        /// </summary>
        private void TryToggleMistForm()
        {
            if (BossProgressionManager.GetCurrentProgressionState() < 7) return;

            if (isTransformingSequence) return;
            if (IsTransformed) return;

            if (Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm")))
            {
                RunFormRoutine(RevertMistFormRoutine());
                return;
            }

            RunFormRoutine(TransformIntoMistRoutine());
        }

        /// <summary>
        /// Enters mist: it adds the mist effect and synced flag at once, then attaches a 30%-alpha
        /// clone of the Wraith visual. Over 1 s the player's Visual child shrinks to 1% while the
        /// wraith grows to full size. At the end the player model is hidden.
        /// </summary>
        private IEnumerator TransformIntoMistRoutine()
        {
            isTransformingSequence = true;

            GameObject deathVfx = PrefabManager.Cache.GetPrefab<GameObject>("vfx_wraith_death");
            if (deathVfx != null) UnityEngine.Object.Instantiate(deathVfx, Player.m_localPlayer.transform.position, Quaternion.identity);

            Player.m_localPlayer.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm"), true);

            ZNetView netView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (netView != null)
                netView.GetZDO().Set("Aswid_IsMistForm", true);

            Transform playerVisual = Player.m_localPlayer.transform.Find("Visual");

            GameObject wraithPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Wraith");
            if (wraithPrefab != null)
            {
                GameObject wraithVisual = wraithPrefab.transform.Find("Visual")?.gameObject;
                if (wraithVisual != null)
                {
                    mistTransformation = UnityEngine.Object.Instantiate(wraithVisual, Player.m_localPlayer.transform.position, Player.m_localPlayer.transform.rotation, Player.m_localPlayer.transform);
                    mistTransformation.transform.localPosition = Vector3.zero;
                    // The wraith clone starts at 1% so the cross-scale in the loop below grows it
                    // from nothing.
                    mistTransformation.transform.localScale = Vector3.one * 0.01f;

                    foreach (Renderer renderer in mistTransformation.GetComponentsInChildren<Renderer>())
                    {
                        if (renderer.material != null && renderer.material.HasProperty("_Color"))
                        {
                            Color color = renderer.material.GetColor("_Color");
                            color.a = 0.3f;
                            renderer.material.SetColor("_Color", color);
                        }
                    }
                }
            }

            // Unlike bat form, this scales the player's Visual child and leaves the root, and so
            // the colliders, at full size.
            float elapsed = 0f;
            float duration = 1f;
            while (elapsed < duration)
            {
                float progress = elapsed / duration;
                if (playerVisual != null)
                    playerVisual.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 0.01f, progress);
                if (mistTransformation != null)
                    mistTransformation.transform.localScale = Vector3.Lerp(Vector3.one * 0.01f, Vector3.one, progress);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // The model is hidden only after it has shrunk, so it is not seen popping out of view.
            PlayerVisualHider.Hide(playerVisual, "aswid-local-mist", false);
            if (mistTransformation != null)
                mistTransformation.transform.localScale = Vector3.one;

            isTransformingSequence = false;
            yield return null;
        }

        /// <summary>
        /// Exits mist over 1 s: the player model is shown first and grows from 1% while the wraith
        /// shrinks. Then the wraith is destroyed and the mist effect and synced flag are cleared
        /// last, so the aura's mist multiplier lasts until the end.
        /// </summary>
        private IEnumerator RevertMistFormRoutine()
        {
            isTransformingSequence = true;

            GameObject deathVfx = PrefabManager.Cache.GetPrefab<GameObject>("vfx_wraith_death");
            if (deathVfx != null) UnityEngine.Object.Instantiate(deathVfx, Player.m_localPlayer.transform.position, Quaternion.identity);

            Transform playerVisual = Player.m_localPlayer.transform.Find("Visual");
            // Shown before the regrow starts, so the model is visible while it scales up.
            PlayerVisualHider.Show(playerVisual, "aswid-local-mist-revert", false);

            float elapsed = 0f;
            float duration = 1f;
            while (elapsed < duration)
            {
                float progress = elapsed / duration;
                if (playerVisual != null)
                    playerVisual.localScale = Vector3.Lerp(Vector3.one * 0.01f, Vector3.one, progress);
                if (mistTransformation != null)
                    mistTransformation.transform.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 0.01f, progress);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Snaps to full size because the loop may stop just before progress reaches 1.
            if (playerVisual != null)
                playerVisual.localScale = Vector3.one;

            if (mistTransformation != null)
            {
                UnityEngine.Object.Destroy(mistTransformation);
                mistTransformation = null;
            }

            Player.m_localPlayer.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm"), true);

            ZNetView netView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (netView != null)
                netView.GetZDO().Set("Aswid_IsMistForm", false);

            isTransformingSequence = false;
            yield return null;
        }

        /// <summary>
        /// Tames the hovered creature if it has a Tameable and is not tamed yet and its name
        /// qualifies at the current state. It sets tamed, calls the private Tame method and
        /// commands it to follow the player.
        /// </summary>
        private void TryTameHoverObject(int state)
        {
            GameObject hoverObject = Player.m_localPlayer.GetHoverObject();
            if (hoverObject == null) return;

            Tameable tameable = hoverObject.GetComponentInParent<Tameable>();
            if (tameable == null) return;

            Character hoverChar = tameable.GetComponent<Character>();
            if (hoverChar == null || hoverChar.IsTamed()) return;

            // A lowercase substring match on the object name, so "Boar(Clone)" matches "boar" and
            // any name containing the word passes.
            string mobName = hoverChar.gameObject.name.ToLower();
            bool canTame = false;
            // State thresholds: boar from 2, wolf from 5, lox from 6, asksvin from 8. Any match
            // enables taming.
            if (state >= 2 && mobName.Contains("boar")) canTame = true;
            if (state >= 5 && mobName.Contains("wolf")) canTame = true;
            if (state >= 6 && mobName.Contains("lox")) canTame = true;
            if (state >= 8 && mobName.Contains("asksvin")) canTame = true;

            if (canTame)
            {
                hoverChar.SetTamed(true);
                // Tame is private, so it is called through Traverse; GetValue runs the call.
                Traverse.Create(tameable).Method("Tame").GetValue();
                tameable.Command(Player.m_localPlayer, true);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_tamed"));
            }
        }

        /// <summary>
        /// Starts an eclipse only at state 6 or more, only when it is not night (a missing
        /// environment does not block it), and only when no eclipse is running. A cooldown still
        /// running shows the whole seconds left instead.
        /// </summary>
        private void TryCastEclipse(int state)
        {
            if (state < 6) return;
            if (EnvMan.instance != null && EnvMan.IsNight()) return;
            if (IsEclipseActive) return;

            float cooldown = AswidConfig.EclipseCooldown.Value;
            if (Time.time - lastEclipseTime < cooldown)
            {
                // Truncated to whole seconds. Example: cooldown 600 with 100.7 s elapsed shows
                // 499.
                int remaining = (int)(cooldown - (Time.time - lastEclipseTime));
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_eclipse_cooldown_remaining_s", remaining));
                return;
            }

            StartCoroutine(EclipseRoutine());
        }

        /// <summary>
        /// Plays the cast animation and stops the player from running for the cast time. It then
        /// takes over the clock through EnvMan's debug time, sweeps the day fraction along
        /// EclipseDuskKeys for 4 s, and holds the end of the day for EclipseDuration. After that it
        /// gives the clock back.
        /// </summary>
        private IEnumerator EclipseRoutine()
        {
            IsEclipseActive = true;
            // The cooldown is counted from the start of the cast, not from its end.
            lastEclipseTime = Time.time;

            ZSyncAnimation zanim = Traverse.Create(Player.m_localPlayer).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (zanim != null)
                zanim.SetTrigger("galdr_cast");

            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_eclipse_descends"));

            float castTimer = 0f;
            // SetRun(false) is called every frame because one call would not keep the player from
            // running again.
            while (castTimer < AswidConfig.EclipseCastTime.Value)
            {
                Traverse.Create(Player.m_localPlayer).Method("SetRun", new object[] { false }).GetValue();
                castTimer += Time.deltaTime;
                yield return null;
            }

            try
            {
                if (EnvMan.instance != null)
                {
                    // The debug clock is seeded with the current fraction before debug mode turns
                    // on, so the sky does not jump on the first frame.
                    float from = EnvMan.instance.GetDayFraction();
                    EnvMan.instance.m_debugTime = from;
                    EnvMan.instance.m_debugTimeOfDay = true;

                    // The sweep length is the last key's x, 4 s.
                    float duskSeconds = EclipseDuskKeys[EclipseDuskKeys.Length - 1].x;
                    // Advances by real frame time and stops early if the environment goes away.
                    for (float t = 0f; t < duskSeconds && EnvMan.instance != null; t += Time.deltaTime)
                    {
                        EnvMan.instance.m_debugTime = EclipseDuskFraction(from, t);
                        yield return null;
                    }

                    // Pins the clock at exactly 1 for the hold, since the last sampled frame may
                    // be just short of the end.
                    if (EnvMan.instance != null)
                        EnvMan.instance.m_debugTime = 1f;
                }

                // The clock stays pinned for the whole hold, even if the environment could not be
                // found.
                yield return new WaitForSeconds(AswidConfig.EclipseDuration.Value);
            }
            finally
            {
                // The finally block hands the clock back to the game and clears the active flag.
                if (EnvMan.instance != null)
                    EnvMan.instance.m_debugTimeOfDay = false;
                IsEclipseActive = false;
            }

            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_eclipse_has_ended"));
        }

        /// <summary>
        /// Gates PerformLifeDrain by the configured tick interval and resets the timer after each
        /// drain, so frame overshoot is not carried over.
        /// </summary>
        private void HandleVampiricAura()
        {
            if (!AuraEnabled)
            {
                damageTickTimer = 0f;
                return;
            }

            // The timer is not advanced while the aura is off, so re-enabling it waits a full
            // interval.
            damageTickTimer += Time.deltaTime;
            if (damageTickTimer < AswidConfig.AuraTickInterval.Value)
                return;

            damageTickTimer = 0f;
            PerformLifeDrain();
        }

        /// <summary>
        /// Aura damage multiplier by form: mist 2, bat 1, plain form 0.5. Mist is checked first in
        /// case both effects are present.
        /// </summary>
        private float GetAuraFormMultiplier()
        {
            SEMan seMan = Player.m_localPlayer.GetSEMan();
            if (seMan.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_MistForm")))
                return 2f;
            if (seMan.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_BatForm")))
                return 1f;
            return 0.5f;
        }

        /// <summary>
        /// Damages every valid target in a sphere around the player once per aura tick. The radius
        /// is larger at night if configured so. Non-boss targets at or below the execute threshold
        /// take double their remaining health and are devoured. Errors are logged and do not stop
        /// the frame.
        /// </summary>
        private void PerformLifeDrain()
        {
            if (Player.m_localPlayer == null) return;

            try
            {
                Vector3 playerPos = Player.m_localPlayer.transform.position;
                // The day radius also applies when no environment exists.
                float radius = AswidConfig.AuraRadiusDay.Value;
                if (EnvMan.instance != null && EnvMan.IsNight())
                    radius = AswidConfig.AuraRadiusNight.Value;

                // The overlap query covers the normal, networked and ghost character layers.
                int mask = LayerMask.GetMask("character", "character_net", "character_ghost");
                HashSet<Character> hitTargets = new HashSet<Character>();
                foreach (Collider collider in Physics.OverlapSphere(playerPos, radius, mask))
                {
                    Character target = collider.GetComponentInParent<Character>();
                    // A character with several colliders is hit once because the HashSet Add fails
                    // on repeats. The player, dead and tamed targets are skipped.
                    if (target == null || !hitTargets.Add(target) || target == Player.m_localPlayer || target.IsDead() || target.IsTamed())
                        continue;
                    // Other players are hit only when both sides have PvP on; non-players only
                    // when BaseAI counts them as enemies.
                    if (target.IsPlayer() && !(target.IsPVPEnabled() && Player.m_localPlayer.IsPVPEnabled()))
                        continue;
                    if (!target.IsPlayer() && !BaseAI.IsEnemy(Player.m_localPlayer, target))
                        continue;

                    float maxHealth = target.GetMaxHealth();
                    float health = target.GetHealth();
                    float baseDamage = AswidConfig.AuraBaseDamage.Value;
                    float skillFactor = Player.m_localPlayer.GetSkillFactor(Skills.SkillType.BloodMagic);
                    // Damage equals (base + BloodMagic skill factor × scaling) × form multiplier.
                    // Example: base 5, factor 0.5 and scaling 10 gives 10, which is 5 in plain
                    // form and 20 in mist.
                    float damage = (baseDamage + skillFactor * AswidConfig.AuraBloodMagicScaling.Value) * GetAuraFormMultiplier();

                    // Execute: health above 0 and at or below maxHealth × threshold. Example:
                    // threshold 0.2, max 100, health 15 gives 30 damage, and the devour is
                    // attempted before the hit lands.
                    if (health > 0f && health <= maxHealth * AswidConfig.AuraExecuteThreshold.Value && !target.IsBoss())
                    {
                        damage = health * 2f;
                        TryConsumeMob(target, maxHealth);
                    }

                    HitData hit = new HitData();
                    hit.m_damage.m_damage = damage;
                    hit.m_point = target.GetCenterPoint();
                    hit.m_dir = (target.GetCenterPoint() - playerPos).normalized;
                    hit.m_attacker = Player.m_localPlayer.GetZDOID();
                    target.Damage(hit);
                    SpawnBloodVFX(target);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Aswid] Error in PerformLifeDrain: " + ex);
            }
        }

        /// <summary>
        /// Feeds the local player the food item generated for a killed mob. It respects the devour
        /// switch and a per-victim cooldown. It records discovery, eats through a throwaway
        /// one-slot inventory, and on success gives a message and one point of BloodMagic skill.
        /// </summary>
        public static void TryConsumeMob(Character c, float maxHp)
        {
            if (!DevourEnabled) return;
            if (c == null) return;

            // The cooldown falls back to 5 s if the config entry is absent and is never below 1 s.
            float cooldown = Mathf.Max(AswidConfig.DevourCooldown != null ? AswidConfig.DevourCooldown.Value : 5f, 1f);
            ZDOID victimId = c.GetZDOID();
            if (lastConsumedCorpse.TryGetValue(victimId, out float lastTime) && Time.time - lastTime < cooldown)
                return;

            // Pruning runs at most once per cooldown window, even when called on every execute.
            SweepConsumedCorpses(cooldown);

            // Instantiated mobs carry "(Clone)" in their name; stripping it gives the prefab name
            // used as the item key.
            string mobName = c.name.Replace("(Clone)", "").Trim();
            string foodName = "AswidFood_" + mobName;
            GameObject foodPrefab = ItemManager.Instance.GetItem(foodName)?.ItemPrefab;
            if (foodPrefab == null)
                foodPrefab = PrefabManager.Cache.GetPrefab<GameObject>(foodName);
            if (foodPrefab == null)
            {
                Jotunn.Logger.LogDebug("[Aswid] '" + mobName + "' has no '" + foodName + "' to drink - not edible.");
                return;
            }

            ItemDrop itemDrop = foodPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null) return;

            // Adds the item to the private known-materials set so it is treated as discovered.
            HashSet<string> knownMaterial = Traverse.Create(Player.m_localPlayer).Field("m_knownMaterial").GetValue<HashSet<string>>();
            if (knownMaterial != null)
                knownMaterial.Add(itemDrop.m_itemData.m_shared.m_name);

            // A throwaway 1×1 inventory is used only to build an ItemData that EatFood will take.
            ItemDrop.ItemData item = new Inventory("AswidStomach", null, 1, 1).AddItem(foodPrefab.name, 1, 1, 0, 0L, "", false, false);
            if (item == null)
            {
                Jotunn.Logger.LogWarning("[Aswid] Failed to add '" + foodName + "' to the virtual inventory.");
                return;
            }

            // The time is recorded before eating, so even a failed meal starts the victim's
            // cooldown.
            lastConsumedCorpse[victimId] = Time.time;
            // The flag is raised only around EatFood and lowered right after.
            BypassAswidFoodCheck = true;
            bool eaten = Player.m_localPlayer.EatFood(item);
            BypassAswidFoodCheck = false;

            // A failed meal, usually from full food slots, shows the game's "no more" message and
            // gives no skill.
            if (eaten)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_vae_victis"));
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_consumed " + item.m_shared.m_name);
                Player.m_localPlayer.RaiseSkill(Skills.SkillType.BloodMagic, 1f);
                return;
            }

            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_nomore");
        }

        /// <summary>
        /// Removes devour records older than the window, at most once per window. Keys are
        /// collected first and removed afterward, because the dictionary cannot change during
        /// enumeration.
        /// </summary>
        private static void SweepConsumedCorpses(float window)
        {
            // Between passes the map can grow, but entries still inside the window are kept
            // anyway.
            if (Time.time - lastCorpseSweep < window) return;
            lastCorpseSweep = Time.time;
            if (lastConsumedCorpse.Count == 0) return;

            List<ZDOID> expired = null;
            foreach (var kvp in lastConsumedCorpse)
            {
                // An entry expires when its age is at least the window. Example: window 5 and age
                // 5.0 is removed.
                if (!(Time.time - kvp.Value < window))
                {
                    if (expired == null)
                        expired = new List<ZDOID>();
                    expired.Add(kvp.Key);
                }
            }

            if (expired == null) return;

            foreach (ZDOID id in expired)
                lastConsumedCorpse.Remove(id);
        }

        /// <summary>
        /// Spawns the game's blood hit VFX at the target's center; a missing prefab or an exception
        /// only skips the effect.
        /// </summary>
        private static void SpawnBloodVFX(Character target)
        {
            try
            {
                GameObject bloodVfx = PrefabManager.Cache.GetPrefab<GameObject>("vfx_BloodHit");
                if (bloodVfx != null)
                    UnityEngine.Object.Instantiate(bloodVfx, target.GetCenterPoint(), Quaternion.identity);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[Aswid] Error in SpawnBloodVFX: " + ex);
            }
        }

        /// <summary>
        /// Runs once per second. It purges spectral claws, publishes the progression state on the
        /// player's ZDO for other clients, and refreshes SE_AswidStats, adding it on the first run
        /// and updating it with the state after that.
        /// </summary>
        private void UpdateAswidState()
        {
            // Purges spectral claws every second as well as when the race goes inactive.
            AswidSpectralClaw.PurgeAll(Player.m_localPlayer);

            int state = BossProgressionManager.GetCurrentProgressionState();
            AswidProgression.GetRules(state);

            ZNetView netView = Player.m_localPlayer.GetComponent<ZNetView>();
            // Writes only when the view is valid, so the state is not synced before the network
            // object exists.
            if (netView != null && netView.IsValid())
                netView.GetZDO().Set("RacesOfValheim_AswidState", state);

            int statsHash = StringExtensionMethods.GetStableHashCode("SE_AswidStats");
            SE_AswidStats stats = Player.m_localPlayer.GetSEMan().GetStatusEffect(statsHash) as SE_AswidStats;
            // On the tick that adds the stats effect, UpdateStats is not called; the next tick a
            // second later updates it.
            if (stats != null)
            {
                stats.UpdateStats(state);
                return;
            }

            Player.m_localPlayer.GetSEMan().AddStatusEffect(statsHash, true);
        }

        /// <summary>
        /// A player is Aswid only when its custom data has the key "Race" with the exact value
        /// "Aswid"; no local player means false.
        /// </summary>
        public static bool IsAswid()
        {
            return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey("Race") && Player.m_localPlayer.m_customData["Race"] == "Aswid";
        }
    }
}
