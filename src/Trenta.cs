/*
 * Implements three parts of the Trenta race: a pair of linked temporary portal objects with a
 * particle swirl, a per-progression-state cache of rule values, and a MonoBehaviour that registers
 * assets and runs per-frame upkeep for the local player. TrentaPortal.Open spawns both portals,
 * cross-links their TrentaPortalLink components and schedules their collapse through a coroutine
 * hosted on TrentaRace.Instance, which Awake sets. Without that instance the portals are simply
 * destroyed after the lifetime. TrentaRace.Update reads the boss progression state each frame and
 * passes it to the abilities, the stats status effect and the player's ZDO.
 */
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace RacesOfValheim
{
    public static class TrentaPortal
    {
        /// <summary>
        /// Particle material taken from the vanilla wooden portal prefab and shared by every swirl.
        /// It stays null when the lookup fails, and the renderer then keeps its default material.
        /// </summary>
        private static Material cachedVfxMaterial;
        /// <summary>
        /// Set on the first swirl build whether or not the lookup succeeds, so the prefab search
        /// and its warning happen once per session.
        /// </summary>
        private static bool vfxMaterialResolved;

        /// <summary>
        /// The cast portal takes the player's facing, while the home portal uses no rotation. Each
        /// link points at the other, so either side leads to its partner. Without a TrentaRace
        /// instance there is no coroutine host, so the portals vanish after the lifetime without
        /// the shrink animation.
        /// </summary>
        public static void Open(Player player, Vector3 castPoint, Vector3 homePoint)
        {
            var castPortal = SpawnPortal(castPoint, player.transform.rotation);
            var homePortal = SpawnPortal(homePoint, Quaternion.identity);

            var castLink = castPortal.GetComponent<TrentaPortalLink>();
            var homeLink = homePortal.GetComponent<TrentaPortalLink>();
            castLink.Other = homeLink;
            homeLink.Other = castLink;

            if (TrentaRace.Instance != null)
            {
                TrentaRace.Instance.StartCoroutine(CloseAfter(castPortal, homePortal, TrentaConfig.PortalLifetime));
            }
            else
            {
                UnityEngine.Object.Destroy(castPortal, TrentaConfig.PortalLifetime);
                UnityEngine.Object.Destroy(homePortal, TrentaConfig.PortalLifetime);
            }
        }

        private static GameObject SpawnPortal(Vector3 position, Quaternion rotation)
        {
            // Built from an empty GameObject, so its only parts are the transform, the trigger
            // collider, the link and the swirl child.
            var portal = new GameObject("TrentaHomecomingPortal")
            {
                transform = { position = position, rotation = rotation }
            };

            // The trigger capsule is 3 units tall and centred 1.5 up, so it spans from the spawn
            // point to 3 units above it. Its radius of 1.2 is slightly wider than the 1-unit swirl
            // ring.
            var collider = portal.AddComponent<CapsuleCollider>();
            collider.isTrigger = true;
            collider.height = 3f;
            collider.radius = 1.2f;
            collider.center = new Vector3(0f, 1.5f, 0f);

            portal.AddComponent<TrentaPortalLink>();

            BuildSwirlVfx(portal.transform);

            return portal;
        }

        private static void BuildSwirlVfx(Transform parent)
        {
            if (!vfxMaterialResolved)
            {
                vfxMaterialResolved = true;

                GameObject source = PrefabManager.Cache.GetPrefab<GameObject>("portal_wood");
                if (source != null)
                {
                    // The true argument includes inactive children in the search. The first
                    // renderer found supplies the material.
                    ParticleSystemRenderer srcRen = source.GetComponentInChildren<ParticleSystemRenderer>(true);
                    if (srcRen != null)
                    {
                        cachedVfxMaterial = srcRen.material;
                    }
                }

                if (cachedVfxMaterial == null)
                {
                    Jotunn.Logger.LogWarning("[Trenta] Homecoming Portal: no particle material found on 'portal_wood'; falling back to the default particle material.");
                }
            }

            GameObject vfx = new GameObject("Swirl");
            vfx.transform.SetParent(parent, false);
            // Raised 1.2 units so the ring sits near mid-height of the 3-unit collider.
            vfx.transform.localPosition = new Vector3(0f, 1.2f, 0f);

            ParticleSystem ps = vfx.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            // A start speed of zero keeps each particle where it spawned. With a 1.5 s lifetime
            // and 80 particles per second, about 120 are alive at once, below the cap of 200.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
            main.maxParticles = 200;
            // Local simulation space makes the particles follow the portal transform, so they
            // shrink with it during the collapse.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(80f);

            ParticleSystem.ShapeModule shape = ps.shape;
            // A circle of radius 1 with thickness 0.1 emits only from the outer tenth of the
            // radius, which gives a ring rather than a filled disc.
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1f;
            shape.radiusThickness = 0.1f;

            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(90f);

            ParticleSystemRenderer ren = ps.GetComponent<ParticleSystemRenderer>();
            if (cachedVfxMaterial != null)
            {
                ren.material = cachedVfxMaterial;
            }

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha fades in from 0 to 0.9 over the first 30% of each particle's life, holds, then
            // fades out over the last 30%. The colour stays the configured portal colour
            // throughout.
            gradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(TrentaConfig.PortalVfxColor, 0f),
                    new GradientColorKey(TrentaConfig.PortalVfxColor, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.9f, 0.3f),
                    new GradientAlphaKey(0.9f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = gradient;

            ps.Play();
        }

        /// <summary>
        /// Collapses the portals one after the other: the home portal starts shrinking only after
        /// the cast portal's roughly one-second collapse has finished.
        /// </summary>
        private static System.Collections.IEnumerator CloseAfter(GameObject castPortal, GameObject homePortal, float seconds)
        {
            yield return new WaitForSeconds(seconds);

            yield return CollapsePortal(castPortal);
            yield return CollapsePortal(homePortal);
        }

        private static System.Collections.IEnumerator CollapsePortal(GameObject portal)
        {
            if (portal == null)
            {
                yield break;
            }

            // The link and collider are removed first, so the portal stops working as a portal
            // while it is still visibly shrinking.
            TrentaPortalLink link = portal.GetComponent<TrentaPortalLink>();
            if (link != null)
            {
                UnityEngine.Object.Destroy(link);
            }

            CapsuleCollider collider = portal.GetComponent<CapsuleCollider>();
            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            // t grows by frame time until it reaches 1, so the shrink lasts about one second at
            // any frame rate. For example, at 60 fps it takes about 60 frames, and the scale is
            // near half of its start value by frame 30.
            float t = 0f;
            Vector3 startScale = portal.transform.localScale;
            while (t < 1f)
            {
                // The object can be destroyed elsewhere between frames. Unity's null check catches
                // that and ends the coroutine.
                if (portal == null)
                {
                    yield break;
                }

                t += Time.deltaTime;
                portal.transform.localScale = Vector3.Lerp(startScale, Vector3.zero, t);
                yield return null;
            }

            if (portal != null)
            {
                UnityEngine.Object.Destroy(portal);
            }
        }

    }

    public static class TrentaProgression
    {
        /// <summary>
        /// Rule values for one progression state, built by GetRules.
        /// </summary>
        public struct TrentaRules
        {
            public float HealthBonus;
        }

        /// <summary>
        /// Nine slots let a state index the arrays directly. After clamping, only indices 1 to 8
        /// are used.
        /// </summary>
        private static readonly TrentaRules[] cache = new TrentaRules[9];
        private static readonly bool[] cached = new bool[9];

        /// <summary>
        /// Out-of-range states are clamped, so state 0 reads state 1's rules and state 12 reads
        /// state 8's. Once a state has been computed, later calls return the cached value without
        /// consulting TrentaConfig again.
        /// </summary>
        public static TrentaRules GetRules(int state)
        {
            state = Mathf.Clamp(state, 1, 8);
            if (cached[state])
            {
                return cache[state];
            }

            TrentaRules rules = new TrentaRules
            {
                HealthBonus = TrentaConfig.Lookup(TrentaConfig.HealthBonusByState, state)
            };

            cache[state] = rules;
            cached[state] = true;
            return rules;
        }

        public static TrentaRules Current
        {
            get
            {
                return GetRules(BossProgressionManager.GetCurrentProgressionState());
            }
        }
    }

    public class TrentaRace : MonoBehaviour
    {
        /// <summary>
        /// Holds the last instance that ran Awake. TrentaPortal uses it as the coroutine host.
        /// </summary>
        public static TrentaRace Instance;

        void Awake()
        {
            Instance = this;
        }

        public void CreateModAssets()
        {
            TrentaStatusEffects.RegisterStatusEffects();
            CreateAwakenedSeedFoods();
            TrentaComposter.Register();
            TrentaHeartwoodGrove.Register();
            TrentaElderRoot.Register();
        }

        /// <summary>
        /// Each entry clones a raw seed prefab into a new consumable item under the awakened name.
        /// Name, description and icons are copied from the raw item, and the food values come from
        /// the entry. A missing prefab is logged and skipped; a prefab without an ItemDrop is
        /// skipped silently.
        /// </summary>
        private void CreateAwakenedSeedFoods()
        {
            foreach (var entry in TrentaConfig.AwakenedSeedFoods)
            {
                GameObject raw = PrefabManager.Cache.GetPrefab<GameObject>(entry.RawPrefabName);
                if (raw == null)
                {
                    Jotunn.Logger.LogWarning("[Trenta] Could not find raw seed prefab: " + entry.RawPrefabName);
                    continue;
                }

                ItemDrop itemDrop = raw.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    continue;
                }

                var awakened = new CustomItem(entry.AwakenedPrefabName, entry.RawPrefabName);

                ItemDrop.ItemData.SharedData shared = awakened.ItemDrop.m_itemData.m_shared;
                shared.m_name = itemDrop.m_itemData.m_shared.m_name;
                shared.m_description = itemDrop.m_itemData.m_shared.m_description;
                shared.m_icons = itemDrop.m_itemData.m_shared.m_icons;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_food = entry.Health;
                shared.m_foodStamina = entry.Stamina;
                shared.m_foodEitr = entry.Eitr;
                shared.m_foodBurnTime = entry.Duration;
                shared.m_foodRegen = entry.Healing;

                ItemManager.Instance.AddItem(awakened);
            }
        }

        /// <summary>
        /// Reads only the local player's custom data, unlike TrentaVisuals.GetPlayerRace, which
        /// checks the networked ZDO first. Returns false when there is no local player or no Race
        /// key.
        /// </summary>
        public static bool IsTrenta()
        {
            return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey("Race") && Player.m_localPlayer.m_customData["Race"] == "Trenta";
        }


        void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            int state = BossProgressionManager.GetCurrentProgressionState();

            // Called every frame with an enabled flag instead of being skipped, so the nest also
            // receives the false case when the player stops being Trenta, dies or is below the
            // unlock state.
            TrentaAbilities.TickHornetsNest(player, IsTrenta() && !player.IsDead() && state >= TrentaConfig.HornetsNestUnlockState);

            // Runs for non-Trenta and dead players as well, so Muspell is reverted before the
            // early return below.
            if (!IsTrenta() || player.IsDead() || state < TrentaConfig.MuspellUnlockState)
            {
                TrentaMuspell.ForceRevert(player);
            }

            if (!IsTrenta() || player.IsDead())
            {
                return;
            }

            // Re-adds the stats effect whenever it is missing, so it returns on the frame after
            // any removal. The hash matches the name given in RegisterStatusEffects.
            if (TrentaStatusEffects.StatsSE != null)
            {
                int seHash = "SE_TrentaStats".GetStableHashCode();
                if (!player.GetSEMan().HaveStatusEffect(seHash))
                {
                    player.GetSEMan().AddStatusEffect(seHash, true, 0, 0f, -1);
                }
            }

            ZNetView zNetView = player.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                // Writes the progression state to the player's ZDO every frame, which makes it
                // available on the networked object.
                zNetView.GetZDO().Set("RacesOfValheim_TrentaState", state);
            }

            TrentaAbilities.Tick(player, state);
        }
    }
}
