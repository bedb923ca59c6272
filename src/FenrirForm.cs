/*
 * Turns the local player's fenring-form input into moves and shares them with other clients
 * through the player's ZDO. FenrirFormBehavior runs on the local form: it mirrors locomotion,
 * reads the howl key and three attack buttons, runs one timed coroutine per move and publishes
 * each trigger, with optional sound names, under FenrirAttackSync.Key; fire breath travels
 * separately as a bool under FireKey. RemoteFenrirAnimator polls both keys each frame on a form
 * object and replays trigger, sound, breath pose and flames there. Only the local caster's
 * ExecuteClawDamage deals damage; the replay side is purely visual and audible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RacesOfValheim
{
    /// <summary>
    /// Static helpers used by both sides: the two ZDO key names, publishing, and building the flame
    /// effect.
    /// </summary>
    public static class FenrirAttackSync
    {
        public const string Key = "RacesOfValheim_FenrirAttack";
        public const string FireKey = "RacesOfValheim_FenrirFire";

        /// <summary>
        /// Returns null without a player, a scene or the fx_fenring_flames prefab. Otherwise the
        /// flames are parented to the player and held by CultistFlameFollow; their timed
        /// self-destruction is removed and particles and audio loop, so they last until the caller
        /// destroys them, which RemoteFenrirAnimator does when the fire key clears.
        /// </summary>
        public static GameObject SpawnFlames(Player player)
        {
            if (player == null || ZNetScene.instance == null)
                return null;

            var prefab = ZNetScene.instance.GetPrefab("fx_fenring_flames");
            if (prefab == null)
                return null;

            var flames = UnityEngine.Object.Instantiate(prefab, MouthPoint(player), player.transform.rotation, player.transform);

            var holder = flames.AddComponent<CultistFlameFollow>();
            holder.Player = player;

            var lifetime = flames.GetComponent<TimedDestruction>();
            if (lifetime != null)
            {
                // Cancelling invokes before removing the component stops any destroy call it had
                // already scheduled.
                lifetime.CancelInvoke();
                UnityEngine.Object.Destroy(lifetime);
            }

            foreach (var burst in flames.GetComponentsInChildren<ParticleSystem>())
            {
                var main = burst.main;
                // Particles live a fifth longer, e.g. 1.0 s becomes 1.2 s.
                main.startLifetimeMultiplier *= 1.2f;
                main.loop = true;
            }

            foreach (var sound in flames.GetComponentsInChildren<ZSFX>())
            {
                // With fade-out on awake cleared and the AudioSource looping, the sound keeps
                // running for as long as the flames exist.
                sound.m_fadeOutOnAwake = false;
                var audio = sound.GetComponent<AudioSource>();
                if (audio != null)
                    audio.loop = true;
            }

            return flames;
        }

        public static Vector3 MouthPoint(Player player)
        {
            return MouthPoint(player, FindMouth(player));
        }

        /// <summary>
        /// With a bone the point sits 0.3 units ahead of it along the caster's facing, so it
        /// follows head movement.
        /// </summary>
        public static Vector3 MouthPoint(Player player, Transform bone)
        {
            var caster = player.transform;
            if (bone != null)
                return bone.position + caster.forward * 0.3f;
            /* No bone at all: a point in front of the caster stands in for the mouth. */
            return caster.position + Vector3.up * 1.5f + caster.forward;
        }

        /// <summary>
        /// Bone names are tried in MouthBones order, so a Jaw anywhere beats any Head. Within a
        /// name, active direct children other than Visual are searched depth-first, inactive bones
        /// skipped, and the name compared ignoring case; null when nothing matches.
        /// </summary>
        public static Transform FindMouth(Player player)
        {
            var caster = player.transform;
            foreach (var name in MouthBones)
                foreach (Transform child in caster)
                {
                    if (child.name == "Visual" || !child.gameObject.activeInHierarchy)
                        continue;

                    foreach (var bone in child.GetComponentsInChildren<Transform>())
                        if (string.Equals(bone.name, name, StringComparison.OrdinalIgnoreCase))
                            return bone;
                }
            return null;
        }

        /// <summary>
        /// The bool stays set until PublishFire(false); remotes act only on its changes, as breath
        /// start and stop.
        /// </summary>
        public static void PublishFire(bool on)
        {
            var player = Player.m_localPlayer;
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
                return;

            view.GetZDO().Set(FireKey, on);
        }

        /* Sound names are appended after a second separator so a caller may pass none at all. */
        private static int seq = 0;

        /// <summary>
        /// FindMouth tries every child for Jaw before looking for Head.
        /// </summary>
        private static readonly string[] MouthBones = { "Jaw", "Head" };

        /// <summary>
        /// Writes trigger#seq or trigger#seq#sfx1|sfx2; e.g. with seq at 4, Publish("attack_claw0",
        /// "sfx_fenring_claw_start") writes attack_claw0#5#sfx_fenring_claw_start. The static
        /// counter makes each payload differ, so repeating one move still reads as a change to
        /// remotes, which compare whole strings.
        /// </summary>
        public static void Publish(string trigger, params string[] sfx)
        {
            var player = Player.m_localPlayer;
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
                return;

            seq++;
            var payload = trigger + "#" + seq;
            if (sfx != null && sfx.Length > 0)
                payload = payload + "#" + string.Join("|", sfx);

            view.GetZDO().Set(Key, payload);
        }
    }

    /// <summary>
    /// Replay side: finds its Player and the form and Visual animators lazily, retrying each frame
    /// until all exist, then every frame replays attacks, then fire, then mirrors locomotion.
    /// </summary>
    public class RemoteFenrirAnimator : MonoBehaviour
    {
        private readonly FormLocomotion locomotion = new FormLocomotion();
        private Player player;
        private Animator playerAnim;
        private Animator formAnim;
        private ZNetView nview;

        /// <summary>
        /// Last payload seen; null means nothing read yet, which makes ReplayAttack skip whatever
        /// was already stored.
        /// </summary>
        private string lastAttack;

        private GameObject flames;

        /// <summary>
        /// breathing holds the previous frame's fire bool so rising and falling edges can be told
        /// apart; breathStarted is when the rising edge was seen, for FlamesDue.
        /// </summary>
        private bool breathing;
        private float breathStarted;

        private void OnDestroy()
        {
            // The flames are parented to the player, not this object, so they must be destroyed
            // explicitly.
            if (flames != null)
                Destroy(flames);
        }

        private void Update()
        {
            if (player == null)
                player = GetComponentInParent<Player>();
            if (player == null)
                return;

            if (formAnim == null)
                formAnim = GetComponent<Animator>() ?? GetComponentInChildren<Animator>();

            if (playerAnim == null)
            {
                var visual = player.transform.Find("Visual");
                if (visual != null)
                    playerAnim = visual.GetComponent<Animator>();
            }

            // nview is fetched only inside ReplayAttack, so it must run before ReplayFire, which
            // returns early without it.
            if (formAnim == null || playerAnim == null)
                return;

            ReplayAttack();
            ReplayFire();
            locomotion.Mirror(formAnim, playerAnim, player);
        }

        private void ReplayFire()
        {
            if (nview == null || !nview.IsValid())
                return;

            var burning = nview.GetZDO().GetBool(FenrirAttackSync.FireKey, false);
            // Rising edge: roar once and stamp the start time.
            if (burning && !breathing)
            {
                breathing = true;
                breathStarted = Time.time;
                FenrirCreatureSound.PlayFireRoar(player.transform.position);
            }

            if (burning)
            {
                CultistBreathClip.Hold(formAnim);

                // Flames wait for FlamesDue and spawn at most once per breath, since the field
                // stays set until release.
                if (flames == null && CultistBreathClip.FlamesDue(formAnim, breathStarted))
                    flames = FenrirAttackSync.SpawnFlames(player);
            }
            else if (breathing)
            {
                // Falling edge: release the held pose and remove the flames.
                breathing = false;
                CultistBreathClip.Release(formAnim, player);
                if (flames != null)
                {
                    Destroy(flames);
                    flames = null;
                }
            }

            // Only controllers that declare a Bool named attack_fire receive it.
            foreach (var parameter in formAnim.parameters)
                if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == "attack_fire")
                {
                    formAnim.SetBool("attack_fire", burning);
                    break;
                }
        }

        private void PlayAttackSound(string[] names)
        {
            foreach (var name in names)
            {
                if (name.StartsWith("@"))
                {
                    FenrirCreatureSound.PlayHowl(name.Substring(1), player.transform.position);
                    return;
                }

                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab != null && IsSoundPrefab(prefab))
                {
                    FenrirCreatureSound.Spawn(prefab, player.transform.position);
                    return;
                }
            }
        }

        /* Only plain, local sound effects are replayed: a root prefab carrying a ZSFX and no network view. */
        private static bool IsSoundPrefab(GameObject prefab)
        {
            return prefab.transform.parent == null &&
                prefab.GetComponentInChildren<ZSFX>(true) != null &&
                prefab.GetComponentInChildren<ZNetView>(true) == null;
        }

        private void ReplayAttack()
        {
            if (nview == null)
                nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;

            // A missing key reads as an empty string.
            var current = nview.GetZDO().GetString(FenrirAttackSync.Key, "");
            if (lastAttack == null)
            {
                /* Never replay a key that was already in place when this behaviour first looked -
                   it would fire the instant someone wanders into range of an old caster. */
                lastAttack = current;
                return;
            }
            // Empty or unchanged payloads do nothing, so each publish is replayed once per
            // observer.
            if (string.IsNullOrEmpty(current) || current == lastAttack)
                return;
            lastAttack = current;

            // parts[1] is the sequence number, there only to make the string change; parts[2],
            // when present, is the pipe-separated sound list.
            var parts = current.Split('#');
            var trigger = parts[0];

            if (parts.Length > 2)
                PlayAttackSound(parts[2].Split('|'));

            // The trigger fires only if this form's controller declares it; any other name is
            // ignored.
            foreach (var parameter in formAnim.parameters)
                if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == trigger)
                {
                    formAnim.SetTrigger(trigger);
                    break;
                }
        }
    }

