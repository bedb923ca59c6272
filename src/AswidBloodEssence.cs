/*
 * Adds an Aswid-only blood economy through Jotunn. It registers a Blood Core material cloned from
 * Bloodbag, two essence foods cloned from Eitr, and a refinery piece cloned from the eitrrefinery,
 * whose Smelter is swapped for BloodRefineryBehaviour. Register runs these in order: core,
 * essences, piece (which costs the core), then potions; any source that can't be cloned is skipped
 * with a warning. Each clone passes through shared helpers that strip damaging components and
 * effects, remove glow, and repaint renderers and particles. BloodValue and BoneValue price
 * refinery inputs, and Harmony patches teach the piece on spawn and keep essences from non-Aswid
 * local players.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AswidBloodRefinery
    {
        /// <summary>
        /// Display names are localisation tokens; IsEssence compares item m_name against the
        /// essence tokens, so they must match what BuildEssence assigns.
        /// </summary>
        public const string PieceName = "AswidBloodRefinery";
        public const string EssenceName = "BloodEssence";
        public const string SuperiorEssenceName = "SuperiorBloodEssence";
        public const string CoreName = "BloodCore";
        public const string EssenceDisplayName = "$rov_item_aswid_bloodessence_name";
        public const string SuperiorEssenceDisplayName = "$rov_item_aswid_superiorbloodessence_name";
        public const string CoreDisplayName = "$rov_item_aswid_bloodcore_name";
        public const string PieceDisplayName = "$rov_piece_aswid_bloodrefinery_name";

        /// <summary>
        /// Health points per unit of regen: Blood Essence gets 60 / 12 = 5 regen, Superior gets 80
        /// / 12 ≈ 6.67.
        /// </summary>
        private const float RegenPerHealth = 12f;
        /// <summary>
        /// Applied as a uniform local scale on the refinery root, so each axis is halved.
        /// </summary>
        private const float ModelScale = 0.5f;

        /// <summary>
        /// Body colours paint the refinery; the essence colours paint the two consumables, and
        /// EssenceTint is also the default particle tint.
        /// </summary>
        private static readonly Color BodyTint = new Color(0.13f, 0.07f, 0.07f, 1f);
        private static readonly Color BodyEmission = new Color(0.20f, 0.01f, 0.01f, 1f);
        private static readonly Color EssenceTint = new Color(0.62f, 0.03f, 0.04f, 1f);
        private static readonly Color SuperiorEssenceTint = new Color(0.85f, 0f, 0.02f, 1f);
        private static readonly Color EssenceEmission = new Color(0.16f, 0f, 0f, 1f);

        /// <summary>Bone value of each bone prefab the refinery accepts.</summary>
        public static readonly Dictionary<string, int> BoneValues = new Dictionary<string, int>
        {
            { "BoneFragments", 1 },
            { "CharredBone", 2 },
            { "Charredskull", 3 },
            { "WitheredBone", 3 },
            { "AsksvinCarrionNeck", 2 },
            { "AsksvinCarrionPelvic", 2 },
            { "AsksvinCarrionRibcage", 3 },
            { "AsksvinCarrionSkull", 3 },
            { "UndeadBjornRibcage", 3 },
            { "ElakingHairBundle", 20 }
        };

        /// <summary>
        /// Scanned by EnsureMeatMap to pick up extra raw-to-cooked pairs from vanilla cooking
        /// stations.
        /// </summary>
        private static readonly string[] CookingStationPrefabs =
        {
            "piece_cookingstation",
            "piece_cookingstation_iron"
        };

        /// <summary>
        /// Null until the first BloodValue call builds it; after that it is never rebuilt, so
        /// later-added conversions are not seen.
        /// </summary>
        private static Dictionary<string, string> meatToCooked;

        /// <summary>
        /// Set by RegisterEssence; stays null if the Eitr clone or its ItemDrop is missing.
        /// </summary>
        public static GameObject EssencePrefab { get; private set; }

        public static GameObject SuperiorEssencePrefab { get; private set; }

        /// <summary>
        /// Order matters: the refinery's recipe names the Blood Core, so the core is registered
        /// first.
        /// </summary>
        public static void Register()
        {
            RegisterCore();
            RegisterEssence();
            RegisterPiece();
            AswidBloodPotions.Register();
        }

        /// <summary>
        /// Matches any item whose name starts with the Aswid food token (so suffixed variants
        /// count) and both essence tokens.
        /// </summary>
        public static bool IsAswidMeal(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_name == null)
            {
                return false;
            }
            return item.m_shared.m_name.StartsWith("$rov_item_aswid_food_name")
                || item.m_shared.m_name == EssenceDisplayName
                || IsEssence(item);
        }

        /// <summary>
        /// Compares the translated-name token, not the prefab name, so any item given one of these
        /// m_name values counts as an essence.
        /// </summary>
        public static bool IsEssence(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_name == null)
            {
                return false;
            }
            return item.m_shared.m_name == EssenceDisplayName
                || item.m_shared.m_name == SuperiorEssenceDisplayName;
        }

        /// <summary>Blood Core material: a clone of the vanilla Bloodbag with a borrowed icon.</summary>
        private static void RegisterCore()
        {
            // A null clone means Bloodbag was not found, so the core is not registered.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(CoreName, "Bloodbag");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Aswid] Could not clone Bloodbag; Blood Core not registered.");
                return;
            }

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (item == null)
            {
                return;
            }

            // Edits the clone's SharedData; zeroing all food values turns the edible Bloodbag into
            // a plain material.
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_name = CoreDisplayName;
            shared.m_description = "$rov_item_aswid_bloodcore_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_weight = 0.5f;
            shared.m_maxStackSize = 20;

            // If MorgenHeart has no icon, the clone keeps Bloodbag's icons.
            Sprite icon = BorrowIcon("MorgenHeart");
            if (icon != null)
            {
                shared.m_icons = new Sprite[] { icon };
            }

            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
        }

        /// <summary>Blood Essence (60 health) and Superior Blood Essence (80 health).</summary>
        private static void RegisterEssence()
        {
            // Both essences share the same pipeline and differ only in name, health, tint and icon
            // source.
            EssencePrefab = BuildEssence(
                EssenceName,
                EssenceDisplayName,
                "$rov_item_aswid_bloodessence_desc",
                60f,
                EssenceTint,
                "GemstoneRed");

            SuperiorEssencePrefab = BuildEssence(
                SuperiorEssenceName,
                SuperiorEssenceDisplayName,
                "$rov_item_aswid_superiorbloodessence_desc",
                80f,
                SuperiorEssenceTint,
                "MoltenCore");
        }

        /// <summary>
        /// Clones Eitr, cleans and tints it, then rewrites its item data as a food. Returns the
        /// prefab, or null if cloning fails or no ItemDrop exists.
        /// </summary>
        private static GameObject BuildEssence(string prefabName, string displayName, string description,
            float food, Color tint, string iconSource)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, "Eitr");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning($"[Aswid] Could not clone Eitr; {displayName} not registered.");
                return null;
            }

            // StripGlow runs before RedShiftEffects and destroys every Light with
            // DestroyImmediate, so the later tint reaches only particle systems here.
            StripOffensive(prefab, prefabName);
            StripGlow(prefab, prefabName);
            Recolour(prefab, tint, EssenceEmission);
            RedShiftEffects(prefab, tint);

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (item == null)
            {
                return null;
            }

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = description;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_weight = 0.2f;
            shared.m_food = food;
            // Stamina is fixed at 60 for both tiers; only health and regen scale with the food
            // argument.
            shared.m_foodStamina = 60f;
            shared.m_foodEitr = 0f;
            // Burn time is 2400 seconds for both tiers.
            shared.m_foodBurnTime = 2400f;
            shared.m_foodRegen = food / RegenPerHealth;
            // Clears any status effect inherited from the clone, so eating applies only the food
            // values set here.
            shared.m_consumeStatusEffect = null;

            Sprite icon = BorrowIcon(iconSource);
            if (icon != null)
            {
                shared.m_icons = new Sprite[] { icon };
            }

            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
            return prefab;
        }

        /// <summary>
        /// Clones the eitrrefinery and swaps its Smelter for a BloodRefineryBehaviour that takes over the
        /// smelter's switches, objects, animators and effects. The clone is shrunk and tinted dark red.
        /// </summary>
        private static void RegisterPiece()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, "eitrrefinery");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Aswid] Could not clone eitrrefinery; Blood Refinery not registered.");
                return;
            }

            // Searches inactive children too, since the Smelter need not sit on the root object.
            Smelter source = prefab.GetComponentInChildren<Smelter>(true);
            if (source == null)
            {
                Jotunn.Logger.LogWarning("[Aswid] eitrrefinery clone has no Smelter; Blood Refinery not registered.");
                return;
            }

            // The behaviour goes on the Smelter's own GameObject. The ore slots map to meat and
            // the wood/fuel slots map to bone, reusing the model's existing switches, indicators,
            // animators and effects.
            BloodRefineryBehaviour behaviour = source.gameObject.AddComponent<BloodRefineryBehaviour>();
            behaviour.m_addMeatSwitch = source.m_addOreSwitch;
            behaviour.m_addBoneSwitch = source.m_addWoodSwitch;
            behaviour.m_outputPoint = source.m_outputPoint;
            behaviour.m_enabledObject = source.m_enabledObject;
            behaviour.m_disabledObject = source.m_disabledObject;
            behaviour.m_haveBoneObject = source.m_haveFuelObject;
            behaviour.m_haveMeatObject = source.m_haveOreObject;
            behaviour.m_noMeatObject = source.m_noOreObject;
            behaviour.m_animators = source.m_animators;
            behaviour.m_meatAddedEffects = source.m_oreAddedEffects;
            behaviour.m_boneAddedEffects = source.m_fuelAddedEffects;
            behaviour.m_produceEffects = source.m_produceEffects;
            behaviour.m_smokeSpawner = source.m_smokeSpawner;

            // The Smelter is destroyed only after every reference has been copied, because the
            // behaviour keeps pointing at those same objects and effect lists.
            UnityEngine.Object.DestroyImmediate(source);
            StripOffensive(prefab, PieceName);
            // Effect lists are filtered separately because StripOffensive only touches components
            // on the piece, not prefabs spawned by effects.
            SanitiseEffects(behaviour.m_meatAddedEffects, "AswidBloodRefinery.oreAdded");
            SanitiseEffects(behaviour.m_boneAddedEffects, "AswidBloodRefinery.fuelAdded");
            SanitiseEffects(behaviour.m_produceEffects, "AswidBloodRefinery.produce");

            prefab.transform.localScale = Vector3.one * ModelScale;
            Recolour(prefab, BodyTint, BodyEmission);
            // Particles and lights get the essence red, not BodyTint, so the effects stand out
            // from the dark body.
            RedShiftEffects(prefab);

            // The Piece's own cost and station are cleared; the Jotunn PieceConfig below supplies
            // the real recipe.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_craftingStation = null;
                piece.m_resources = new Piece.Requirement[0];
                piece.m_name = PieceDisplayName;
            }

            // Costs 1 Blood Core, 20 Stone and 10 Bronze, with no per-level amount; the trailing
            // true is Jotunn's recover flag.
            PieceConfig config = new PieceConfig
            {
                Name = PieceDisplayName,
                Description = "$rov_piece_aswid_bloodrefinery_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig(CoreName, 1, 0, true),
                    new RequirementConfig("Stone", 20, 0, true),
                    new RequirementConfig("Bronze", 10, 0, true)
                }
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
        }

        /// <summary>
        /// Adds the refinery piece to the player's known pieces and refreshes the available pieces list,
        /// so it shows in the build menu right away.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null)
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(PieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            // Both player methods are called by name through Harmony Traverse. The known-piece add
            // must come before the refresh, or the build menu would not list the piece until its
            // next update.
            Traverse traverse = Traverse.Create(player);
            traverse.Method("AddKnownPiece", piece).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        /// <summary>Flesh value of a raw meat prefab, scaled off the matching cooked item's food values.</summary>
        public static int BloodValue(string prefabName)
        {
            // Worked example: a cooked item with 30 food and 10 stamina gives ceil(40 / 20) = 2;
            // with 25 and 10 it gives ceil(1.75) = 2. An unmapped or empty name returns 0.
            EnsureMeatMap();
            string cooked;
            if (string.IsNullOrEmpty(prefabName) || !meatToCooked.TryGetValue(prefabName, out cooked))
            {
                return 0;
            }
            // Falls back to the raw prefab's own data when the cooked prefab is not in ObjectDB.
            // If neither is found, a mapped meat still returns 1.
            ItemDrop.ItemData.SharedData shared = SharedOf(cooked) ?? SharedOf(prefabName);
            if (shared == null)
            {
                return 1;
            }
            int flesh = Mathf.CeilToInt((shared.m_food + shared.m_foodStamina) / 20f);
            // Max(1, …) keeps every mapped meat worth at least 1, even when its food and stamina
            // are both zero.
            return Mathf.Max(1, flesh);
        }

        /// <summary>
        /// Alias of BloodValue, with the same results.
        /// </summary>
        public static int FleshValue(string prefabName)
        {
            return BloodValue(prefabName);
        }

        /// <summary>
        /// Returns 0 for null, empty or unlisted names; lookups use the default case-sensitive
        /// comparer.
        /// </summary>
        public static int BoneValue(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return 0;
            }
            int bone;
            return BoneValues.TryGetValue(prefabName, out bone) ? bone : 0;
        }

        private static void EnsureMeatMap()
        {
            if (meatToCooked != null)
            {
                return;
            }

            // Copying the dictionary keeps the removals and additions here from changing
            // DraughFoodPatches.rawToCookedMapping.
            meatToCooked = new Dictionary<string, string>(DraughFoodPatches.rawToCookedMapping);
            // Removed from the base map, though the station scan below can add it back if a listed
            // station converts it.
            meatToCooked.Remove("GreydwarfEye");
            // Explicit pairs are set with the indexer, overwriting any base entry.
            meatToCooked["AsksvinMeat"] = "CookedAsksvinMeat";
            meatToCooked["BoneMawSerpentMeat"] = "CookedBoneMawSerpentMeat";

            foreach (string stationName in CookingStationPrefabs)
            {
                // A missing station prefab, or one without conversions, is skipped rather than
                // failing the whole map.
                GameObject station = PrefabManager.Cache.GetPrefab<GameObject>(stationName);
                CookingStation cooker = station != null ? station.GetComponent<CookingStation>() : null;
                if (cooker == null || cooker.m_conversion == null)
                {
                    continue;
                }

                foreach (CookingStation.ItemConversion conversion in cooker.m_conversion)
                {
                    if (conversion == null || conversion.m_from == null || conversion.m_to == null)
                    {
                        continue;
                    }
                    string raw = conversion.m_from.gameObject.name;
                    // Existing entries win, so the base map and the explicit pairs above take
                    // precedence over station conversions.
                    if (!meatToCooked.ContainsKey(raw))
                    {
                        meatToCooked[raw] = conversion.m_to.gameObject.name;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when ObjectDB has no instance yet, the prefab is unknown, or it has no
        /// ItemDrop.
        /// </summary>
        private static ItemDrop.ItemData.SharedData SharedOf(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared : null;
        }

        /// <summary>
        /// Strips damaging components from a cloned prefab: Radiator, IProjectile, Aoe, Turret and any
        /// EffectArea of a heat, fire or burning type. Logs each stripped type.
        /// </summary>
        internal static void StripOffensive(GameObject root, string label)
        {
            // Includes inactive children. Components are destroyed on the prefab itself, so every
            // later instance lacks them.
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }
                if (!IsOffensive(behaviour))
                {
                    continue;
                }
                Jotunn.Logger.LogInfo($"[Aswid] {label}: stripped {behaviour.GetType().Name} from '{behaviour.gameObject.name}'.");
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }

        private static bool IsOffensive(MonoBehaviour behaviour)
        {
            if (behaviour is Radiator)
            {
                return true;
            }
            if (behaviour is IProjectile || behaviour is Aoe || behaviour is Turret)
            {
                return true;
            }
            EffectArea area = behaviour as EffectArea;
            if (area == null)
            {
                return false;
            }
            // A bitmask test: an area with any of the Heat, Fire or Burning bits set is stripped,
            // and areas of other types are kept.
            return (area.m_type & (EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.Burning)) != 0;
        }

        /// <summary>
        /// Checks an effect prefab without changing it: a case-insensitive "radiation" in its name,
        /// or any offensive component anywhere under it, marks it.
        /// </summary>
        private static bool IsOffensivePrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            if (prefab.name.ToLowerInvariant().Contains("radiation"))
            {
                return true;
            }
            MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour != null && IsOffensive(behaviour))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops damaging effect prefabs from an EffectList while keeping the rest, by replacing its
        /// <c>m_effectPrefabs</c> array with the filtered one.
        /// </summary>
        private static void SanitiseEffects(EffectList list, string label)
        {
            if (list == null || list.m_effectPrefabs == null)
            {
                return;
            }
            // Null entries and entries without a prefab are dropped silently, neither kept nor
            // logged.
            List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || data.m_prefab == null)
                {
                    continue;
                }
                if (IsOffensivePrefab(data.m_prefab))
                {
                    Jotunn.Logger.LogInfo($"[Aswid] {label}: dropped effect '{data.m_prefab.name}' (carries damage).");
                    continue;
                }
                Jotunn.Logger.LogInfo($"[Aswid] {label}: kept effect '{data.m_prefab.name}'.");
                kept.Add(data);
            }
            // The array is always replaced, so even when nothing is flagged the list ends up
            // compacted without null entries.
            list.m_effectPrefabs = kept.ToArray();
        }

        /// <summary>
        /// Removes every LightFlicker, LightLod and Light on the clone, plus any child whose name suggests
        /// a glow effect ("radiation", "gamma", "halo", "glow"). Used on the essence items.
        /// </summary>
        private static void StripGlow(GameObject root, string label)
        {
            // LightFlicker and LightLod components are removed before the Lights themselves.
            LightFlicker[] flickers = root.GetComponentsInChildren<LightFlicker>(true);
            foreach (LightFlicker flicker in flickers)
            {
                if (flicker != null)
                {
                    UnityEngine.Object.DestroyImmediate(flicker);
                }
            }
            LightLod[] lods = root.GetComponentsInChildren<LightLod>(true);
            foreach (LightLod lod in lods)
            {
                if (lod != null)
                {
                    UnityEngine.Object.DestroyImmediate(lod);
                }
            }
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                if (light != null)
                {
                    UnityEngine.Object.DestroyImmediate(light);
                }
            }
            // The transform array is captured up front. Destroying a glow child also destroys its
            // descendants, and Unity's null check on a destroyed object lets those entries be
            // skipped.
            Transform[] kids = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform kid in kids)
            {
                // The root is skipped so a root whose name contains a glow word is not destroyed.
                if (kid == null || kid == root.transform)
                {
                    continue;
                }
                string lower = kid.gameObject.name.ToLowerInvariant();
                if (lower.Contains("radiation") || lower.Contains("gamma") || lower.Contains("halo") || lower.Contains("glow"))
                {
                    Jotunn.Logger.LogInfo($"[Aswid] {label}: removed glow child '{kid.gameObject.name}'.");
                    UnityEngine.Object.DestroyImmediate(kid.gameObject);
                }
            }
        }

        /// <summary>
        /// Repaints every ParticleSystem start colour and every Light on the object with the given tint
        /// (the essence tint by default).
        /// </summary>
        private static void RedShiftEffects(GameObject root)
        {
            RedShiftEffects(root, EssenceTint);
        }

        /// <summary>
        /// ParticleSystem.MainModule is a struct that fronts the native system, so setting
        /// startColor on the local copy still updates the particle system. The constant gradient
        /// replaces any existing colour gradient.
        /// </summary>
        private static void RedShiftEffects(GameObject root, Color tint)
        {
            ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem particle in particles)
            {
                if (particle == null)
                {
                    continue;
                }
                ParticleSystem.MainModule main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(tint);
            }

            Light[] lights = root.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                if (light != null)
                {
                    light.color = tint;
                }
            }
        }

        /// <summary>Borrows the first inventory icon of a vanilla item prefab.</summary>
        private static Sprite BorrowIcon(string prefabName)
        {
            // Looks the prefab up in Jotunn's prefab cache. Returns the first icon, or null with a
            // warning so callers keep the clone's existing icons.
            ItemDrop prefab = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = prefab != null && prefab.m_itemData != null && prefab.m_itemData.m_shared != null
                ? prefab.m_itemData.m_shared.m_icons
                : null;
            if (icons != null && icons.Length > 0 && icons[0] != null)
            {
                return icons[0];
            }
            Jotunn.Logger.LogWarning($"[Aswid] Could not borrow the icon from '{prefabName}'.");
            return null;
        }

        /// <summary>
        /// ParticleSystemRenderers are skipped, since RedShiftEffects colours particles through
        /// their start colour instead.
        /// </summary>
        private static void Recolour(GameObject root, Color tint, Color emission)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                // Reading renderer.materials gives per-renderer material instances, so this tints
                // the clone's copies rather than the shared materials.
                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    material.color = tint;
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", tint);
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        // Emission is set only on shaders that expose _EmissionColor; others keep
                        // their emission unchanged.
                        material.SetColor("_EmissionColor", emission);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class AswidBloodRefineryKnownPatch
    {
        /// <summary>
        /// Runs after every player spawn, but only the local player is taught the refinery piece.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            AswidBloodRefinery.EnsureKnown(__instance);
        }
    }

    /// <summary>Only an Aswid local player can consume a blood essence.</summary>
    [HarmonyPatch(typeof(Player), "CanConsumeItem")]
    public static class AswidBloodEssenceGatePatch
    {
        /// <summary>
        /// Only lowers the result for the local player's essences when the player is not Aswid;
        /// every other case leaves vanilla's answer.
        /// </summary>
        public static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || item == null || item.m_shared == null)
            {
                return;
            }
            if (!AswidBloodRefinery.IsEssence(item))
            {
                return;
            }
            if (AswidRace.IsAswid())
            {
                return;
            }
            __result = false;
        }
    }

    /// <summary>Blocks a non-Aswid local player from using a blood essence and shows a message instead.</summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class AswidBloodEssenceMessagePatch
    {
        /// <summary>
        /// Returning false skips the original UseItem, so the essence is not consumed and only the
        /// message shows; true lets vanilla proceed.
        /// </summary>
        public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || item == null || item.m_shared == null)
            {
                return true;
            }
            if (!AswidBloodRefinery.IsEssence(item))
            {
                return true;
            }
            if (AswidRace.IsAswid())
            {
                return true;
            }
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_living_blood_curdles_living_throat"));
            return false;
        }
    }
}
