/*
 * Builds two Deathsquito clones at startup and routes the drone's AI and damage through its own
 * brain. Register makes the zap weapon first, because RegisterOne finds it by the ZapWeapon name
 * when it sets the drone's default items. RegisterOne then sets up each clone: the players'
 * faction, the configured health, no random gear, no drops or SFX children, legs scaled to zero,
 * bronze-and-blue materials and a shield the size of its health. It adds an AlfarDroneAI to the
 * drone and an AlfarMiner to the grafvaettir. At runtime, Spawn creates a drone from ZNetScene and
 * binds it to a tower anchor, and CountAlive counts the drones bound to an anchor.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    /// <summary>
    /// Lets a drone's own brain run in place of MonsterAI.UpdateAI unless it hands the
    /// frame back to vanilla.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class AlfarDroneUpdateAIPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original UpdateAI, so the vanilla AI runs
        /// only on the early returns of true. __0 is the original's first argument and is passed on
        /// to Tick unchanged.
        /// </summary>
        public static bool Prefix(MonsterAI __instance, float __0, ref bool __result)
        {
            // When there is no instance, or the creature has no AlfarDroneAI (every ordinary
            // monster), returning true leaves UpdateAI untouched.
            if (__instance == null) return true;
            AlfarDroneAI brain = __instance.GetComponent<AlfarDroneAI>();
            if (brain == null) return true;
            if (brain.HandsToVanilla()) return true;
            // Because the original is skipped, UpdateAI returns whatever Tick returns.
            __result = brain.Tick(__0);
            return false;
        }
    }

    /// <summary>Tells a drone's brain that it has been damaged.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class AlfarDroneDamagePatch
    {
        /// <summary>
        /// Runs after every Character.Damage call, for all characters, but only creatures with an
        /// AlfarDroneAI are told about it.
        /// </summary>
        public static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            AlfarDroneAI brain = __instance.GetComponent<AlfarDroneAI>();
            if (brain != null) brain.NoteDamage();
        }
    }

    /// <summary>
    /// The Alfar's flying creatures, both cloned from the Deathsquito: the drone, which
    /// guards the tower it is bound to, and the grafvaettir, which mines deposits.
    /// </summary>
    public static class AlfarDrones
    {
        /// <summary>
        /// Prefab names. Spawn looks DroneName up in ZNetScene, and RegisterOne looks ZapWeapon up
        /// in PrefabManager, so these strings must match the names the clones are registered under.
        /// </summary>
        public const string DroneName = "AlfarDrone";
        public const string MinerName = "AlfarGrafvaettir";
        public const string ZapWeapon = "AlfarDroneZap";

        /// <summary>
        /// Look paints materials with Bronze; ElectricBlue colours the lights and, scaled down, the
        /// emission.
        /// </summary>
        private static readonly Color Bronze       = new Color(1.0f, 0.62f, 0.25f, 1f);
        private static readonly Color ElectricBlue = new Color(0.25f, 0.65f, 1.0f, 1f);

        /// <summary>
        /// The Deathsquito is the template for both creatures and for the drone's weapon.
        /// </summary>
        public static void Register()
        {
            // When the template is missing, neither creature nor the zap is registered, and Spawn
            // will later log that it found no drone prefab.
            GameObject deathsquito = PrefabManager.Cache.GetPrefab<GameObject>("Deathsquito");
            if (deathsquito == null)
            {
                Logger.LogWarning("[Alfar] No 'Deathsquito' to build the drones from.");
                return;
            }

            // Without the zap (gotZap false), the drone is still registered but with no default
            // items.
            bool gotZap = RegisterZap(deathsquito);
            RegisterOne(deathsquito, DroneName, "$rov_creature_alfar_drone_name", gotZap, miner: false);
            RegisterOne(deathsquito, MinerName, "$rov_creature_alfar_grafvaettir_name", gotZap, miner: true);
        }

        /// <summary>
        /// The drone's weapon: the Deathsquito's first default item, renamed and dealing
        /// the configured lightning damage at the configured interval.
        /// </summary>
        private static bool RegisterZap(GameObject deathsquito)
        {
            Humanoid humanoid = deathsquito.GetComponent<Humanoid>();
            // The weapon is cloned from the template's first default item; a Humanoid with none
            // leaves the drone without a zap.
            GameObject source = humanoid != null && humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0
                ? humanoid.m_defaultItems[0] : null;
            if (source == null) return false;

            GameObject zap = PrefabManager.Instance.CreateClonedPrefab(ZapWeapon, source);
            if (zap == null) return false;

            ItemDrop item = zap.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return false;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_name = "$rov_item_alfar_zap_name";
            // A fresh DamageTypes replaces every damage the source item had. With DroneZapDamage
            // at 10, for example, each hit carries 10 lightning and nothing else.
            shared.m_damages = new HitData.DamageTypes { m_lightning = AlfarNexusConfig.DroneZapDamage.Value };
            // The attack interval is the configured DroneZapInterval, so the AI's rate of fire
            // follows the setting rather than the source item's.
            shared.m_aiAttackInterval = AlfarNexusConfig.DroneZapInterval.Value;

            ItemManager.Instance.AddItem(new CustomItem(zap, fixReference: false));
            return true;
        }

        /// <summary>
        /// Clones the template under prefabName and configures it. The miner flag decides the
        /// weapon, the flying height and which brain is added.
        /// </summary>
        private static void RegisterOne(GameObject source, string prefabName, string display, bool zap, bool miner)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
            if (clone == null) return;

            Character character = clone.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = display;
                // The players' faction puts both creatures on the players' side.
                character.m_faction = Character.Faction.Players;
                character.m_health = AlfarNexusConfig.DroneHealth.Value;
            }

            Humanoid humanoid = clone.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // Only the drone carries the zap; the grafvaettir starts bare.
                GameObject weapon = zap ? PrefabManager.Instance.GetPrefab(ZapWeapon) : null;
                // The drone with a registered zap gets exactly one item, the zap. The miner, or a
                // drone whose zap failed, gets an empty array.
                humanoid.m_defaultItems = !miner && weapon != null ? new[] { weapon } : new GameObject[0];
                // None of the Deathsquito's random gear.
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomArmor  = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets   = new Humanoid.ItemSet[0];
            }

            MonsterAI monsterAI = clone.GetComponent<MonsterAI>();
            if (monsterAI != null)
            {
                // The clone is told not to attack player objects, and both alert range and chase
                // distance are set to the tower radius from NexusRadius.
                monsterAI.m_attackPlayerObjects = false;
                monsterAI.m_alertRange = AlfarNexusConfig.NexusRadius.Value;
                monsterAI.m_maxChaseDistance = AlfarNexusConfig.NexusRadius.Value;
            }

            BaseAI baseAI = clone.GetComponent<BaseAI>();
            // Every clone gets a random move range of 5; only the miner gets the low flying band.
            if (baseAI != null) baseAI.m_randomMoveRange = 5f;
            if (baseAI != null && miner)
            {
                // The grafvaettir flies low, close to the rock it mines.
                baseAI.m_flyAltitudeMin = 0.5f;
                baseAI.m_flyAltitudeMax = 2.0f;
            }

            // No drops from the Deathsquito's CharacterDrop.
            foreach (CharacterDrop drop in clone.GetComponentsInChildren<CharacterDrop>(true))
                if (drop != null) Object.DestroyImmediate(drop);

            // The Deathsquito's sound effects are removed.
            foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
                if (child != null && child.name == "SFX")
                    Object.DestroyImmediate(child.gameObject);

            // No continuous flying effect.
            if (character != null)
                character.m_flyingContinuousEffect = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

            // These act on the prefab itself; AlfarDroneLook repeats the work on each spawned
            // instance.
            HideLegs(clone);
            Look(clone);
            clone.AddComponent<AlfarDroneLook>();
            // The Role string is "miner" or "drone" and is stored on AlfarMark.
            clone.AddComponent<AlfarMark>().Role = miner ? "miner" : "drone";

            // A shield as large as the creature's health.
            AlfarCreatureShield shield = clone.AddComponent<AlfarCreatureShield>();
            // The shield is sized from the same DroneHealth as the character's health, so a
            // setting of 200 gives 200 health and 200 shield, starting full.
            shield.MaxShield = AlfarNexusConfig.DroneHealth.Value;
            shield.Shield = shield.MaxShield;

            // Only the drone gets AlfarDroneAI, so the UpdateAI and Damage patches above act on
            // drones alone. The miner's frames are taken over by the patch in AlfarMiner.
            if (miner) clone.AddComponent<AlfarMiner>();
            else
            {
                AlfarDroneAI brain = clone.AddComponent<AlfarDroneAI>();
                // These are settings on the drone's AlfarDroneAI: fight back on, home distance 4.
                brain.m_fightsBack = true;
                brain.m_homeDistance = 4f;
            }

            // Registering with PrefabManager is what lets Spawn find the drone in ZNetScene by
            // name.
            PrefabManager.Instance.AddPrefab(clone);
            Logger.LogInfo($"[Alfar] Registered '{prefabName}'.");
        }

        /// <summary>
        /// Shrinks the Deathsquito's legs to nothing rather than deleting them, so their
        /// bones stay in the skeleton.
        /// </summary>
        private static void HideLegs(GameObject prefab)
        {
            // The true argument includes inactive children. A zero scale collapses each leg bone
            // together with every transform parented under it.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name;
                if (name == "L.leg1" || name == "R.leg1") t.localScale = Vector3.zero;
            }
        }

        /// <summary>
        /// Applies the look to every instance and keeps its legs hidden.
        /// </summary>
        public class AlfarDroneLook : MonoBehaviour
        {
            /// <summary>
            /// Filled once in Awake, so LateUpdate does not search the hierarchy every frame.
            /// </summary>
            private Transform[] legs;

            /// <summary>
            /// The material copies Look made for this instance, released in OnDestroy.
            /// </summary>
            private Material[] ownMaterials;

            private void Awake()
            {
                var found = new System.Collections.Generic.List<Transform>();
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    if (t.name == "L.leg1" || t.name == "R.leg1") found.Add(t);
                legs = found.ToArray();
                // Applies the look to this instance's own renderers as well as to the prefab's.
                Look(gameObject);
                var mats = new System.Collections.Generic.List<Material>();
                foreach (Renderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    mats.AddRange(r.sharedMaterials);
                ownMaterials = mats.ToArray();
            }

            private void OnDestroy()
            {
                if (ownMaterials == null) return;
                foreach (Material m in ownMaterials) if (m != null) Destroy(m);
            }

            /// <summary>
            /// The animations can scale the legs back, so they are hidden again every frame.
            /// </summary>
            private void LateUpdate()
            {
                // LateUpdate runs after Unity's animation update in the same frame, so the zero
                // scale is the one that is drawn.
                foreach (Transform t in legs) if (t != null) t.localScale = Vector3.zero;
            }
        }

        /// <summary>
        /// Bronze on every skinned mesh material with a faint blue glow, and blue lights.
        /// </summary>
        private static void Look(GameObject prefab)
        {
            foreach (Renderer r in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The renderer's materials are its own material instances. The array is assigned
                // back once all of them have been changed.
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    // HasProperty skips shaders that lack the colour or emission property, so
                    // those materials are left as they are.
                    if (m.HasProperty("_Color")) m.color = Bronze;
                    if (m.HasProperty("_EmissionColor"))
                    {
                        // The emission is ElectricBlue scaled by 0.15, giving about (0.04, 0.10,
                        // 0.15), which is why the glow is faint.
                        m.SetColor("_EmissionColor", ElectricBlue * 0.15f);
                        // The _EMISSION keyword switches the shader's emission on; without it the
                        // emission colour is not used.
                        m.EnableKeyword("_EMISSION");
                    }
                }
                r.materials = mats;
            }

            // Lights on inactive children are recoloured too.
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) l.color = ElectricBlue;
        }

        /// <summary>Alive drones that still belong to the tower at this anchor.</summary>
        public static int CountAlive(Vector3 anchor)
        {
            // Counts the drones in AlfarDroneAI.All that report being bound to this exact anchor;
            // brains that have been destroyed are skipped by the null test.
            int count = 0;
            foreach (AlfarDroneAI brain in AlfarDroneAI.All)
                if (brain != null && brain.IsBoundTo(anchor)) count++;
            return count;
        }

        /// <summary>
        /// Spawns a drone just above the anchor's spawn spot and binds it to that anchor.
        /// </summary>
        public static bool Spawn(Vector3 anchor)
        {
            // ZNetScene.instance is null until a scene is loaded, and then no drone can be
            // spawned.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(DroneName) : null;
            if (prefab == null)
            {
                Logger.LogWarning($"[Alfar] No '{DroneName}' in ZNetScene: no drone can be made.");
                return false;
            }

            // The drone appears 1.5 above the spot AlfarConstructs.SpawnSpot chooses for the
            // anchor.
            Vector3 point = AlfarConstructs.SpawnSpot(anchor) + Vector3.up * 1.5f;
            GameObject spawned = Object.Instantiate(prefab, point, Quaternion.identity);
            AlfarDroneAI brain = spawned != null ? spawned.GetComponent<AlfarDroneAI>() : null;
            // Spawn returns true even if the spawned object had no brain and so was never bound.
            if (brain != null) brain.Bind(anchor);
            return spawned != null;
        }
    }
}
