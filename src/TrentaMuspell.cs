using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    // === MUSPELL FORM ===
    // A visual transformation (the gd_king prefab's visual, scaled up and animated to match the
    // player's own live animation state).
    public static class TrentaMuspell
    {
        private static GameObject currentTransformation;
        private static bool isTransformingSequence;

        // Form-root-local head pivot Y (meters) at a scale of 1.0, measured once when
        // ExecuteTransformation instantiates the form and scaled by the live localScale.y on read.
        // 0 means not measured (or no form, or a degenerate 0-scale root).
        private static float headHeightAtScaleOne;

        /// <summary>
        /// True while the Muspell transformation is currently applied to the local player.
        /// </summary>
        public static bool IsTransformed { get; private set; }

        private static Coroutine formRoutine;

        /// <summary>
        /// Eye height to use while this form is up, measured from the spawned form's head bone and
        /// scaled by its live scale. False when no transformation is live, or the caller is not
        /// the local player.
        /// </summary>
        public static bool TryGetEyeHeight(Player player, out float height)
        {
            height = 0f;
            if (!IsTransformed || currentTransformation == null || headHeightAtScaleOne <= 0f)
            {
                return false;
            }
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            height = headHeightAtScaleOne * currentTransformation.transform.localScale.y;
            return true;
        }

        public static void Toggle(Player player)
        {
            if (isTransformingSequence)
            {
                return;
            }

            if (IsTransformed)
            {
                formRoutine = TrentaRace.Instance.StartCoroutine(RevertRoutine(player));
            }
            else
            {
                formRoutine = TrentaRace.Instance.StartCoroutine(TransformRoutine(player));
            }
        }

        /// <summary>
        /// Starts the revert sequence when the form is fully applied and no sequence is running.
        /// </summary>
        public static void ForceRevert(Player player)
        {
            if (IsTransformed && !isTransformingSequence)
            {
                formRoutine = TrentaRace.Instance.StartCoroutine(RevertRoutine(player));
            }
        }

        /// <summary>
        /// Immediately tears down any Muspell state, including a sequence still in progress, and
        /// restores the player's own body. Returns true if any Muspell state was actually torn down.
        /// </summary>
        public static bool HardResetForReset(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (formRoutine != null && TrentaRace.Instance != null)
            {
                TrentaRace.Instance.StopCoroutine(formRoutine);
            }
            formRoutine = null;

            bool tornDown = IsTransformed || isTransformingSequence || currentTransformation != null;
            if (tornDown)
            {
                if (currentTransformation != null)
                {
                    UnityEngine.Object.Destroy(currentTransformation);
                }
                currentTransformation = null;

                ZNetView zNetView = player.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid())
                {
                    zNetView.GetZDO().Set("RacesOfValheim_MuspellForm", false);
                }

                Transform visualBody = player.transform.Find("Visual");
                if (visualBody != null)
                {
                    visualBody.localScale = Vector3.one;
                    visualBody.gameObject.SetActive(true);
                }
            }

            IsTransformed = false;
            isTransformingSequence = false;

            return tornDown;
        }

        // Re-fires the form's own "spawn" trigger while the form is out.
        public static bool TryPlayRootSummonAnimation()
        {
            if (!IsTransformed || currentTransformation == null)
            {
                return false;
            }

            Animator anim = currentTransformation.GetComponent<Animator>()
                            ?? currentTransformation.GetComponentInChildren<Animator>();
            if (anim == null)
            {
                return false;
            }

            try
            {
                anim.SetTrigger("spawn");
            }
            catch
            {
                // ignored - a missing trigger just drops the animation.
            }

            return true;
        }

        private static IEnumerator TransformRoutine(Player player)
        {
            isTransformingSequence = true;

            ZSyncAnimation zanim = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (zanim != null)
            {
                RaceInput.SuppressGuardianPowerBriefly(2f);
                zanim.SetTrigger("gpower");
            }

            yield return new WaitForSeconds(1.1f);

            SpawnPoofEffect(player);
            yield return new WaitForSeconds(0.1f);

            ExecuteTransformation(player);

            // Grow the form from a fifth of its size to full scale.
            float elapsed = 0f;
            float duration = 0.5f;
            Vector3 startScale = Vector3.one * (TrentaConfig.MuspellScale * 0.2f);
            Vector3 endScale = Vector3.one * TrentaConfig.MuspellScale;

            if (currentTransformation != null)
            {
                currentTransformation.transform.localScale = startScale;
            }

            while (elapsed < duration)
            {
                if (currentTransformation == null)
                {
                    break;
                }
                currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }
            if (currentTransformation != null)
            {
                currentTransformation.transform.localScale = endScale;
            }

            isTransformingSequence = false;
        }

        private static IEnumerator RevertRoutine(Player player)
        {
            isTransformingSequence = true;

            if (currentTransformation != null)
            {
                MuspellFormBehavior behavior = currentTransformation.GetComponent<MuspellFormBehavior>();
                if (behavior != null)
                {
                    behavior.enabled = false;
                }

                float elapsed = 0f;
                float duration = 0.5f;
                Vector3 startScale = currentTransformation.transform.localScale;
                Vector3 endScale = Vector3.one * (TrentaConfig.MuspellScale * 0.2f);

                while (elapsed < duration)
                {
                    if (currentTransformation == null)
                    {
                        break;
                    }
                    currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
            }

            SpawnPoofEffect(player);
            yield return new WaitForSeconds(0.1f);

            ExecuteReversion(player);
            isTransformingSequence = false;
        }

        private static void SpawnPoofEffect(Player player)
        {
            if (player == null)
            {
                return;
            }

            Vector3 spawnPos = player.transform.position + Vector3.up;
            GameObject vfxPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_corpse_destruction_large");
            if (vfxPrefab != null)
            {
                Object.Instantiate(vfxPrefab, spawnPos, Quaternion.identity);
            }
        }

        private static void ExecuteTransformation(Player player)
        {
            Transform visualBody = player.transform.Find("Visual");
            GameObject formPrefab = PrefabManager.Cache.GetPrefab<GameObject>("gd_king");

            if (formPrefab == null || visualBody == null)
            {
                Logger.LogWarning("[Trenta] Muspell: could not find form prefab 'gd_king'.");
                return;
            }

            // Shrink the player's own body to a tiny but nonzero scale.
            visualBody.localScale = Vector3.one * 0.001f;

            Transform formRoot = formPrefab.transform.Find("Visual") ?? formPrefab.transform;
            currentTransformation = Object.Instantiate(formRoot.gameObject, player.transform);
            currentTransformation.transform.localPosition = Vector3.zero;
            currentTransformation.transform.localRotation = Quaternion.identity;

            // Measure the head bone's height above the player, normalized to a scale of 1.
            Transform headBone = currentTransformation.transform.Find(MuspellFormBehavior.HeadPath);
            float spawnScale = currentTransformation.transform.localScale.y;
            headHeightAtScaleOne = headBone != null && spawnScale > 0f
                ? (headBone.position.y - player.transform.position.y) / spawnScale
                : 0f;

            var foundAnimEvent = currentTransformation.GetComponent("AnimEvent");
            if (foundAnimEvent != null)
            {
                Object.Destroy(foundAnimEvent);
            }

            foreach (BaseAI AI in currentTransformation.GetComponentsInChildren<BaseAI>(true))
            {
                Object.Destroy(AI);
            }
            foreach (Character charComp in currentTransformation.GetComponentsInChildren<Character>(true))
            {
                Object.Destroy(charComp);
            }
            foreach (ZNetView netView in currentTransformation.GetComponentsInChildren<ZNetView>(true))
            {
                Object.Destroy(netView);
            }

            currentTransformation.AddComponent<MuspellFormBehavior>();

            // Replicated marker so other clients know this player is in Muspell form.
            ZNetView localNetView = player.GetComponent<ZNetView>();
            if (localNetView != null && localNetView.IsValid())
            {
                localNetView.GetZDO().Set("RacesOfValheim_MuspellForm", true);
            }

            IsTransformed = true;
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trenta_are_muspell_ash_ember_given"), 0, null);
        }

        private static void ExecuteReversion(Player player)
        {
            Transform visualBody = player.transform.Find("Visual");

            if (currentTransformation != null)
            {
                Object.Destroy(currentTransformation);
            }
            currentTransformation = null;

            ZNetView localNetView = player.GetComponent<ZNetView>();
            if (localNetView != null && localNetView.IsValid())
            {
                localNetView.GetZDO().Set("RacesOfValheim_MuspellForm", false);
            }

            if (visualBody != null)
            {
                visualBody.localScale = Vector3.one;
                visualBody.gameObject.SetActive(true);
            }

            IsTransformed = false;
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_trenta_return_rooted_form"), 0, null);
        }
    }

    /// <summary>
    /// Drives the spawned Muspell form's animator off the local player's own visual animator once
    /// per frame, loops its idle clip, and maps the primary/secondary attacks to a stomp and a
    /// root-spike projectile.
    /// </summary>
    public class MuspellFormBehavior : MonoBehaviour
    {
        public const string HeadPath = "Armature/root/spine1/spine2/spine3/head";

        private Animator playerAnim;
        private Animator formAnim;

        // Projectile birth point (the form's head bone).
        private Transform muzzle;

        private bool isAttacking;

        private const string IdleClip = "Unarmed Idle";

        private void Start()
        {
            Transform visualTransform = Player.m_localPlayer.transform.Find("Visual");
            playerAnim = visualTransform.GetComponent<Animator>();

            // Prefer the form's root Animator; fall back to any child Animator if the root has none.
            formAnim = GetComponent<Animator>();
            if (formAnim == null)
            {
                formAnim = GetComponentInChildren<Animator>();
            }

            muzzle = transform.Find(HeadPath);
        }

        private void Update()
        {
            if (playerAnim == null || formAnim == null || Player.m_localPlayer == null)
            {
                return;
            }

            // Leave the animator alone while an attack routine is running.
            if (isAttacking)
            {
                return;
            }

            // --- Grounded state clone ---
            bool isGrounded = playerAnim.GetBool("onGround");
            TrySet(() => formAnim.SetBool("onGround", isGrounded));
            TrySet(() => formAnim.SetBool("inWater", playerAnim.GetBool("inWater")));

            // --- Locomotion clone - forward/sideway speed straight off the player's own
            // animator, zeroed while airborne or crouching. ---
            if (!isGrounded || Player.m_localPlayer.IsCrouching())
            {
                TrySet(() => formAnim.SetFloat("forward_speed", 0f));
                TrySet(() => formAnim.SetFloat("sideway_speed", 0f));
            }
            else
            {
                TrySet(() => formAnim.SetFloat("forward_speed", playerAnim.GetFloat("forward_speed")));
                TrySet(() => formAnim.SetFloat("sideway_speed", playerAnim.GetFloat("sideway_speed")));
            }

            // --- Idle cycle ---
            LoopIdle();

            // --- Attack input: primary = stomp, secondary = root spike; only while grounded. ---
            if (!isGrounded || !RaceInput.Allowed)
            {
                return;
            }
            if (RaceInput.AttackDown(0))
            {
                StartCoroutine(StompRoutine());
            }
            else if (RaceInput.AttackDown(1))
            {
                StartCoroutine(SpikeRoutine());
            }
        }

        // --- IDLE LOOPING ---
        private void LoopIdle()
        {
            if (formAnim.IsInTransition(0))
            {
                return;
            }

            // Loop only while an Idle* clip is genuinely the active, dominant locomotion state.
            bool inIdleState = false;
            foreach (AnimatorClipInfo clipInfo in formAnim.GetCurrentAnimatorClipInfo(0))
            {
                if (clipInfo.clip != null && clipInfo.clip.name == IdleClip && clipInfo.weight >= 0.5f)
                {
                    inIdleState = true;
                    break;
                }
            }
            if (!inIdleState)
            {
                return;
            }

            AnimatorStateInfo stateInfo = formAnim.GetCurrentAnimatorStateInfo(0);
            if (stateInfo.normalizedTime < 1f)
            {
                return;
            }

            formAnim.Play(stateInfo.fullPathHash, 0, 0f);
        }

        // === SAFE ANIMATOR WRITES ===
        private static void TrySet(System.Action set)
        {
            try
            {
                set();
            }
            catch
            {
                // ignored - a missing parameter is dropped silently.
            }
        }

        // === ATTACK CLIPS ===
        // Zero both speed params, fire the trigger, apply the hit mid-clip, reset the trigger,
        // then release.
        private IEnumerator StompRoutine()
        {
            isAttacking = true;
            TrySet(() => formAnim.SetFloat("forward_speed", 0f));
            TrySet(() => formAnim.SetFloat("sideway_speed", 0f));

            // Picks one of the form's two stomp triggers at random.
            string slamTrigger = "stomp" + Random.Range(0, TrentaConfig.MuspellStompTriggerVariants);
            TrySet(() => formAnim.SetTrigger(slamTrigger));

            // Damage half a second in, then hold another half second before releasing.
            yield return new WaitForSeconds(0.5f);
            ExecuteMeleeDamage(TrentaConfig.MuspellStompDamage, TrentaConfig.MuspellStompRadius);
            yield return new WaitForSeconds(0.5f);

            TrySet(() => formAnim.ResetTrigger(slamTrigger));

            isAttacking = false;
        }

        // Spike: the projectile launches 0.4s into "shoot"; the trigger is reset 0.6s later.
        private IEnumerator SpikeRoutine()
        {
            isAttacking = true;
            TrySet(() => formAnim.SetFloat("forward_speed", 0f));
            TrySet(() => formAnim.SetFloat("sideway_speed", 0f));
            TrySet(() => formAnim.SetTrigger("shoot"));

            yield return new WaitForSeconds(0.4f);

            FireSpikeProjectile();

            yield return new WaitForSeconds(0.6f);

            TrySet(() => formAnim.ResetTrigger("shoot"));

            isAttacking = false;
        }

        // === DAMAGE ===
        private void ExecuteMeleeDamage(float baseDamage, float radius)
        {
            Player attacker = Player.m_localPlayer;
            if (attacker == null)
            {
                return;
            }

            // Hitbox centered one meter above the player's feet.
            Vector3 hitCenter = attacker.transform.position + Vector3.up;
            float skillLevel = attacker.GetSkillLevel(Skills.SkillType.Unarmed);
            float totalDmg = baseDamage + skillLevel;

            HashSet<GameObject> hitObjects = new HashSet<GameObject>();

            foreach (Collider hit in Physics.OverlapSphere(hitCenter, radius))
            {
                Character targetActor = hit.GetComponentInParent<Character>();
                if (targetActor == null || targetActor == attacker || targetActor.IsDead())
                {
                    continue;
                }
                if (!hitObjects.Add(targetActor.gameObject))
                {
                    continue;
                }
                if (BaseAI.IsEnemy(attacker, targetActor))
                {
                    DealDamage(attacker, targetActor, totalDmg, HitData.DamageType.Blunt, Vector3.zero);
                }
            }
        }

        // Fires the gdking_root_projectile prefab from the form's head along the look direction.
        private void FireSpikeProjectile()
        {
            Player attacker = Player.m_localPlayer;
            if (attacker == null)
            {
                return;
            }

            GameObject projectilePrefab = ZNetScene.instance.GetPrefab("gdking_root_projectile");
            if (projectilePrefab == null)
            {
                Logger.LogWarning("[Trenta] Muspell: could not find projectile prefab 'gdking_root_projectile'.");
                return;
            }

            Vector3 headPos = muzzle != null ? muzzle.position : attacker.GetEyePoint();
            Vector3 spawnPos = headPos + (attacker.GetLookDir() * 1.5f);
            GameObject obj = Object.Instantiate(projectilePrefab, spawnPos, Quaternion.LookRotation(attacker.GetLookDir()));
            Projectile proj = obj.GetComponent<Projectile>();
            if (proj == null)
            {
                return;
            }

            float skillLevel = attacker.GetSkillLevel(Skills.SkillType.Unarmed);
            HitData hit = new HitData();
            hit.m_damage.m_pierce = TrentaConfig.MuspellSpikeDamage + skillLevel;
            hit.m_skill = Skills.SkillType.Unarmed;
            hit.SetAttacker(attacker);

            proj.Setup(attacker, attacker.GetLookDir() * TrentaConfig.MuspellSpikeVelocity, -1f, hit, null, null);
        }

        // Builds and applies a pierce or blunt hit from the attacker.
        private void DealDamage(Player attacker, Character target, float amount, HitData.DamageType type, Vector3 dir)
        {
            HitData hit = new HitData();
            if (type == HitData.DamageType.Pierce)
            {
                hit.m_damage.m_pierce = amount;
            }
            else
            {
                hit.m_damage.m_blunt = amount;
            }

            hit.m_point = target.GetCenterPoint();
            hit.m_dir = dir;
            hit.m_skill = Skills.SkillType.Unarmed;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(attacker);

            target.Damage(hit);
        }
    }
}
