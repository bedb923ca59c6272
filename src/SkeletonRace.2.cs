/*
 * Defines the skeleton race's progression table and applies it at runtime. SkeletonProgression
 * maps a progression state number to a health target, the unlocked looks and a SkeletonRules
 * bundle. SkeletonRace reads the current state every frame in Update and applies those rules to
 * the local player's foods, body and armor scale, hair, regen timer and fire aura, and writes the
 * state and look to the player's ZDO. SkeletonRise stamps a resurrection start time on the ZDO, so
 * the local client and remote clients that see the stamp play a rise animation from a cached,
 * stripped copy of the model. CreateModAssets has to run before Update can add the stats effect by
 * its hash.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RacesOfValheim
{
    /// <summary>
    /// Pure, stateless progression rules for the Skeleton.
    /// </summary>
    public static class SkeletonProgression
    {
        /// <summary>Vanilla skeleton model and its progression reskins.</summary>
        public const string BaseModel = "Skeleton";
        public const string PoisonModel = "Skeleton_Poison";
        public const string FireModel = "Skeleton_Hildir";

        /// <summary>
        /// Placed in SkeletonRules.SummonPrefab from state 7 on; earlier states leave that field
        /// empty.
        /// </summary>
        public const string SummonPrefabName = "SkeletonThrall_Melee";

        /// <summary>
        /// Target max health from food at each progression state. The three best real foods
        /// (manual pick at state 8, otherwise the 3-combination closest to the target) are then
        /// scaled proportionally to land on the target total exactly.
        /// </summary>
        public static float GetMaxHealthBonus(int state)
        {
            // States 1 to 7 add 30 per step on top of 50. Any state of 8 or more returns 275, and
            // a negative state falls to the default and gets 50, the same as state 1.
            switch (state)
            {
                case 0: return 0f;
                case 1: return 50f;
                case 2: return 80f;
                case 3: return 110f;
                case 4: return 140f;
                case 5: return 170f;
                case 6: return 200f;
                case 7: return 230f;
                default: return state >= 8 ? 275f : 50f;
            }
        }

        /// <summary>Models the skeleton may wear at this state.</summary>
        public static List<string> UnlockedModels(int state)
        {
            // The base model is always first and always present, so the list is never empty. State
            // 4 yields Skeleton and Skeleton_Poison, and state 5 or more adds Skeleton_Hildir.
            List<string> list = new List<string> { BaseModel };
            if (state >= 2) list.Add(PoisonModel);
            if (state >= 5) list.Add(FireModel);
            return list;
        }

        /// <summary>
        /// Returns the requested model only when unlocked at this state; anything else falls back to
        /// the state's canonical model, so a stale choice silently resets instead of erroring.
        /// </summary>
        public static string ResolveModel(int state, string look)
        {
            // Example: at state 3 a saved look of Skeleton_Hildir is not in the unlocked list, so
            // the result is GetRules(3).ModelPrefab, the poison model. A null or empty look takes
            // the same fallback.
            if (!string.IsNullOrEmpty(look) && UnlockedModels(state).Contains(look)) return look;
            return GetRules(state).ModelPrefab;
        }

        /// <summary>
        /// Starts from the state-0 defaults and applies, in ascending order, every threshold block
        /// the state reaches. Later blocks overwrite LifestealPercent, ModelPrefab, MaxSummons and
        /// ScaleMultiplier, while flags set earlier stay on. Example: state 4 ends with 15%
        /// lifesteal, poison immunity, first-hit stun and poison attacks on the poison model; state
        /// 8 ends with 35% lifesteal, five summons and FaderScale.
        /// </summary>
        public static SkeletonRules GetRules(int state)
        {
            SkeletonRules r = new SkeletonRules();
            r.LifestealPercent = 0f;
            r.EnhancedRegen = false;
            r.PoisonImmunity = false;
            r.PoisonAttacks = false;
            r.AutoResurrect = false;
            r.SummonOnKill = false;
            r.MaxSummons = 0;
            r.SummonPrefab = "";
            r.AutoStunFirstHit = false;
            r.FireAura = false;
            r.ModelPrefab = BaseModel;
            r.ScaleMultiplier = Vector3.one;
            if (state >= 2)
            {
                r.ModelPrefab = PoisonModel;
                r.LifestealPercent = 0.05f;
                r.PoisonImmunity = true;
            }
            if (state >= 3)
            {
                r.LifestealPercent = 0.1f;
                r.AutoStunFirstHit = true;
            }
            if (state >= 4)
            {
                r.LifestealPercent = 0.15f;
                r.PoisonAttacks = true;
            }
            if (state >= 5)
            {
                r.LifestealPercent = 0.2f;
                r.ModelPrefab = FireModel;
                r.ScaleMultiplier = FireModelScale;
                r.FireAura = true;
                r.EnhancedRegen = true;
            }
            if (state >= 6)
            {
                r.LifestealPercent = 0.25f;
                r.AutoResurrect = true;
            }
            if (state >= 7)
            {
                r.LifestealPercent = 0.3f;
                r.SummonOnKill = true;
                r.MaxSummons = 3;
                r.SummonPrefab = SummonPrefabName;
            }
            if (state >= 8)
            {
                r.LifestealPercent = 0.35f;
                r.MaxSummons = 5;
                r.ScaleMultiplier = FaderScale;
            }
            return r;
        }

        /// <summary>Body scales at the fire state and the final state.</summary>
        public static readonly Vector3 FireModelScale = Vector3.one;
        /// <summary>
        /// Applied from state 8 on in place of FireModelScale; Update writes it straight to the
        /// player's transform localScale.
        /// </summary>
        public static readonly Vector3 FaderScale = Vector3.one * 1.15f;

        /// <summary>
        /// GetRules returns this by value, so each caller gets its own copy and changing it does
        /// not affect later calls.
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
            /// <summary>Vanilla or modded skeleton model to prefer while wearing this body.</summary>
            public string ModelPrefab;
            public Vector3 ScaleMultiplier;
        }
    }

    /// <summary>
    /// Skeleton runtime: registers the skeleton's status effects and keeps the local body's
    /// foods, scale, look and fire aura in step with the progression state.
    /// </summary>
    public class SkeletonRace : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at the last SkeletonRace that woke.
        /// </summary>
        public static SkeletonRace Instance;
        /// <summary>
        /// Holds the registered stats effect once CreateModAssets has run, or null if the
        /// registered effect is not an SE_SkeletonStats.
        /// </summary>
        public static SE_SkeletonStats skeletonStatsSE;

        /// <summary>
        /// Hash of the same name given to the stats effect in CreateModAssets; Update checks for
        /// the effect and adds it through this hash.
        /// </summary>
        private static readonly int StatsEffectHash = "SE_SkeletonStats".GetStableHashCode();
        /// <summary>
        /// Per-state cache of GetBestRealFoods results, indexed by the clamped state 1 to 8, so
        /// slot 0 is never used. Once an entry is filled it stays for the rest of the session.
        /// </summary>
        private static List<ItemDrop.ItemData>[] cachedRealFoods = new List<ItemDrop.ItemData>[9];

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>Registers the skeleton's pieces and its stats and resurrection cooldown effects.</summary>
        public void CreateModAssets()
        {
            SkeletonBonePile.Register();
            BoneShip.Register();

            SE_SkeletonStats stats = ScriptableObject.CreateInstance<SE_SkeletonStats>();
            stats.name = "SE_SkeletonStats";
            stats.m_name = "$rov_se_skeleton_stats_name";
            // The skeleton trophy's first icon doubles as the effect icon. If the prefab or its
            // icons are missing, the effect gets no icon and registration still goes ahead.
            GameObject trophy = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophySkeleton")?.gameObject;
            if (trophy != null)
            {
                ItemDrop trophyDrop = trophy.GetComponent<ItemDrop>();
                if (trophyDrop != null && trophyDrop.m_itemData.m_shared.m_icons.Length != 0)
                {
                    stats.m_icon = trophyDrop.m_itemData.m_shared.m_icons[0];
                }
            }
            CustomStatusEffect statsEffect = new CustomStatusEffect(stats, false);
            ItemManager.Instance.AddStatusEffect(statsEffect);
            skeletonStatsSE = statsEffect.StatusEffect as SE_SkeletonStats;

            // Only the object name is set here; no display name or icon is given to the cooldown
            // effect.
            SE_SkeletonResurrectCooldown cooldown = ScriptableObject.CreateInstance<SE_SkeletonResurrectCooldown>();
            cooldown.name = "SE_SkeletonResurrectCooldown";
            CustomStatusEffect cooldownEffect = new CustomStatusEffect(cooldown, false);
            ItemManager.Instance.AddStatusEffect(cooldownEffect);
        }

        /// <summary>True when the local player's saved race is Skeleton.</summary>
        public static bool IsSkeleton()
        {
            // Needs a local player whose custom data holds a Race entry equal to Skeleton. A
            // missing player, a missing key or any other value gives false.
            return Player.m_localPlayer != null
                && Player.m_localPlayer.m_customData.ContainsKey("Race")
                && Player.m_localPlayer.m_customData["Race"] == "Skeleton";
        }

        /// <summary>Picks the three real foods whose combined max health lands closest to the target.</summary>
        private List<ItemDrop.ItemData> GetBestRealFoods(int state)
        {
            // State is clamped to 1..8, so state 0 shares the state-1 target of 50 and any state
            // above 8 shares the state-8 target.
            if (state < 1) state = 1;
            if (state > 8) state = 8;
            // A cached list is handed out as is. Update both reads these same ItemData objects and
            // places them in the player's foods.
            if (cachedRealFoods[state] != null) return cachedRealFoods[state];
            // Returns without caching while ObjectDB is not ready, so the search runs again on a
            // later call.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return null;

            float target = SkeletonProgression.GetMaxHealthBonus(state);
            List<ItemDrop.ItemData> foods = new List<ItemDrop.ItemData>();
            // Collects every consumable prefab that gives health. With fewer than three such foods
            // no trio exists, and null is returned uncached.
            foreach (GameObject itemPrefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null
                    && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                    && drop.m_itemData.m_shared.m_food > 0f)
                {
                    foods.Add(drop.m_itemData);
                }
            }
            if (foods.Count < 3) return null;

            float bestDiff = float.MaxValue;
            float bestRegen = -1f;
            List<ItemDrop.ItemData> bestCombo = null;

            // The fixed pick is tried at state 8 only. If any of the three foods is not found, the
            // search below runs instead.
            if (state == 8)
            {
                // At the final state prefer a fixed trio: asksvin tail, mashed meat and piquant pie.
                ItemDrop.ItemData tail = null;
                ItemDrop.ItemData mash = null;
                ItemDrop.ItemData pie = null;
                foreach (var f in foods)
                {
                    var name = f.m_shared.m_name.ToLower();
                    var prefab = f.m_dropPrefab != null ? f.m_dropPrefab.name.ToLower() : "";
                    // Matches on the lower-cased display name or drop prefab name. The else-if
                    // chain lets one food fill at most one slot, and the first match for each slot
                    // wins.
                    if (tail == null && ((name.Contains("asksvin") && name.Contains("tail")) || (prefab.Contains("asksvin") && prefab.Contains("tail")))) tail = f;
                    else if (mash == null && ((name.Contains("mashed") && name.Contains("meat")) || (prefab.Contains("mashed") && prefab.Contains("meat")))) mash = f;
                    else if (pie == null && ((name.Contains("piquant") && name.Contains("pie")) || (prefab.Contains("piquant") && prefab.Contains("pie")))) pie = f;
                }
                if (tail != null && mash != null && pie != null)
                {
                    bestCombo = new List<ItemDrop.ItemData> { tail.Clone(), mash.Clone(), pie.Clone() };
                }
            }

            if (bestCombo == null)
            {
            // Tries every trio with repetition allowed, since j starts at i and k at j, so one
            // food may count two or three times. For n foods this is roughly n cubed over six
            // checks, and the cache means it runs once per state.
            for (int i = 0; i < foods.Count; i++)
                {
                    for (int j = i; j < foods.Count; j++)
                    {
                        for (int k = j; k < foods.Count; k++)
                        {
                            ItemDrop.ItemData f1 = foods[i];
                            ItemDrop.ItemData f2 = foods[j];
                            ItemDrop.ItemData f3 = foods[k];

                            float totalHealth = f1.m_shared.m_food + f2.m_shared.m_food + f3.m_shared.m_food;
                            float totalRegen = f1.m_shared.m_foodRegen + f2.m_shared.m_foodRegen + f3.m_shared.m_foodRegen;

                            float diff = Mathf.Abs(totalHealth - target);

                            // A strictly closer sum wins, and a sum within 0.1 of the best
                            // distance wins only with more total regen. Example: with target 80, a
                            // trio summing to 79.95 that comes after one summing to 80.02 replaces
                            // it only if its regen is higher, because their distances differ by
                            // just 0.03.
                            if (diff < bestDiff || (Mathf.Abs(diff - bestDiff) < 0.1f && totalRegen > bestRegen))
                            {
                                bestDiff = diff;
                                bestRegen = totalRegen;
                                // Only the trio that currently wins is cloned, and its shared data
                                // is copied separately below before it is edited.
                                bestCombo = new List<ItemDrop.ItemData> { f1.Clone(), f2.Clone(), f3.Clone() };
                            }
                        }
                    }
                }
            }

            if (bestCombo != null)
            {
                // Scale the three foods proportionally so their combined health lands on the target
                // instead of leaving a remainder.
                float rawSum = 0f;
                foreach (var f in bestCombo) rawSum += f.m_shared.m_food;
                // Example: target 110 with a raw sum of 100 gives scale 1.1, so foods of 40, 35
                // and 25 become 44, 38.5 and 27.5, which add up to exactly 110. A zero raw sum
                // leaves the foods unscaled.
                float scale = rawSum > 0f ? target / rawSum : 1f;

                foreach (var f in bestCombo)
                {
                    // Gives each food its own shallow copy of SharedData through
                    // object.MemberwiseClone before the edits below. The scaled health and the
                    // other changes then land on that copy, not on the SharedData the food held
                    // before.
                    f.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f.m_shared, null);
                    f.m_shared.m_food = f.m_shared.m_food * scale;
                    // Zeroing stamina and eitr and setting a very long burn time means these foods
                    // only add health. The Food entries that Update builds from them also carry
                    // zero stamina and eitr.
                    f.m_shared.m_foodEitr = 0f;
                    f.m_shared.m_foodStamina = 0f;
                    f.m_shared.m_foodBurnTime = 999999f;
                }
            }

            // The state-8 fixed trio is cached in the same way, so it is never rechecked against
            // the search.
            cachedRealFoods[state] = bestCombo;
            return bestCombo;
        }

        // =====================================================================================
        // F8 debug dumps — transform trees, raycast hits and head cosmetics.
        // =====================================================================================

        private readonly SkeletonVisuals.HeadFlame headFlame = new SkeletonVisuals.HeadFlame();

        /// <summary>Logs a transform subtree indented, with each one's active state.</summary>
        private void DumpTransformHierarchy(Transform t, string indent)
        {
            // Recurses depth first and adds two spaces of indent per level. activeSelf shows the
            // object's own flag, not whether a parent hides it.
            if (t == null) return;
            Jotunn.Logger.LogInfo(indent + t.name + " (Active: " + t.gameObject.activeSelf + ")");
            for (int i = 0; i < t.childCount; i++)
            {
                DumpTransformHierarchy(t.GetChild(i), indent + "  ");
            }
        }

        /// <summary>
        /// Logs what the camera is looking at plus the nearest renderer above it.
        /// </summary>
        private void LogRaycastHit()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                Jotunn.Logger.LogInfo("[F8] No camera found for raycast.");
                return;
            }
            // Casts 50 m along the main camera's forward axis and reports only the first collider
            // hit.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f))
            {
                Jotunn.Logger.LogInfo("--- F8 RAYCAST HIT ---");
                Jotunn.Logger.LogInfo(string.Format(
                    "Collider: '{0}' at {1:F2}, distance={2:F2}",
                    hit.collider.gameObject.name, hit.point, hit.distance));
                Jotunn.Logger.LogInfo("Full path: " + GetFullPath(hit.collider.transform));

                // Searches the hit collider's object and its parents for a Renderer, so a collider
                // on a child of a visible mesh still reports that mesh.
                Renderer rend = hit.collider.GetComponentInParent<Renderer>();
                if (rend != null)
                {
                    Jotunn.Logger.LogInfo(string.Format(
                        "Nearest renderer: '{0}' ({1}), enabled={2}, scale={3:F3}",
                        rend.gameObject.name, rend.GetType().Name, rend.enabled, rend.transform.lossyScale));
                }
                Jotunn.Logger.LogInfo("----------------------");
            }
            else
            {
                Jotunn.Logger.LogInfo("[F8] Raycast hit nothing within 50m (cosmetic pieces usually have no collider anyway).");
            }
        }

        /// <summary>
        /// Builds the path from the root down by prepending each parent's name; for example, Head
        /// under Body under Root gives Root/Body/Head.
        /// </summary>
        private static string GetFullPath(Transform t)
        {
            string path = t.name;
            Transform p = t.parent;
            while (p != null)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }
            return path;
        }

        /// <summary>
        /// Logs the hair, beard and helmet instances on the local player's equipment.
        /// </summary>
        private void LogHeadCosmeticsState()
        {
            if (Player.m_localPlayer == null) return;
            VisEquipment vis = Player.m_localPlayer.GetComponent<VisEquipment>();
            if (vis == null) return;

            Jotunn.Logger.LogInfo("--- F8 SKELETON HEAD COSMETICS ---");
            DumpItemInstanceField(vis, "m_hairItemInstance");
            DumpItemInstanceField(vis, "m_beardItemInstance");
            DumpItemInstanceField(vis, "m_helmetItemInstance");
            Jotunn.Logger.LogInfo("----------------------------------");
        }

        private static void DumpItemInstanceField(VisEquipment vis, string fieldName)
        {
            // Reads the named non-public VisEquipment field by name through Harmony's Traverse.
            GameObject go = Traverse.Create(vis).Field(fieldName).GetValue<GameObject>();
            if (go == null)
            {
                Jotunn.Logger.LogInfo("[F8] " + fieldName + ": null (nothing equipped/instantiated).");
                return;
            }
            Jotunn.Logger.LogInfo(string.Format(
                "[F8] {0}: '{1}' active={2} scale={3:F3}",
                fieldName, go.name, go.activeSelf, go.transform.localScale));
            // Passing true includes renderers on inactive children, which shows cosmetics that
            // were hidden by turning parts off.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Jotunn.Logger.LogInfo(string.Format("[F8]   renderer '{0}' ({1}) enabled={2}",
                    r.gameObject.name, r.GetType().Name, r.enabled));
            }
        }

        /// <summary>
        /// Runs every frame for the local player only. If the race is not Skeleton or the player is
        /// dead, it tears down the skeleton visuals and returns. Otherwise it strips hair and
        /// beard, ensures the stats effect, keeps armor and body scale, publishes the state on the
        /// ZDO, holds exactly the chosen three foods, speeds up regen and ticks the fire aura.
        /// </summary>
        private void Update()
        {
            if (Player.m_localPlayer == null) return;

            // This cleanup repeats every frame while the player is not a skeleton or is dead, so
            // the aura, head flame and scale stay off.
            if (!IsSkeleton() || Player.m_localPlayer.IsDead())
            {
                SkeletonVisuals.EnsureFireAura(Player.m_localPlayer, false, ref fireAuraVFX);
                headFlame.Apply(Player.m_localPlayer, false);
                RestoreJawBone();
                // race ended while scaled: do not leave the body resized
                if (Player.m_localPlayer.transform.localScale != Vector3.one)
                {
                    Player.m_localPlayer.transform.localScale = Vector3.one;
                }
                return;
            }

            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile != null)
            {
                var hairTr = Traverse.Create(profile).Field<string>("m_hairItem");
                var beardTr = Traverse.Create(profile).Field<string>("m_beardItem");
                // Writes only while the profile still holds a hair or beard, so after the first
                // clearing pass this block does nothing. The names are cleared on the profile, on
                // the player and on VisEquipment, so the choice is gone from all three.
                if (!string.IsNullOrEmpty(hairTr.Value) || !string.IsNullOrEmpty(beardTr.Value))
                {
                    hairTr.Value = "";
                    beardTr.Value = "";
                    Traverse.Create(Player.m_localPlayer).Field("m_hairItem").SetValue("");
                    Traverse.Create(Player.m_localPlayer).Field("m_beardItem").SetValue("");
                    if (Player.m_localPlayer.GetComponent<VisEquipment>() is VisEquipment vis)
                    {
                        vis.SetHairItem(0);
                        vis.SetBeardItem(0);
                    }
                }
            }

            // Adds the stats effect again whenever it is missing. The lookup by hash only finds it
            // once CreateModAssets has registered it.
            if (!Player.m_localPlayer.GetSEMan().HaveStatusEffect(StatsEffectHash))
            {
                Player.m_localPlayer.GetSEMan().AddStatusEffect(StatsEffectHash, true);
            }

            int state = BossProgressionManager.GetCurrentProgressionState();
            SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(state);
            VisEquipment equipment = Player.m_localPlayer.GetComponent<VisEquipment>();

            if (equipment != null)
            {
                // The helmet is hidden only while the body model option is on; with the option
                // off, the helmet stays visible.
                if (SkeletonConfig.BodyModelEnabled.Value)
                {
                    // hide the helmet piece while the skeleton body model is on
                    SkeletonVisuals.SetEquipmentPieceHidden(
                        Traverse.Create(equipment).Field<GameObject>("m_helmetItemInstance").Value,
                        true);
                }

                // 1.05f scale on armor
                var items = new string[] { "m_chestItemInstances", "m_legItemInstances", "m_shoulderItemInstances" };
                foreach (var f in items)
                {
                    var list = Traverse.Create(equipment).Field<List<GameObject>>(f).Value;
                    if (list != null)
                    {
                        foreach (var go in list)
                        {
                            // The 0.01 tolerance leaves pieces already at 1.05 alone, so only
                            // instances at another scale are rewritten.
                            if (go != null && Mathf.Abs(go.transform.localScale.x - 1.05f) > 0.01f)
                            {
                                go.transform.localScale = new Vector3(1.05f, 1.05f, 1.05f);
                            }
                        }
                    }
                }
            }

            // Runs for skeletons too, after the equipment pass, so a jaw collapsed to zero gets
            // its scale back every frame.
            RestoreJawBone();

            // Before state 8 this is Vector3.one. From state 8 on, the player's whole transform is
            // scaled to FaderScale, 1.15 on each axis.
            Vector3 targetScale = rules.ScaleMultiplier;
            if (Player.m_localPlayer.transform.localScale != targetScale)
            {
                Player.m_localPlayer.transform.localScale = targetScale;
            }

            ZNetView zNetView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                // The state is written to the player's ZDO every frame. The look is written only
                // when it differs from the stored string, and a missing or null SkeletonLook entry
                // is sent as an empty string, so other clients can read both from the networked
                // object.
                zNetView.GetZDO().Set("RacesOfValheim_SkeletonState", state);
                string currentLook = Player.m_localPlayer.m_customData.TryGetValue("SkeletonLook", out string sl) ? sl ?? "" : "";
                if (zNetView.GetZDO().GetString("RacesOfValheim_SkeletonLook", "") != currentLook)
                    zNetView.GetZDO().Set("RacesOfValheim_SkeletonLook", currentLook);
            }

            List<Player.Food> foods = Player.m_localPlayer.GetFoods();
            bool needFix = false;
            // Any count other than three, including an empty list, forces a full rebuild below.
            if (foods.Count != 3)
            {
                needFix = true;
            }
            else
            {
                foreach (Player.Food f in foods)
                {
                    // Keep every skeleton food's timer pinned at zero.
                    f.m_time = 0f;
                }
                // Compares the summed health of the cached trio with the foods actually held. If
                // no trio could be found the target is 0, so three held foods with any health
                // force a rebuild that leaves the food list empty.
                float targetTotalBase = 0f;
                var bests = GetBestRealFoods(state);
                if (bests != null) foreach (var b in bests) targetTotalBase += b.m_shared.m_food;

                float actualTotalBase = 0f;
                foreach (var f in foods) if (f.m_item != null && f.m_item.m_shared != null) actualTotalBase += f.m_item.m_shared.m_food;

                // A gap above 1 health triggers the rebuild; smaller gaps count as a match.
                if (Mathf.Abs(actualTotalBase - targetTotalBase) > 1f)
                {
                    needFix = true;
                }
            }

            if (needFix)
            {
                // The old foods are cleared first. The trio's ItemData objects are then appended
                // to the same list that GetFoods returned, with health taken from the scaled
                // shared data and time set to 0.
                Player.m_localPlayer.ClearFood();
                List<ItemDrop.ItemData> realFoods = GetBestRealFoods(state);
                if (realFoods != null)
                {
                    foreach (ItemDrop.ItemData food in realFoods)
                    {
                        Player.Food item = new Player.Food();
                        // A food with no drop prefab gets an empty name.
                        item.m_name = food.m_dropPrefab != null ? food.m_dropPrefab.name : "";
                        item.m_item = food;
                        item.m_health = food.m_shared.m_food;
                        item.m_stamina = food.m_shared.m_foodStamina;
                        item.m_eitr = food.m_shared.m_foodEitr;
                        item.m_time = 0f;
                        foods.Add(item);
                    }
                }
            }

            if (rules.EnhancedRegen)
            {
                // Reads the player's non-public food regen timer and adds an extra deltaTime times
                // the configured bonus each frame while EnhancedRegen is on, from state 5.
                Traverse tr = Traverse.Create(Player.m_localPlayer).Field("m_foodRegenTimer");
                float currentTimer = tr.GetValue<float>();
                // Advance the regen timer faster by the configured bonus
                tr.SetValue(currentTimer + (Time.deltaTime * SkeletonConfig.EnhancedRegenTickSpeedBonus.Value));
            }

            // The fire skeleton model carries a head flame.
            headFlame.Apply(
                    Player.m_localPlayer,
                    SkeletonConfig.HeadFireVFXEnabled.Value && SkeletonConfig.BodyModelEnabled.Value
                        && SkeletonVisuals.GetModel(Player.m_localPlayer, state) == SkeletonProgression.FireModel);

            // The aura visual is ensured every frame, but damage is dealt at most once per
            // FireAuraTickInterval seconds, timed from lastAuraTime. Example: with an interval of
            // 1 and lastAuraTime at 10.0, the next damage falls on the first frame at or after
            // 11.0.
            if (rules.FireAura)
            {
                SkeletonVisuals.EnsureFireAura(Player.m_localPlayer, true, ref fireAuraVFX);
                if (Time.time - lastAuraTime >= SkeletonConfig.FireAuraTickInterval.Value)
                {
                    ApplyFireAura();
                    lastAuraTime = Time.time;
                }
            }
            else
            {
                SkeletonVisuals.EnsureFireAura(Player.m_localPlayer, false, ref fireAuraVFX);
            }
        }

        /// <summary>
        /// Gives the body's jaw bone its scale back if it was collapsed to zero.
        /// </summary>
        private static void RestoreJawBone()
        {
            // Looks only at the first bone whose lower-cased name contains jaw, and then stops
            // whether or not that bone needed restoring. A jaw at any non-zero scale is left
            // alone.
            VisEquipment vis = (Player.m_localPlayer != null)
                ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            if (vis == null || vis.m_bodyModel == null || vis.m_bodyModel.bones == null) return;
            foreach (Transform bone in vis.m_bodyModel.bones)
            {
                if (bone == null || !bone.name.ToLower().Contains("jaw")) continue;
                if (bone.localScale == Vector3.zero) bone.localScale = Vector3.one;
                break;
            }
        }

        /// <summary>
        /// Time.time of the last aura damage tick. Because it starts at 0, the first tick fires
        /// once Time.time reaches the configured interval.
        /// </summary>
        private float lastAuraTime;
        /// <summary>
        /// Passed by reference to SkeletonVisuals.EnsureFireAura, which may replace the object it
        /// holds.
        /// </summary>
        private GameObject fireAuraVFX;

        /// <summary>
        /// Damages enemies near the skeleton with fire.
        /// </summary>
        private void ApplyFireAura()
        {
            if (Player.m_localPlayer == null) return;

            Vector3 myPos = Player.m_localPlayer.transform.position;
            float auraRadius = SkeletonConfig.FireAuraRadius.Value;
            float auraDamage = SkeletonConfig.FireAuraDamagePerTick.Value;

            // One HitData carrying only fire damage is reused for every target in this tick, with
            // the local player as attacker and no direction.
            HitData hit = new HitData();
            hit.m_damage.m_fire = auraDamage;
            hit.SetAttacker(Player.m_localPlayer);
            hit.m_dir = Vector3.zero;

            // Every collider in the radius is checked. The HashSet stops a character with several
            // colliders from being hit more than once per tick, and the self check and
            // BaseAI.IsEnemy keep out the player and characters that are not hostile.
            Collider[] colliders = Physics.OverlapSphere(myPos, auraRadius);
            int hitCount = 0;
            HashSet<Character> damaged = new HashSet<Character>();
            foreach (var col in colliders)
            {
                // Damages Character in parent (doesn't hurt the skeleton itself)
                Character target = col.GetComponentInParent<Character>();
                if (target != null && target != Player.m_localPlayer && BaseAI.IsEnemy(Player.m_localPlayer, target) && damaged.Add(target))
                {
                    target.Damage(hit);
                    hitCount++;
                }
            }
        }
    }

    /// <summary>
    /// Plays the skeleton's rise animation when it is resurrected, and replays it on remote
    /// clients that see the rise stamp on the player's ZDO.
    /// </summary>
    public static class SkeletonRise
    {
        /// <summary>The world time (ZDO ticks) the current rise began, stored on the player object.</summary>
        public const string ZdoKey = "RoV_skelRiseAt";

        /// <summary>How late a remote client may still start a rise it has just seen.</summary>
        const float RemoteLateStartSeconds = 2f;

        /// <summary>Rise length when no rise clip is found, and the longest rise allowed.</summary>
        const float FallbackSeconds = 3f;
        const float MaxSeconds = 6f;

        /// <summary>
        /// True only while the player carries a SkeletonRiseCostume that reports it is playing.
        /// </summary>
        public static bool IsRising(Player player)
        {
            if (player == null) return false;
            SkeletonRiseCostume rising = player.GetComponent<SkeletonRiseCostume>();
            return rising != null && rising.IsPlaying;
        }

        public static void Begin(Player player)
        {
            if (player == null || ZNet.instance == null) return;
            // The start time is stored as ZNet world-time ticks on the player's ZDO before the
            // rise plays locally, so remote clients can compare it with their own ZNet time in
            // CheckRemote.
            long started = ZNet.instance.GetTime().Ticks;
            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid()) netView.GetZDO().Set(ZdoKey, started);
            Play(player, started);
        }

        /// <summary>Remote clients replay the rise when their Update pass sees the stamp.</summary>
        public static void CheckRemote(Player player)
        {
            if (player == null || ZNet.instance == null) return;
            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;
            long started = netView.GetZDO().GetLong(ZdoKey, 0L);
            // A zero stamp means no rise has been recorded on this player.
            if (started == 0L) return;
            SkeletonRiseCostume existing = player.GetComponent<SkeletonRiseCostume>();
            // Each stamp is handled once. The costume records the ticks it last played or skipped,
            // so later frames with the same stamp return here.
            if (existing != null && existing.StartedTicks == started) return;
            DateTime begun = new DateTime(started);
            // Example: a stamp seen 1.5 s after it began plays. One seen 3 s after, or one ahead
            // of the local clock, is only recorded.
            double lateBy = (ZNet.instance.GetTime() - begun).TotalSeconds;
            // a stamp from the future or older than the late-start window is only marked as seen
            if (lateBy < 0d || lateBy > RemoteLateStartSeconds)
            {
                if (existing == null) existing = player.gameObject.AddComponent<SkeletonRiseCostume>();
                existing.StartedTicks = started;
                return;
            }
            Play(player, started);
        }

        /// <summary>
        /// Picks the template for the player's current model and state. With no template the rise
        /// is skipped and no costume is made or updated. The measured length for that model is
        /// used, or FallbackSeconds if none was stored.
        /// </summary>
        static void Play(Player player, long ticks)
        {
            string modelPrefab = SkeletonVisuals.GetModel(player, SkeletonVisuals.GetProgressionState(player));
            GameObject template = GetTemplate(modelPrefab);
            if (template == null) return;
            SkeletonRiseCostume costume = player.GetComponent<SkeletonRiseCostume>()
                ?? player.gameObject.AddComponent<SkeletonRiseCostume>();
            costume.StartedTicks = ticks;
            costume.Play(template, riseSeconds.TryGetValue(modelPrefab, out float seconds) ? seconds : FallbackSeconds);
        }

        /// <summary>
        /// Lower-case fragments matched against clip names in MeasureRise.
        /// </summary>
        static readonly string[] RiseClipWords = new[] { "wake", "rise", "spawn", "getup", "emerge" };

        // Rise templates and their measured rise lengths, keyed by model prefab.
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, float> riseSeconds = new Dictionary<string, float>();

        // Builds a hidden copy of the model's animated body, stripped of behaviours, colliders
        // and rigidbodies, to serve as the rise template
        static GameObject GetTemplate(string modelPrefab)
        {
            // A null entry is cached before the lookup, so a model with no Animator is warned
            // about only once, and later calls return the cached null at once.
            if (templates.TryGetValue(modelPrefab, out GameObject cached)) return cached;
            templates[modelPrefab] = null;

            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(modelPrefab);
            Animator animator = (prefab != null) ? prefab.GetComponentInChildren<Animator>(true) : null;
            if (animator == null)
            {
                Jotunn.Logger.LogWarning("[Skeleton] Rise: no animated model on '" + modelPrefab
                    + "'; the resurrection plays without the rise.");
                return null;
            }

            GameObject root = new GameObject("SkeletonRiseTemplate_" + modelPrefab);
            // The root survives scene loads and stays inactive, so the copied model under it is
            // never shown and never runs while it serves as a template.
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.SetActive(false);

            GameObject model = UnityEngine.Object.Instantiate(animator.gameObject, root.transform);
            model.name = "model";
            // Copies the local pose of the prefab's Animator object, so the template keeps its
            // placement relative to the model root.
            model.transform.localPosition = animator.transform.localPosition;
            model.transform.localRotation = animator.transform.localRotation;
            model.transform.localScale = animator.transform.localScale;
            ModelBorrow.StripBehaviours(model, "Skeleton");
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
            {
                // Colliders and rigidbodies are removed at once with DestroyImmediate, so no
                // physics remains on the template.
                if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body != null) UnityEngine.Object.DestroyImmediate(body);
            }

            // The length is measured on the original prefab's Animator and stored under the same
            // key as the template.
            riseSeconds[modelPrefab] = MeasureRise(animator, modelPrefab);
            templates[modelPrefab] = model;
            return model;
        }

        /// <summary>
        /// The length of the longest clip whose name looks like the body coming up, clamped to
        /// a sane span. Every clip is logged, so the clip actually chosen can be confirmed.
        /// </summary>
        static float MeasureRise(Animator animator, string modelPrefab)
        {
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            // A missing controller means there are no clips to inspect, so the 3 s fallback is
            // used.
            if (controller == null) return FallbackSeconds;

            AnimationClip chosen = null;
            List<string> names = new List<string>();
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip == null) continue;
                names.Add(clip.name + " (" + clip.length.ToString("0.00") + "s)");
                string lowered = clip.name.ToLower();
                foreach (string word in RiseClipWords)
                {
                    // A clip counts once, on its first matching word, and the longest matching
                    // clip wins. Every clip is still added to the logged list.
                    if (!lowered.Contains(word)) continue;
                    if (chosen == null || clip.length > chosen.length) chosen = clip;
                    break;
                }
            }

            // Example: a matching clip of 7.2 s becomes 6 s, one of 0.4 s becomes 1 s, and one of
            // 2.5 s stays at 2.5 s. No match at all gives 3 s.
            float seconds = (chosen != null)
                ? Mathf.Clamp(chosen.length, 1f, MaxSeconds)
                : FallbackSeconds;
            Jotunn.Logger.LogInfo("[Skeleton] Rise on '" + modelPrefab + "': clip '"
                + ((chosen != null) ? chosen.name : "none, fallback") + "', "
                + seconds.ToString("0.00") + "s. Clips: " + string.Join(", ", names.ToArray()));
            return seconds;
        }
    }

}
