using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RacesOfValheim
{
    public static class SkeletonProgression
    {
        public const string BaseModel = "Skeleton";
        public const string PoisonModel = "Skeleton_Poison";
        public const string FireModel = "Skeleton_Hildir";
        public const string SummonPrefabName = "SkeletonThrall_Melee";

        public static readonly UnityEngine.Vector3 FireModelScale = UnityEngine.Vector3.one;
        public static readonly UnityEngine.Vector3 FaderScale = UnityEngine.Vector3.one * 1.15f;

        public static float GetMaxHealthBonus(int state)
        {
            if (state == 0) return 0f;
            if (state == 1) return 25f;
            if (state == 2) return 45f;
            if (state == 3) return 65f;
            if (state == 4) return 90f;
            if (state == 5) return 125f;
            if (state == 6) return 165f;
            if (state == 7) return 215f;
            if (state >= 8) return 275f;
            return 25f;
        }

        /// <summary>
        /// The base model is always available, the poison model from state 2 and the fire model
        /// from state 5. For example, state 2 returns two entries and state 6 returns three.
        /// </summary>
        public static System.Collections.Generic.List<string> UnlockedModels(int state)
        {
            var models = new System.Collections.Generic.List<string> { BaseModel };
            if (state >= 2) models.Add(PoisonModel);
            if (state >= 5) models.Add(FireModel);
            return models;
        }

        /// <summary>
        /// A stored look is used only while it is unlocked. Otherwise the state's default model
        /// from GetRules applies: at state 3 a requested FireModel falls back to PoisonModel.
        /// </summary>
        public static string ResolveModel(int state, string look)
        {
            if (!string.IsNullOrEmpty(look) && UnlockedModels(state).Contains(look)) return look;
            return GetRules(state).ModelPrefab;
        }

        public static SkeletonRules GetRules(int state)
        {
            // Starts from the state-0 baseline. Each later block below only runs once the state
            // reaches its threshold.
            SkeletonRules rules = new SkeletonRules
            {
                LifestealPercent = 0f,
                EnhancedRegen = false,
                PoisonImmunity = false,
                PoisonAttacks = false,
                AutoResurrect = false,
                SummonOnKill = false,
                MaxSummons = 0,
                SummonPrefab = "",
                AutoStunFirstHit = false,
                FireAura = false,
                ModelPrefab = BaseModel,
                ScaleMultiplier = UnityEngine.Vector3.one
            };

            // Tiers stack: every block whose threshold is met runs in order, so later tiers
            // overwrite lifesteal, model, scale and summon cap. For example, state 5 ends with
            // 0.20 lifesteal, the fire model, poison immunity, first-hit stun, poison attacks,
            // fire aura and enhanced regen.
            if (state >= 2)
            {
                rules.ModelPrefab = PoisonModel;
                rules.PoisonImmunity = true;
                rules.LifestealPercent = 0.05f;
            }
            if (state >= 3)
            {
                rules.LifestealPercent = 0.10f;
                rules.AutoStunFirstHit = true;
            }
            if (state >= 4)
            {
                rules.LifestealPercent = 0.15f;
                rules.PoisonAttacks = true;
            }
            if (state >= 5)
            {
                rules.LifestealPercent = 0.20f;
                rules.ModelPrefab = FireModel;
                rules.ScaleMultiplier = FireModelScale;
                rules.FireAura = true;
                rules.EnhancedRegen = true;
            }
            if (state >= 6)
            {
                rules.LifestealPercent = 0.25f;
                rules.AutoResurrect = true;
            }
            if (state >= 7)
            {
                rules.LifestealPercent = 0.30f;
                rules.SummonOnKill = true;
                rules.MaxSummons = 3;
                rules.SummonPrefab = SummonPrefabName;
            }
            // Only the top tier changes the scale. The player is grown to 1.15 on every axis, and
            // Update writes that to the player's transform.
            if (state >= 8)
            {
                rules.LifestealPercent = 0.35f;
                rules.MaxSummons = 5;
                rules.ScaleMultiplier = FaderScale;
            }

            return rules;
        }

        /// <summary>
        /// A value snapshot of everything a progression state grants. It is rebuilt by GetRules on
        /// each call, so changing a copy never affects other callers.
        /// </summary>
        public struct SkeletonRules
        {
            public float LifestealPercent;
            public bool EnhancedRegen;
            public bool PoisonImmunity;
            public bool PoisonAttacks;
            public bool AutoResurrect;
            public bool SummonOnKill;
            public int MaxSummons;
            public string SummonPrefab;
            public bool AutoStunFirstHit;
            public bool FireAura;
            public string ModelPrefab;
            public UnityEngine.Vector3 ScaleMultiplier;
        }
    }

    public class SkeletonRace : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last SkeletonRace component to wake is the one this points to.
        /// </summary>
        public static SkeletonRace Instance;
        /// <summary>
        /// Holds the status effect object as Jotunn wraps it after registration, not necessarily
        /// the instance created locally.
        /// </summary>
        public static SE_SkeletonStats skeletonStatsSE;

        private void Awake()
        {
            Instance = this;
        }
        /// <summary>
        /// Registers the bone pile, the ship and three status effects. The stats and raise-dead
        /// effects are named so that the hashes in StatsEffectHash and RaiseDeadEffectHash match
        /// them, and Update and SetRaiseDeadIcon find them through those hashes.
        /// </summary>
        public void CreateModAssets()
        {
            SkeletonBonePile.Register();
            BoneShip.Register();
            SE_SkeletonStats skelSE = UnityEngine.ScriptableObject.CreateInstance<SE_SkeletonStats>();
            skelSE.name = "SE_SkeletonStats";
            skelSE.m_name = "$rov_se_skeleton_stats_name";
            // The stats icon is taken from the trophy item's first icon. If the prefab is missing
            // or has no icons, the effect keeps no icon rather than failing.
            var trophySkelPrefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<ItemDrop>("TrophySkeleton")?.gameObject;
            if (trophySkelPrefab != null)
            {
                ItemDrop trophySkelDrop = trophySkelPrefab.GetComponent<ItemDrop>();
                if (trophySkelDrop != null && trophySkelDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    skelSE.m_icon = trophySkelDrop.m_itemData.m_shared.m_icons[0];
                }
            }
            var customSE = new Jotunn.Entities.CustomStatusEffect(skelSE, false);
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(customSE);
            skeletonStatsSE = customSE.StatusEffect as SE_SkeletonStats;

            SE_SkeletonResurrectCooldown resCD = UnityEngine.ScriptableObject.CreateInstance<SE_SkeletonResurrectCooldown>();
            resCD.name = "SE_SkeletonResurrectCooldown";
            var customCD = new Jotunn.Entities.CustomStatusEffect(resCD, false);
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(customCD);

            StatusEffect raiseDeadSE = UnityEngine.ScriptableObject.CreateInstance<StatusEffect>();
            raiseDeadSE.name = RaiseDeadEffectName;
            raiseDeadSE.m_name = "$rov_se_skeleton_raisedead_name";
            raiseDeadSE.m_tooltip = "$rov_se_skeleton_raisedead_tooltip";
            // The icon comes from the staff item and falls back to the trophy. If both are missing
            // it stays null.
            raiseDeadSE.m_icon = Jotunn.Managers.PrefabManager.Cache.GetPrefab<ItemDrop>("StaffSkeleton")?.m_itemData.GetIcon()
                              ?? Jotunn.Managers.PrefabManager.Cache.GetPrefab<ItemDrop>("TrophySkeleton")?.m_itemData.GetIcon();
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(raiseDeadSE, false));
        }
        /// <summary>
        /// The flag is stored as the absence of SummonOffKey in the player's custom data, so
        /// summoning defaults to on. With no local player or no custom data, the getter reports on
        /// and the setter does nothing.
        /// </summary>
        public static bool SummonOnKillEnabled
        {
            get
            {
                Player player = Player.m_localPlayer;
                return player == null || player.m_customData == null || !player.m_customData.ContainsKey(SummonOffKey);
            }
            set
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.m_customData == null) return;
                // Turning it on removes the key and turning it off writes any value. Only whether
                // the key exists is ever read.
                if (value) player.m_customData.Remove(SummonOffKey);
                else player.m_customData[SummonOffKey] = "1";
            }
        }

        /// <summary>
        /// Runs every frame from Update. A key press below state 7 only shows the locked message
        /// and leaves the stored flag untouched.
        /// </summary>
        private static void TickSummonToggle(Player player, SkeletonProgression.SkeletonRules rules)
        {
            if (RaceInput.Allowed && RaceInput.IsDownIgnoringHeldKeys(SkeletonConfig.SummonToggleKey.Value))
            {
                if (!rules.SummonOnKill)
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skeleton_summon_locked"));
                }
                else
                {
                    // The message is chosen after the toggle, so it reports the new setting.
                    SummonOnKillEnabled = !SummonOnKillEnabled;
                    player.Message(MessageHud.MessageType.Center, ModText.Get(SummonOnKillEnabled ? "rov_msg_skeleton_summon_on" : "rov_msg_skeleton_summon_off"));
                }
            }

            // The icon is shown only when summoning is unlocked, switched on and enabled in
            // config. Turning any of the three off removes the icon on the same frame.
            bool wanted = rules.SummonOnKill && SummonOnKillEnabled;
            SetRaiseDeadIcon(player, wanted && SkeletonConfig.RaiseDeadIcon.Value);
        }

        /// <summary>
        /// Adds or removes the icon only when the current state differs, so calling this every
        /// frame does not re-add the effect each time.
        /// </summary>
        private static void SetRaiseDeadIcon(Player player, bool on)
        {
            SEMan seman = player.GetSEMan();
            bool has = seman.HaveStatusEffect(RaiseDeadEffectHash);
            if (on && !has) seman.AddStatusEffect(RaiseDeadEffectHash, true, 0, 0f, (short)-1);
            else if (!on && has) seman.RemoveStatusEffect(RaiseDeadEffectHash, true);
        }

        /// <summary>
        /// The race is read from the local player's custom data. A missing key or any other value
        /// counts as not skeleton.
        /// </summary>
        public static bool IsSkeleton()
        {
            return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey("Race") && Player.m_localPlayer.m_customData["Race"] == "Skeleton";
        }
        public static float GetStandInStamina(int state)
        {
            List<ItemDrop.ItemData> foods = GetBestRealFoods(state);
            float total = 0f;
            if (foods != null)
            {
                foreach (var f in foods) total += f.m_shared.m_foodStamina;
            }
            return total;
        }
        /// <summary>
        /// One cached meal set per state. States are clamped to 1..8 before indexing, so slot 0 is
        /// never used.
        /// </summary>
        private static List<ItemDrop.ItemData>[] cachedRealFoods = new List<ItemDrop.ItemData>[9];

        /// <summary>
        /// Chooses three consumables whose summed health is closest to the state's bonus, then
        /// rescales copies of them to hit it exactly. Results are cached per state. The early
        /// returns below store nothing, and a null result fails the cache check, so both cases are
        /// recomputed on later calls.
        /// </summary>
        private static List<ItemDrop.ItemData> GetBestRealFoods(int state)
        {
            // State 0 is treated as state 1, so even the weakest skeleton gets the 25 health meal
            // set.
            if (state < BossProgressionManager.MinState) state = BossProgressionManager.MinState;
            if (state > BossProgressionManager.MaxState) state = BossProgressionManager.MaxState;
            if (cachedRealFoods[state] != null) return cachedRealFoods[state];

            // Called before the item database exists, this returns null without caching, so the
            // next call can try again.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return null;

            float required = SkeletonProgression.GetMaxHealthBonus(state);
            var foodPool = new List<ItemDrop.ItemData>();

            foreach (var item in ObjectDB.instance.m_items)
            {
                ItemDrop d = item.GetComponent<ItemDrop>();
                if (d != null && d.m_itemData != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && d.m_itemData.m_shared.m_food > 0f)
                {
                    foodPool.Add(d.m_itemData);
                }
            }

            // Three distinct slots are needed for the fixed-set search. The triple loop also
            // assumes a usable pool.
            if (foodPool.Count < 3) return null;

            float bestDiff = float.MaxValue;
            float bestRegen = -1f;
            List<ItemDrop.ItemData> bestCombination = null;

            // At the top state, three specific meals are looked for by substring in either the
            // display name or the drop prefab name. The search only runs if all three are found.
            if (state == 8)
            {
                ItemDrop.ItemData tail = null;
                ItemDrop.ItemData meat = null;
                ItemDrop.ItemData pie = null;
                foreach (var food in foodPool)
                {
                    string n = food.m_shared.m_name.ToLower();
                    string p = food.m_dropPrefab != null ? food.m_dropPrefab.name.ToLower() : "";
                    // Each food fills at most one slot because of continue, and the first match
                    // per slot wins.
                    if (tail == null && ((n.Contains("asksvin") && n.Contains("tail")) || (p.Contains("asksvin") && p.Contains("tail")))) { tail = food; continue; }
                    if (meat == null && ((n.Contains("mashed") && n.Contains("meat")) || (p.Contains("mashed") && p.Contains("meat")))) { meat = food; continue; }
                    if (pie == null && ((n.Contains("piquant") && n.Contains("pie")) || (p.Contains("piquant") && p.Contains("pie")))) { pie = food; continue; }
                }
                if (tail != null && meat != null && pie != null)
                {
                    bestCombination = new List<ItemDrop.ItemData> { tail.Clone(), meat.Clone(), pie.Clone() };
                }
            }

            if (bestCombination == null)
            {
                // Tries every multiset of three foods, with j starting at i and k at j. The same
                // food may appear two or three times and each unordered triple is checked once.
                for (int i = 0; i < foodPool.Count; i++)
                {
                    for (int j = i; j < foodPool.Count; j++)
                    {
                        for (int k = j; k < foodPool.Count; k++)
                        {
                            var f1 = foodPool[i];
                            var f2 = foodPool[j];
                            var f3 = foodPool[k];
                            float sum = f1.m_shared.m_food + f2.m_shared.m_food + f3.m_shared.m_food;
                            float regenSum = f1.m_shared.m_foodRegen + f2.m_shared.m_foodRegen + f3.m_shared.m_foodRegen;
                            float diff = Mathf.Abs(sum - required);

                            // A closer total wins. A total within 0.1 of the best difference wins
                            // too if it gives more regen. For example, with 45 required, a 44 sum
                            // and a 46 sum both differ by 1, so the one with higher regen is kept.
                            if (diff < bestDiff || (Mathf.Abs(diff - bestDiff) < 0.1f && regenSum > bestRegen))
                            {
                                bestDiff = diff;
                                bestRegen = regenSum;
                                bestCombination = new List<ItemDrop.ItemData> { f1.Clone(), f2.Clone(), f3.Clone() };
                            }
                        }
                    }
                }
            }

            // Rescales so the three health values add up exactly to the required bonus. For
            // example, a 40 total against 45 required gives a ratio of 1.125, and each meal's
            // health is multiplied by that.
            if (bestCombination != null)
            {
                float currentSum = 0f;
                foreach (var f in bestCombination) currentSum += f.m_shared.m_food;
                float ratio = currentSum > 0 ? (required / currentSum) : 1f;
                foreach (var f in bestCombination)
                {
                    f.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f.m_shared, null);
                    f.m_shared.m_food = f.m_shared.m_food * ratio;
                    f.m_shared.m_foodEitr = 0f;
                    f.m_shared.m_foodBurnTime = 999999f;
                }
            }

            cachedRealFoods[state] = bestCombination;
            return bestCombination;
        }
        /// <summary>
        /// Holds the head flame's own state across frames. Apply is called with true or false every
        /// frame to show or hide it.
        /// </summary>
        private readonly SkeletonVisuals.HeadFlame headFlame = new SkeletonVisuals.HeadFlame();

        private static readonly int RaiseDeadEffectHash = "SE_SkeletonRaiseDead".GetStableHashCode();
        /// <summary>
        /// Time of the last aura damage tick. Starting at 0 means the first tick fires once game
        /// time reaches the configured interval.
        /// </summary>
        private float lastAuraTime = 0f;
        /// <summary>
        /// Holds the spawned aura effect between frames, passed by ref so EnsureFireAura can create
        /// it or clear it.
        /// </summary>
        private UnityEngine.GameObject fireAuraVFX = null;
        private const string RaiseDeadEffectName = "SE_SkeletonRaiseDead";
        /// <summary>
        /// Custom-data key whose presence means summon-on-kill is switched off. See
        /// SummonOnKillEnabled.
        /// </summary>
        private const string SummonOffKey = "RacesOfValheim_SkeletonSummonOff";

        private static readonly int StatsEffectHash = "SE_SkeletonStats".GetStableHashCode();
        /// <summary>
        /// Set when Update gave the player the skeleton's scale, so only that scale is undone.
        /// </summary>
        private bool skeletonScaled;

        private void Update()
        {
            if (Player.m_localPlayer == null) return;

            // For other races or a dead player, every skeleton change is undone: aura, head flame,
            // jaw, icon and a scale the skeleton set. Nothing else runs that frame.
            if (!IsSkeleton() || Player.m_localPlayer.IsDead())
            {
                SkeletonVisuals.EnsureFireAura(Player.m_localPlayer, false, ref fireAuraVFX);
                headFlame.Apply(Player.m_localPlayer, false);
                RestoreJawBone();
                SetRaiseDeadIcon(Player.m_localPlayer, false);
                if (skeletonScaled)
                {
                    Player.m_localPlayer.transform.localScale = UnityEngine.Vector3.one;
                    skeletonScaled = false;
                }
                return;
            }

            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile != null)
            {
                Traverse hairTraverse = Traverse.Create(profile).Field("m_hairItem");
                Traverse beardTraverse = Traverse.Create(profile).Field("m_beardItem");
                
                // Skeletons have no hair or beard. When either is set, both are cleared in the
                // profile, on the player and in the visual equipment, through fields reached by
                // Traverse. The check keeps this from repeating once they are empty.
                if (!string.IsNullOrEmpty(hairTraverse.GetValue<string>()) || !string.IsNullOrEmpty(beardTraverse.GetValue<string>()))
                {
                    hairTraverse.SetValue("");
                    beardTraverse.SetValue("");

                    Traverse.Create(Player.m_localPlayer).Field("m_hairItem").SetValue("");
                    Traverse.Create(Player.m_localPlayer).Field("m_beardItem").SetValue("");
                    
                    VisEquipment vis = Player.m_localPlayer.GetComponent<VisEquipment>();
                    if (vis != null)
                    {
                        vis.SetHairItem(0);
                        vis.SetBeardItem(0);
                    }
                }
            }

            // Re-adds the stats effect whenever it is missing, so it comes back after anything
            // removes it.
            if (!Player.m_localPlayer.GetSEMan().HaveStatusEffect(StatsEffectHash))
            {
                Player.m_localPlayer.GetSEMan().AddStatusEffect(StatsEffectHash, true, 0, 0f, (short)-1);
            }

            int currentState = BossProgressionManager.GetCurrentProgressionState();
            SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(currentState);

            TickSummonToggle(Player.m_localPlayer, rules);

            VisEquipment visEq = Player.m_localPlayer.GetComponent<VisEquipment>();
            if (visEq != null)
            {
                SkeletonVisuals.PublishShowHelmet(Player.m_localPlayer);
                if (SkeletonConfig.BodyModelEnabled.Value) SkeletonVisuals.FitHelmet(Player.m_localPlayer, visEq, SkeletonConfig.ShowHelmet.Value);

                // Armour pieces on chest, legs and shoulders are forced to 1.05 scale. The check
                // skips pieces already within 0.01 of that, so the transform is not rewritten
                // every frame.
                string[] itemListTraverses = { "m_chestItemInstances", "m_legItemInstances", "m_shoulderItemInstances" };
                foreach (var name in itemListTraverses)
                {
                    List<GameObject> items = Traverse.Create(visEq).Field(name).GetValue<List<GameObject>>();
                    if (items != null)
                    {
                        foreach (GameObject item in items)
                        {
                            if (item != null && Mathf.Abs(item.transform.localScale.x - 1.05f) > 0.01f)
                            {
                                item.transform.localScale = new Vector3(1.05f, 1.05f, 1.05f);
                            }
                        }
                    }
                }
            }

            RestoreJawBone();

            // The player's whole transform takes the tier scale: 1 until state 8, then 1.15.
            Vector3 targetScale = rules.ScaleMultiplier;
            if (Player.m_localPlayer.transform.localScale != targetScale)
            {
                Player.m_localPlayer.transform.localScale = targetScale;
                skeletonScaled = true;
            }

            var znetView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (znetView != null && znetView.IsValid())
            {
                // Publishes the state and chosen look on the player's ZDO so other clients can
                // show the right model. The look is written only when it changed, and a missing
                // look is stored as an empty string.
                znetView.GetZDO().Set("RacesOfValheim_SkeletonState", currentState);
                Player.m_localPlayer.m_customData.TryGetValue("SkeletonLook", out var look);
                look = look ?? "";
                if (znetView.GetZDO().GetString("RacesOfValheim_SkeletonLook", "") != look) znetView.GetZDO().Set("RacesOfValheim_SkeletonLook", look);
            }

            List<Player.Food> foodList = Player.m_localPlayer.GetFoods();
            bool hasMockFoods = false;
            
            // With mortal food allowed, real meals work as normal, and only entries whose timer
            // has run out are dropped.
            if (SkeletonConfig.EatsMortalFood.Value)
            {
                foodList.RemoveAll(f => f.m_time <= 0f);
            }
            else
            {
                if (foodList.Count != 3)
                {
                    hasMockFoods = true;
                }
                else
                {
                    // Timers on accepted meals are pinned to 0 on every frame they pass the count
                    // check.
                    foreach (var food in foodList) food.m_time = 0f;

                    float expected = 0f;
                    List<ItemDrop.ItemData> realFoods = GetBestRealFoods(currentState);
                    if (realFoods != null) foreach (var f in realFoods) expected += f.m_shared.m_food;

                    float current = 0f;
                    foreach (var food in foodList)
                    {
                        if (food.m_item != null && food.m_item.m_shared != null) current += food.m_item.m_shared.m_food;
                    }

                    if (Mathf.Abs(current - expected) > 1.0f) hasMockFoods = true;
                }
            }

            if (hasMockFoods)
            {
                Player.m_localPlayer.ClearFood();
                List<ItemDrop.ItemData> realFoods = GetBestRealFoods(currentState);
                if (realFoods != null)
                {
                    foreach (var f in realFoods)
                    {
                        Player.Food mockFood = new Player.Food();
                        mockFood.m_name = f.m_dropPrefab != null ? f.m_dropPrefab.name : "";
                        mockFood.m_item = f;
                        mockFood.m_health = f.m_shared.m_food;
                        mockFood.m_stamina = f.m_shared.m_foodStamina;
                        mockFood.m_eitr = f.m_shared.m_foodEitr;
                        mockFood.m_time = 0f;
                        foodList.Add(mockFood);
                    }
                }
            }

            // Each frame adds deltaTime times the configured bonus to the player's food regen
            // timer, on top of anything else that moves it. For example, a bonus of 0.5 and a 0.02
            // s frame adds 0.01.
            if (rules.EnhancedRegen)
            {
                float currentTimer = Traverse.Create(Player.m_localPlayer).Field("m_foodRegenTimer").GetValue<float>();
                Traverse.Create(Player.m_localPlayer).Field("m_foodRegenTimer").SetValue(currentTimer + UnityEngine.Time.deltaTime * SkeletonConfig.EnhancedRegenTickSpeedBonus.Value);
            }

            // The head flame needs its config switch, the body model option and the fire model
            // actually shown, not merely unlocked.
            bool headFireActive = SkeletonConfig.HeadFireVFXEnabled.Value
                && SkeletonConfig.BodyModelEnabled.Value
                && SkeletonVisuals.GetModel(Player.m_localPlayer, currentState) == SkeletonProgression.FireModel;
            headFlame.Apply(Player.m_localPlayer, headFireActive);

            if (rules.FireAura)
            {
                SkeletonVisuals.EnsureFireAura(Player.m_localPlayer, true, ref fireAuraVFX);
                // Damage is applied at most once per configured interval. The visual effect is
                // kept up on every frame that the aura rule is active.
                if (UnityEngine.Time.time - lastAuraTime >= SkeletonConfig.FireAuraTickInterval.Value)
                {
                    ApplyFireAura();
                    lastAuraTime = UnityEngine.Time.time;
                }
            }
            else
            {
                SkeletonVisuals.EnsureFireAura(Player.m_localPlayer, false, ref fireAuraVFX);
            }
        }

        /// <summary>
        /// Undoes a jaw bone scaled to zero. Only the first bone whose name contains "jaw" is
        /// checked: if it is not at zero scale the loop stops, and if it is, it is reset to one and
        /// the method returns.
        /// </summary>
        private static void RestoreJawBone()
        {
            VisEquipment vis = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            if (vis == null || vis.m_bodyModel == null || vis.m_bodyModel.bones == null) return;

            foreach (UnityEngine.Transform t in vis.m_bodyModel.bones)
            {
                if (t == null || !t.name.ToLower().Contains("jaw")) continue;
                if (t.localScale != UnityEngine.Vector3.zero) break;
                t.localScale = UnityEngine.Vector3.one;
                return;
            }
        }

        private void ApplyFireAura()
        {
            if (Player.m_localPlayer == null) return;
            UnityEngine.Vector3 center = Player.m_localPlayer.transform.position;
            float radius = SkeletonConfig.FireAuraRadius.Value;

            // One HitData carries only fire damage, with the player as attacker and no direction,
            // and it is reused for every target in range.
            HitData hit = new HitData();
            hit.m_damage.m_fire = SkeletonConfig.FireAuraDamagePerTick.Value;
            hit.SetAttacker(Player.m_localPlayer);
            hit.m_dir = UnityEngine.Vector3.zero;

            UnityEngine.Collider[] hits = UnityEngine.Physics.OverlapSphere(center, radius);
            int count = 0;
            var damaged = new HashSet<Character>();
            foreach (var hitCollider in hits)
            {
                Character enemy = hitCollider.GetComponentInParent<Character>();
                // A target's Character is found through its parent, and a creature with several
                // colliders inside the sphere is hit only once. The player and non-enemies are skipped.
                if (enemy != null && enemy != Player.m_localPlayer && BaseAI.IsEnemy(Player.m_localPlayer, enemy) && damaged.Add(enemy))
                {
                    enemy.Damage(hit);
                    count++;
                }
            }
        }
    }
    public static class SkeletonRise
    {
        /// <summary>
        /// ZDO key holding the server time, in ticks, when a rise began. It lets other clients
        /// start the same rise.
        /// </summary>
        public const string ZdoKey = "RoV_skelRiseAt";
        /// <summary>
        /// A player is rising while their costume component reports that it is playing. A player
        /// without one is not rising.
        /// </summary>
        public static bool IsRising(Player player)
        {
            if (player == null) return false;
            var c = player.GetComponent<SkeletonRiseCostume>();
            return c != null && c.IsPlaying;
        }
        /// <summary>
        /// Stores the server time on the player's ZDO before playing locally. CheckRemote on other
        /// clients compares against that same tick value.
        /// </summary>
        public static void Begin(Player player)
        {
            if (player == null || ZNet.instance == null) return;
            long ticks = ZNet.instance.GetTime().Ticks;
            var nv = player.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZdoKey, ticks);
            Play(player, ticks);
        }
        /// <summary>
        /// A remote rise older than this many seconds is not played. The fallback length is used
        /// when no rise clip is found, and the maximum caps measured clips.
        /// </summary>
        private const float RemoteLateStartSeconds = 2f;
        private const float FallbackSeconds = 3f;
        private const float MaxSeconds = 6f;
        public static void CheckRemote(Player player)
        {
            if (player == null || ZNet.instance == null) return;
            var nv = player.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            long ticks = nv.GetZDO().GetLong(ZdoKey, 0L);
            if (ticks == 0L) return;

            var existing = player.GetComponent<SkeletonRiseCostume>();
            // A start already handled, played or skipped, has its ticks on the costume component,
            // so each rise is acted on only once per client.
            if (existing != null && existing.StartedTicks == ticks) return;

            double age = (ZNet.instance.GetTime() - new System.DateTime(ticks)).TotalSeconds;
            // A negative age, from clocks out of step, or an age over 2 s is skipped. For example,
            // a player seen 5 s after rising gets no costume, only the marker.
            if (age < 0 || age > RemoteLateStartSeconds)
            {
                // Mark this Begin as seen without playing it, since it started too long ago.
                if (existing == null) existing = player.gameObject.AddComponent<SkeletonRiseCostume>();
                existing.StartedTicks = ticks;
                return;
            }
            Play(player, ticks);
        }
        private static void Play(Player player, long ticks)
        {
            string model = SkeletonVisuals.GetModel(player, SkeletonVisuals.GetProgressionState(player));
            GameObject template = GetTemplate(model);
            if (template == null) return;
            var comp = player.GetComponent<SkeletonRiseCostume>() ?? player.gameObject.AddComponent<SkeletonRiseCostume>();
            comp.StartedTicks = ticks;
            // The duration is the measured clip length for this model, or 3 s if none was
            // recorded.
            comp.Play(template, riseSeconds.TryGetValue(model, out float s) ? s : FallbackSeconds);
        }
        /// <summary>
        /// Clip-name fragments, matched case-insensitively, that mark an animation as a rise.
        /// </summary>
        private static readonly string[] RiseClipWords = { "wake", "rise", "spawn", "getup", "emerge" };
        /// <summary>
        /// Per-model caches of the built costume template and its rise length. A null template is
        /// cached too.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, GameObject> templates = new System.Collections.Generic.Dictionary<string, GameObject>();
        private static readonly System.Collections.Generic.Dictionary<string, float> riseSeconds = new System.Collections.Generic.Dictionary<string, float>();
        private static GameObject GetTemplate(string modelPrefab)
        {
            // The null written below stays cached when the model has no animator, so the warning
            // is logged once per model and later calls return null straight away.
            if (templates.TryGetValue(modelPrefab, out var cached)) return cached;
            templates[modelPrefab] = null;
            var source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(modelPrefab);
            var animator = source != null ? source.GetComponentInChildren<Animator>(true) : null;
            if (animator == null)
            {
                Jotunn.Logger.LogWarning($"[Skeleton] Rise: no animated model on '{modelPrefab}'; the resurrection plays without the rise.");
                return null;
            }

            // The template hangs under an inactive root that persists across scene loads, so the
            // copy never runs or shows until the costume clones it.
            GameObject root = new GameObject("SkeletonRiseTemplate_" + modelPrefab);
            Object.DontDestroyOnLoad(root);
            root.SetActive(false);
            GameObject model = Object.Instantiate(animator.gameObject, root.transform);
            model.name = "model";
            model.transform.localPosition = animator.transform.localPosition;
            model.transform.localRotation = animator.transform.localRotation;
            model.transform.localScale = animator.transform.localScale;
            ModelBorrow.StripBehaviours(model, "Skeleton");
            // DestroyImmediate strips colliders and rigidbodies before the template is returned,
            // so copies made from it on this frame already lack them.
            foreach (var col in model.GetComponentsInChildren<Collider>(true))
                if (col != null) Object.DestroyImmediate(col);
            foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null) Object.DestroyImmediate(rb);

            riseSeconds[modelPrefab] = MeasureRise(animator, modelPrefab);
            templates[modelPrefab] = model;
            return model;
        }
        /// <summary>
        /// Picks the longest clip whose name contains any rise word and clamps its length to 1..6
        /// s. For example, a 7.5 s clip gives 6 and a 0.4 s clip gives 1. With no controller or no
        /// match, it falls back to 3 s.
        /// </summary>
        private static float MeasureRise(Animator animator, string modelPrefab)
        {
            var controller = animator.runtimeAnimatorController;
            if (controller == null) return FallbackSeconds;

            AnimationClip best = null;
            var names = new System.Collections.Generic.List<string>();
            foreach (var clip in controller.animationClips)
            {
                if (clip == null) continue;
                // Every clip name and length is collected for the log line, so the chosen clip can
                // be checked against the others.
                names.Add($"{clip.name} ({clip.length:0.00}s)");
                string lower = clip.name.ToLower();
                foreach (var word in RiseClipWords)
                {
                    if (!lower.Contains(word)) continue;
                    if (best == null || clip.length > best.length) best = clip;
                    break;
                }
            }
            float seconds = best != null ? Mathf.Clamp(best.length, 1f, MaxSeconds) : FallbackSeconds;
            Jotunn.Logger.LogInfo($"[Skeleton] Rise on '{modelPrefab}': clip '{(best != null ? best.name : "none, fallback")}', {seconds:0.00}s. Clips: {string.Join(", ", names.ToArray())}");
            return seconds;
        }
    }
}
