using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Trenta's per-tick periodic abilities (Photosynthesis trickle, hornet-nest growth, Purple Rain,
    /// Portal and the Muspell toggle).
    /// </summary>
    public static class TrentaAbilities
    {
        private static GameObject hornetSwarm;
        private static Material cachedVfxMaterial;
        private static bool vfxMaterialResolved;

        /// <summary>
        /// Per-tick entry point: Photosynthesis always runs; the keybound abilities unlock by state
        /// (Purple Rain at 3, Portal at 6, Muspell at 8) and only fire while race input is allowed.
        /// </summary>
        public static void Tick(Player player, int state)
        {
            TickPhotosynthesis(player, state);
            if (!RaceInput.Allowed)
                return;

            if (state >= TrentaConfig.PurpleRainUnlockState && RaceInput.IsDownIgnoringHeldKeys(TrentaConfigManagement.PurpleRainKey.Value))
                TryPurpleRain(player);
            if (state >= TrentaConfig.PortalUnlockState && RaceInput.IsDownIgnoringHeldKeys(TrentaConfigManagement.PortalKey.Value))
                TryOpenPortal(player);
            if (state >= TrentaConfig.MuspellUnlockState && RaceInput.IsDownIgnoringHeldKeys(TrentaConfigManagement.MuspellKey.Value))
                TrentaMuspell.Toggle(player);
        }

        /// <summary>
        /// Spawns the hornet-nest swarm when <paramref name="shouldExist"/> is true and none is
        /// alive, and destroys it when false.
        /// </summary>
        public static void TickHornetsNest(Player player, bool shouldExist)
        {
            if (shouldExist && hornetSwarm == null)
                hornetSwarm = TrentaHornetSwarm.Spawn(player);
            else if (!shouldExist && hornetSwarm != null)
            {
                Object.Destroy(hornetSwarm);
                hornetSwarm = null;
            }
        }

        private static float stillTimer;            // source-stillness accumulator (seconds)
        private static bool healPhaseActive;        // currently ticking the rest-heal
        private static float healPhaseTimer;        // accumulator for the heal phase
        private static int healTicksApplied;        // one tick per second of heal phase

        /// <summary>
        /// Photosynthesis: while Trenta stands still in the open (not under a roof) during the day
        /// for <see cref="TrentaConfig.PhotosynthesisStillnessSeconds"/>, we refresh <c>Rested</c>
        /// for a duration that grows with her state, and queue a
        /// <see cref="TrentaConfig.PhotosynthesisHealSeconds"/>-second self-heal that runs while
        /// she remains still.
        /// </summary>
        private static void TickPhotosynthesis(Player player, int state)
        {
            Vector3 vel = player.GetVelocity();
            bool moving = vel.magnitude > TrentaConfig.PhotosynthesisVelocityEpsilon;

            // ---- The self-heal phase -----------------------------------------------
            // Runs after a Photosynthesis trigger; ends after the configured number of ticks (or
            // early if Trenta moves). Each tick heals the configured % of max HP.
            if (healPhaseActive)
            {
                if (moving)
                {
                    healPhaseActive = false;
                    healPhaseTimer = 0f;
                    healTicksApplied = 0;
                    return;
                }
                healPhaseTimer += Time.deltaTime;
                int targetTicks = Mathf.Min(
                    Mathf.FloorToInt(healPhaseTimer),
                    TrentaConfig.PhotosynthesisHealSeconds);
                while (healTicksApplied < targetTicks)
                {
                    float max = player.GetMaxHealth();
                    player.Heal(max * TrentaConfig.PhotosynthesisHealPercentPerSecond, showText: true);
                    healTicksApplied++;
                }
                if (healTicksApplied >= TrentaConfig.PhotosynthesisHealSeconds)
                {
                    healPhaseActive = false;
                    healPhaseTimer = 0f;
                    healTicksApplied = 0;
                }
                return;
            }

            // ---- Stillness / Rested trigger ----------------------------------------
            // Daytime + not under a roof + held still.
            bool eligible =
                EnvMan.instance != null &&
                EnvMan.IsDay() &&
                !Traverse.Create(player).Field<bool>("m_underRoof").Value &&
                !moving;

            if (!eligible)
            {
                stillTimer = 0f;
                return;
            }

            stillTimer += Time.deltaTime;
            if (stillTimer < TrentaConfig.PhotosynthesisStillnessSeconds)
                return;
            stillTimer = 0f;   // reset for the next cycle

            // Refresh Valheim's own Rested status effect. Duration scales with her state
            // (Base + PerBoss × (state - 1), in minutes).
            float minutes = TrentaConfig.PhotosynthesisRestBaseMinutes
                          + TrentaConfig.PhotosynthesisRestMinutesPerBoss * (state - 1);

            SEMan se = player.GetSEMan();
            se.AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
            StatusEffect rested = se.GetStatusEffect(SEMan.s_statusEffectRested);
            if (rested != null)
                rested.m_ttl = minutes * 60f;

            // Kick the heal phase.
            healPhaseActive = true;
            healPhaseTimer = 0f;
            healTicksApplied = 0;
        }

        /// <summary>
        /// Purple Rain (state &gt;= 3): a cooldown-gated burst. Enemies in the radius take poison
        /// damage; other characters are healed. Spawns a short-lived, programmatically-built
        /// particle-burst VFX at the player and starts the cooldown.
        /// </summary>
        private static float lastPurpleRainTime = -1000f;
        private static void TryPurpleRain(Player player)
        {
            float cooldown = TrentaMuspell.IsTransformed ? TrentaConfig.MuspellPurpleRainCooldown : TrentaConfig.PurpleRainCooldown;
            if (Time.time - lastPurpleRainTime < cooldown)
                return;
            lastPurpleRainTime = Time.time;
            TrentaStatusEffects.ApplyCooldownIcon("SE_TrentaPurpleRainCooldown", cooldown);

            // Falls back to the staff-cast pose when the spirit-form animation can't play.
            if (!TrentaMuspell.TryPlayRootSummonAnimation())
            {
                var zanim = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
                if (zanim != null) zanim.SetTrigger("staff_summon");
            }

            SpawnPurpleRainVfx(player);

            var seen = new HashSet<Character>();
            foreach (var hit in Physics.OverlapSphere(player.transform.position, TrentaConfig.PurpleRainRadius))
            {
                if (hit == null) continue;
                var c = hit.GetComponentInParent<Character>();
                if (c == null || c == player || c.IsDead() || !seen.Add(c)) continue;

                if (BaseAI.IsEnemy(player, c))
                {
                    var hd = new HitData();
                    hd.m_damage.m_poison = TrentaConfig.PurpleRainPoisonDamage;
                    hd.SetAttacker(player);
                    hd.m_dir = Vector3.zero;
                    hd.m_point = c.GetCenterPoint();
                    c.Damage(hd);
                }
                else
                {
                    c.Heal(TrentaConfig.PurpleRainHealAmount, showText: true);
                }
            }
        }

        private static void SpawnPurpleRainVfx(Player player)
        {
            // The greydwarf shaman supplies a particle material, borrowed once and shared by every
            // instance (the shaman prefab is never mutated).
            const string PurpleVfxSource = "Greydwarf_Shaman";
            if (!vfxMaterialResolved)
            {
                vfxMaterialResolved = true;
                var src = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(PurpleVfxSource);
                if (src != null)
                {
                    var psr = src.GetComponentInChildren<ParticleSystemRenderer>(true);
                    if (psr != null) cachedVfxMaterial = psr.material;
                }
                else
                    Logger.LogWarning($"[Trenta] Purple Rain: '{PurpleVfxSource}' not in the prefab cache; falling back to Unity's default particle material for this session.");
            }

            var go = new GameObject("TrentaPurpleRainVFX");
            go.transform.SetParent(player.transform, false);
            go.transform.localPosition = new Vector3(0f, 3f, 0f);
            var ps = go.AddComponent<ParticleSystem>();

            var main = ps.main;
            main.loop = false;
            main.duration = 1.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
            main.gravityModifier = 1.2f;   // scaled-down rain
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;

            var emission = ps.emission;
            emission.rateOverTime = 250f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = TrentaConfig.PurpleRainRadius * 0.6f;

            var rend = ps.GetComponent<ParticleSystemRenderer>();
            if (cachedVfxMaterial != null)
                rend.material = cachedVfxMaterial;

            // Fade in, hold, fade out.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(TrentaConfig.PurpleRainVfxColor, 0f), new GradientColorKey(TrentaConfig.PurpleRainVfxColor, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.2f),
                        new GradientAlphaKey(0.85f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            ps.Play();

            // Self-destruct the whole object once it's done (main.duration + max lifetime ~4 s is
            // a comfortable margin).
            if (TrentaRace.Instance != null)
                TrentaRace.Instance.StartCoroutine(DestroyAfter(go, 4f));
            else
                Object.Destroy(go, 4f);
        }

        private static IEnumerator DestroyAfter(GameObject obj, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (obj != null)
                Object.Destroy(obj);
        }

        /// <summary>
        /// Portal (state &gt;= 6): opens a portal a few metres ahead whose destination is the local
        /// player's custom spawn point, or the original spawn point when none is set. Cooldown-gated.
        /// </summary>
        private static float lastPortalTime = -100000f;
        private static void TryOpenPortal(Player player)
        {
            if (Time.time - lastPortalTime < TrentaConfig.PortalCooldown)
                return;

            var pp = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (pp == null) return;
            Vector3 returnPoint = pp.HaveCustomSpawnPoint()
                ? pp.GetCustomSpawnPoint()
                : PlayerProfile.m_originalSpawnPoint;
            lastPortalTime = Time.time;

            TrentaStatusEffects.ApplyCooldownIcon("SE_TrentaPortalCooldown", TrentaConfig.PortalCooldown);

            var zanim = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (zanim != null) zanim.SetTrigger("staff_summon");   // same cast beat as Purple Rain

            Vector3 spawnCenter = player.transform.position
                                + player.transform.forward * TrentaConfig.PortalSpawnDistance;
            TrentaPortal.Open(player, spawnCenter, returnPoint);
        }
    }
}