/// <summary>
/// Local form controller. One move at a time: isAttacking blocks input until the move's coroutine
/// clears it, and FormAnimGuard ends a move that stays busy too long.
/// </summary>
public class FenrirFormBehavior : MonoBehaviour
    {
        private const string FormLabel = "Fenring";

        private Animator playerAnim;
        private Animator fenrirAnim;

        private bool attacking;
        /// <summary>
        /// The setter copies the flag into FenrirForms.LocalAttacking so other code can see the
        /// local form is mid-move.
        /// </summary>
        private bool isAttacking
        {
            get { return attacking; }
            set
            {
                attacking = value;
                FenrirForms.LocalAttacking = value;
            }
        }

        private void Start()
        {
            // Expects the local player to exist with a Visual child carrying an Animator.
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            fenrirAnim = GetComponent<Animator>();
            if (fenrirAnim == null)
                fenrirAnim = GetComponentInChildren<Animator>();
        }

        private readonly FormLocomotion locomotion = new FormLocomotion();

        private float busySince = -1f;

        private void Update()
        {
            // The guard's release stops every coroutine, so the move's own reset never runs; the
            // flag and the triggers are cleared here instead.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                isAttacking = false;
                if (fenrirAnim != null)
                {
                    fenrirAnim.ResetTrigger("attack_claw0");
                    fenrirAnim.ResetTrigger("attack_claw1");
                    fenrirAnim.ResetTrigger("attack_jump");
                }
            }

            if (playerAnim == null || fenrirAnim == null)
                return;

            // While a move runs, the short-circuit skips Mirror, so the zeroed speeds hold; input
            // is read only when Mirror returns true and RaceInput.Allowed.
            if (!isAttacking && locomotion.Mirror(fenrirAnim, playerAnim, Player.m_localPlayer) && RaceInput.Allowed)
            {
                // Priority is howl, heavy (button 1), light (button 0), jump (button 2), one move
                // per frame; stamina is spent only on the branch reached, and a failed spend lets
                // the next button be checked.
                if (RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value))
                {
                    StartCoroutine(HowlRoutine());
                }
                else if (RaceInput.AttackDown(1) && FormMelee.TrySpendStamina(Player.m_localPlayer,
                    FenrirConfig.FenringHeavyClawStamina.Value, Skills.SkillType.Unarmed))
                {
                    // Heavy: hit lands 0.5 s in, input locked 1.2 s in total.
                    StartCoroutine(ClawRoutine("attack_claw1", FenrirConfig.FenringHeavyClawDamage.Value, 1.2f, 0.5f));
                }
                else if (RaceInput.AttackDown(0) && FormMelee.TrySpendStamina(Player.m_localPlayer,
                    FenrirConfig.FenringLightClawStamina.Value, Skills.SkillType.Unarmed))
                {
                    StartCoroutine(ClawRoutine("attack_claw0", FenrirConfig.FenringLightClawDamage.Value, 1f, 0.4f));
                }
                else if (RaceInput.AttackDown(2) && FormMelee.TrySpendStamina(Player.m_localPlayer,
                    FenrirConfig.FenringJumpAttackStamina.Value, Skills.SkillType.Unarmed))
                {
                    StartCoroutine(JumpAttackRoutine());
                }
            }
        }

        /* First resolvable name wins. */
        private void PlaySFX(params string[] prefabNames)
        {
            foreach (var name in prefabNames)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab != null)
                {
                    FenrirCreatureSound.Spawn(prefab, Player.m_localPlayer.transform.position);
                    return;
                }
            }

            // Warns when none of the names resolves.
            Jotunn.Logger.LogWarning("[FenrirForm] Nessun suono trovato tra: " + string.Join(", ", prefabNames));
        }

        private IEnumerator HowlRoutine()
        {
            isAttacking = true;
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);

            fenrirAnim.SetTrigger("attack_taunt");
            FenrirAttackSync.Publish("attack_taunt", "@Fenring");
            FenrirCreatureSound.PlayHowl(FormLabel, Player.m_localPlayer.transform.position);

            yield return new WaitForSeconds(2.0f);
            isAttacking = false;
        }

        /// <summary>
        /// Timeline: trigger and start sound at 0, hit sound and damage at dmgDelay, unlock at
        /// lockDuration. Light claw: hit at 0.4 s, 0.6 s more, 1.0 s total; if lockDuration is not
        /// above dmgDelay there is no second wait.
        /// </summary>
        private IEnumerator ClawRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            isAttacking = true;
            // Leaves the howl state before the strike animation.
            FormAnimGuard.LeaveHowl(fenrirAnim);
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);

            fenrirAnim.SetTrigger(triggerName);
            // Remotes receive the start sound in the payload; the hit sound below plays locally
            // only.
            FenrirAttackSync.Publish(triggerName, "sfx_fenring_claw_start");
            PlaySFX("sfx_fenring_claw_start");

            yield return new WaitForSeconds(dmgDelay);

            PlaySFX("sfx_fenring_claw_hit");
            ExecuteClawDamage(baseDamage);

            float remainingDelay = lockDuration - dmgDelay;
            if (remainingDelay > 0) yield return new WaitForSeconds(remainingDelay);

            // Clears the trigger in case the animator never consumed it, so it cannot start a
            // second strike later.
            fenrirAnim.ResetTrigger(triggerName);
            isAttacking = false;
        }

        private IEnumerator JumpAttackRoutine()
        {
            isAttacking = true;
            FormAnimGuard.LeaveHowl(fenrirAnim);
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);

            // 0.75 s windup, a 0.2 s dash moved each physics step, then damage and 0.55 s
            // recovery: about 1.5 s locked. The publish carries no sounds.
            float windupTime = 0.75f;
            float dashDuration = 0.2f;

            fenrirAnim.SetTrigger("attack_jump");
            FenrirAttackSync.Publish("attack_jump");

            yield return new WaitForSeconds(windupTime);

            float elapsedDash = 0f;
            // Each step moves speed times fixedDeltaTime; e.g. speed 10 at 0.02 s is 0.2 units
            // over about 10 steps, roughly 2 units. Upward speed is added only in the first 0.1 s.
            while (elapsedDash < dashDuration)
            {
                if (Player.m_localPlayer != null)
                {
                    var rb = Player.m_localPlayer.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        Vector3 forwardVel = Player.m_localPlayer.transform.forward * FenrirConfig.FenringJumpDashSpeed.Value;

                        if (elapsedDash < dashDuration / 2f)
                        {
                            forwardVel += Vector3.up * FenrirConfig.FenringJumpDashUpwardSpeed.Value;
                        }
                        rb.MovePosition(rb.position + forwardVel * Time.fixedDeltaTime);
                    }
                }

                elapsedDash += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            PlaySFX("sfx_fenring_claw_hit");
            ExecuteClawDamage(FenrirConfig.FenringJumpAttackDamage.Value);
            yield return new WaitForSeconds(0.55f);

            fenrirAnim.ResetTrigger("attack_jump");
            isAttacking = false;
        }

        /// <summary>
        /// Skipped when FormStagger.AttackInterrupted. Damage is base plus unarmed skill level as
        /// slash, e.g. base 20 at skill 15 deals 35.
        /// </summary>
        private void ExecuteClawDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null || FormStagger.AttackInterrupted) return;

            Vector3 localPos = Player.m_localPlayer.transform.position;
            // Sphere centre sits 1.5 ahead of and 1 above the caster's feet.
            Vector3 center = localPos + Player.m_localPlayer.transform.forward * 1.5f + (Vector3.up * 1f);
            float radius = FenrirConfig.FenringAttackRadius.Value;

            float unarmedSkillLevel = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            float finalDamage = baseDamage + unarmedSkillLevel;

            int hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] hitColliders = Physics.OverlapSphere(center, radius, hitMask);

            FormMelee.LogSwing(FormLabel, hitColliders.Length);

            // Several colliders can belong to one target; this set gives each at most one hit per
            // swing.
            var hitObjects = new HashSet<GameObject>();
            bool hitCharacter = false;

            foreach (var hitCollider in hitColliders)
            {
                // Skips the caster's own colliders, those on its rigidbody and its own Character.
                if (hitCollider.gameObject == Player.m_localPlayer.gameObject) continue;
                if (hitCollider.attachedRigidbody != null && hitCollider.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                var destructible = hitCollider.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    if (destructible is Character c && c == Player.m_localPlayer) continue;

                    var hitObj = (destructible as MonoBehaviour)?.gameObject;
                    if (hitObj != null && hitObjects.Contains(hitObj)) continue;

                    Vector3 attackPoint = hitCollider.bounds.center;
                    Vector3 toTarget = (attackPoint - localPos).normalized;
                    float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, toTarget);
                    // Measured from the feet to the collider's bounds centre: under 70 degrees off
                    // facing, a 140-degree arc.
                    if (angle >= 70f)
                    {
                        FormMelee.LogMiss(FormLabel, hitCollider, string.Format("outside the swing arc ({0:0} deg)", angle));
                        continue;
                    }

                    string blocker;
                    // Tested from 1.5 above the feet to the sphere centre; blocker names what was
                    // in the way.
                    if (!FormMelee.CanReach(localPos + Vector3.up * 1.5f, center, hitCollider, destructible, out blocker))
                    {
                        FormMelee.LogMiss(FormLabel, hitCollider, "no clear line, blocked by '" + blocker + "'");
                        continue;
                    }

                    HitData hitData = new HitData();
                    hitData.m_damage.m_slash = finalDamage;
                    hitData.m_pushForce = FenrirConfig.FenringPushForce.Value;
                    hitData.m_point = attackPoint;
                    /* Push the defender the way the caster is facing. */
                    hitData.m_dir = Player.m_localPlayer.transform.forward;
                    hitData.m_skill = Skills.SkillType.Unarmed;
                    hitData.m_dodgeable = true;
                    hitData.m_blockable = true;
                    hitData.m_hitType = HitData.HitType.PlayerHit;
                    hitData.m_toolTier = 0;
                    hitData.SetAttacker(Player.m_localPlayer);

                    // Marked only once arc and reach pass, so another collider of the same target
                    // may still land if this one failed.
                    if (hitObj != null) hitObjects.Add(hitObj);

                    FormMelee.LogHit(FormLabel, destructible, finalDamage);
                    destructible.Damage(hitData);
                    FormMelee.GrantAdrenaline(destructible, 1f);

                    if (destructible is Character)
                    {
                        hitCharacter = true;
                    }
                }
            }

            // The skill rises once per swing that hit at least one Character, however many were
            // hit.
            if (hitCharacter)
            {
                FormMelee.RaiseSkill(Skills.SkillType.Unarmed, 1f);
            }
        }
    }
}
