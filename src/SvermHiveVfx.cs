/*
 * Adds particle effects under a hive transform by cloning looping particle systems from game
 * prefabs in Jotunn's prefab cache. EnsureFlies copies the systems named for flies from one
 * creature prefab, once per host. SetGas shows or hides a gas holder and builds it through
 * BuildGas the first time it is switched on. BuildGas takes the looping systems of the first
 * listed prefab that yields any and tints them green. Each clone's scaling mode is set to
 * hierarchy, so the holder's local scale sizes the effect. Holders are found again by fixed child
 * names, so repeat calls reuse them.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    /// <summary>
    /// What makes the hive read as a hive: the insects swarming it, and the gas it gives off while
    /// digesting. Both are borrowed from ordinary game objects.
    /// </summary>
    public static class SvermHiveVfx
    {
        private const string FliesName = "SvermFliesVFX";
        private const string GasName   = "SvermGasVFX";
        private const string FliesSource = "Draugr";

        /// <summary>
        /// Adds the swarm once under the host; every looping 'flies' particle system of the source is copied.
        /// </summary>
        public static void EnsureFlies(Transform host, float scale)
        {
            // The child-name lookup makes repeat calls return at once, even when they pass a
            // different scale.
            if (host == null || host.Find(FliesName) != null)
            {
                return;
            }

            // When the source is missing nothing is created, so a later call tries again.
            var source = PrefabManager.Cache.GetPrefab<GameObject>(FliesSource);
            if (source == null)
            {
                return;
            }

            var holder = new GameObject(FliesName);
            holder.transform.SetParent(host, false);
            // With scale 2 the holder sits 2 units up and the swarm is doubled in size.
            holder.transform.localPosition = new Vector3(0f, scale, 0f); // Over the cocoon, not inside its geometry.
            holder.transform.localScale = new Vector3(scale, scale, scale);

            var emitters = 0;
            foreach (var ps in source.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The name match ignores case; systems that do not loop are skipped.
                if (!ps.main.loop || !ps.gameObject.name.ToLowerInvariant().Contains("flies"))
                {
                    continue;
                }
                var emitter = UnityEngine.Object.Instantiate(ps.gameObject, holder.transform);
                emitter.name = ps.gameObject.name;
                emitter.SetActive(true);
                emitter.transform.localPosition = Vector3.zero;
                // Scaled by the hierarchy, so the holder above is what sizes the swarm.
                var main = emitter.GetComponent<ParticleSystem>().main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                emitters++;
            }

            // The empty holder is kept, so later calls find it by name and do not retry.
            if (emitters == 0)
            {
                Logger.LogWarning("[Sverm] No looping 'flies' particles on '" + FliesSource + "'; the colony gets no swarm.");
            }
        }

        /// <summary>
        /// Switches the hive's gas on or off, building it the first time it is switched on.
        /// </summary>
        public static void SetGas(Transform host, bool on, float scale)
        {
            if (host == null)
            {
                return;
            }

            // The holder is reused by name; switching off before the gas was ever built creates
            // nothing.
            var holder = host.Find(GasName);
            if (holder == null)
            {
                if (!on)
                {
                    return;
                }
                holder = BuildGas(host, scale);
                if (holder == null)
                {
                    return;
                }
            }

            // The state is changed only when it differs.
            if (holder.gameObject.activeSelf != on)
            {
                holder.gameObject.SetActive(on);
            }
        }

        // Tried in order; the first source with usable looping particles is used.
        private static readonly string[] GasSources = new[] { "Blob", "BlobElite", "Gjall", "Draugr" };

        /// <summary>
        /// RGBA values, with the gas drawn at half opacity.
        /// </summary>
        private static readonly Color GasColor = new Color(0.35f, 0.85f, 0.25f, 0.5f);

        private static Transform BuildGas(Transform host, float scale)
        {
            var holder = new GameObject(GasName);
            holder.transform.SetParent(host, false);
            // The holder is placed at half the scale height, lower than the swarm's holder.
            holder.transform.localPosition = new Vector3(0f, scale * 0.5f, 0f);
            holder.transform.localScale = new Vector3(scale, scale, scale);

            var emitters = 0;
            foreach (var name in GasSources)
            {
                var source = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (source == null)
                {
                    continue;
                }

                foreach (var ps in source.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!ps.main.loop)
                    {
                        continue;
                    }
                    var lowerName = ps.gameObject.name.ToLowerInvariant();
                    // Looping systems whose names mention flies, drips, drops, rain or splashes
                    // are left out of the gas.
                    if (lowerName.Contains("flies") || lowerName.Contains("drip") || lowerName.Contains("drop")
                        || lowerName.Contains("rain") || lowerName.Contains("splash"))
                    {
                        continue;
                    }

                    var emitter = UnityEngine.Object.Instantiate(ps.gameObject, holder.transform);
                    emitter.name = ps.gameObject.name;
                    emitter.SetActive(true);
                    emitter.transform.localPosition = Vector3.zero;
                    var main = emitter.GetComponent<ParticleSystem>().main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    // The start colour is replaced with the single GasColor, overriding the
                    // source's own colour or gradient.
                    main.startColor = new ParticleSystem.MinMaxGradient(GasColor);
                    emitters++;
                }

                // One source's worth is enough.
                if (emitters > 0)
                {
                    Logger.LogInfo($"[Sverm] Hive gas built from '{name}' ({emitters} systems).");
                    break;
                }
            }

            // The unused holder is destroyed and null is returned, so SetGas leaves the gas off
            // and tries building again on the next switch-on.
            if (emitters == 0)
            {
                Logger.LogWarning("[Sverm] Nothing to build the hive's gas from (" + string.Join(", ", GasSources) + "); it will digest quietly.");
                UnityEngine.Object.Destroy(holder);
                return null;
            }

            return holder.transform;
        }
    }
}
