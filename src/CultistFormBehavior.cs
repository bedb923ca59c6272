/*
 * Runs the local player's cultist form. Each frame, Update does one of three things: it clears an
 * attack that has stuck, it copies the player's movement onto the form's animator, or it reads
 * input and starts one action. Howl, claw and double claw run as coroutines that hold the shared
 * attacking flag. The claw coroutines wait for the animation's hit event, counted in
 * FenrirForms.AttackEvents, before dealing slash damage in a sphere in front of the player, and
 * then wait out the clip. Holding the secondary attack starts a fire breath that Update keeps
 * going every frame. Once the flames show, it drains Eitr and deals fire damage every 0.2 seconds
 * until it is released. Starts and stops are published through FenrirAttackSync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;

namespace RacesOfValheim
{
    public class CultistFormBehavior : MonoBehaviour
    {
        private const string FormLabel = "Cultist";
        /// <summary>
        /// The setter copies the value into FenrirForms.LocalAttacking, so other code sees this
        /// form as busy; always assign through the property, not the backing field.
        /// </summary>
        private bool isAttacking { get => attacking;
            set { attacking = value; FenrirForms.LocalAttacking = value; } }
        private Animator playerAnim;
        private Animator cultistAnim;

        private bool isShootingFire;
        private float fireTimer;
        private GameObject fireEffectInstance;

        private readonly FormLocomotion locomotion = new FormLocomotion();

        private void Start()
        {
            // The player's own animator is the source that Update copies movement from onto the
            // form.
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            cultistAnim = GetComponent<Animator>();
            
            // Falls back to an animator on a child when the form's model sits below this object.
            if (cultistAnim == null)
            {
                cultistAnim = GetComponentInChildren<Animator>();
            }
        }

        /// <summary>
        /// Passed by ref to FormAnimGuard.Stuck, which keeps it from frame to frame; it starts at
        /// -1.
        /// </summary>
        private float busySince = -1f;
        private bool attacking;

        private void Update()
        {
            // A single attack/taunt/breath state we never come back from would
            // otherwise hold `attacking` forever and strand the form.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                // Stopping every coroutine ends the claw or howl routine that would otherwise
                // clear the flag and its trigger later, so they are cleared here instead.
                StopAllCoroutines();
                isAttacking = false;
                if (cultistAnim != null)
                {
                    cultistAnim.ResetTrigger("attack_claw");
                    cultistAnim.ResetTrigger("attack_claw_double");
                }
            }


            // Nothing runs until Start has found both animators.
            if (playerAnim == null || cultistAnim == null) return;

            // The fire breath sets FenrirForms.LocalAttacking directly and never this flag, so
            // during a breath Update still reaches the input code below every frame.
            if (isAttacking)
            {
                return;
            }

            // Input is only read on frames where Mirror returns true; on any other frame, an
            // ongoing breath is stopped in the else branch.
            if (locomotion.Mirror(cultistAnim, playerAnim, Player.m_localPlayer))
            {
                // While they are typing in chat, any key that happens to be the
                // attack or the howl button is ignored.
                bool allowed = RaceInput.Allowed;

                // Holding secondary breathes fire, and the fire needs Eitr.
                // Without any, say so once instead of silently doing nothing.
                bool holdingFire = allowed
                    && RaceInput.AttackHeld(RaceInput.SecondaryAttack)
                    && !Player.m_localPlayer.IsStaggering();
                // With no Eitr left, holding the button counts as releasing it, so an ongoing
                // breath ends through StopFire below.
                if (holdingFire && Player.m_localPlayer.GetEitr() <= 0f)
                {
                    SayNoEitr();
                    holdingFire = false;
                }

                if (holdingFire)
                {
                    // The first held frame starts the breath and every later held frame advances
                    // it.
                    if (!isShootingFire) StartFire();
                    else UpdateFire();
                }
                else if (isShootingFire)
                {
                    StopFire();
                }

                // The howl can't start during a breath.
                if (allowed && !isShootingFire && RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value))
                {
                    StartCoroutine(HowlRoutine());
                }
                // The && chain stops before TrySpendStamina unless the button was pressed and no
                // breath is running, so stamina is only spent on an attack that starts. If primary
                // and third are pressed in the same frame, primary wins.
                if (allowed && RaceInput.AttackDown(RaceInput.PrimaryAttack) && !isShootingFire
                    && FormMelee.TrySpendStamina(Player.m_localPlayer,
                        FenrirConfig.CultistClawStamina.Value, Skills.SkillType.Unarmed))
                {
                    StartCoroutine(ClawRoutine());
                }
                else if (allowed && RaceInput.AttackDown(RaceInput.ThirdAttack) && !isShootingFire
                    && FormMelee.TrySpendStamina(Player.m_localPlayer,
                        FenrirConfig.CultistDoubleClawStamina.Value, Skills.SkillType.Unarmed))
                {
                    StartCoroutine(DoubleClawRoutine());
                }
            }
            else
            {
                if (isShootingFire)
                {
                    StopFire();
                }
            }
        }


        /// <summary>
        /// Walks the names in order and plays only the first prefab found in the Jotunn cache, at
        /// the player's position; if none is found, a warning is logged.
        /// </summary>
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
            Jotunn.Logger.LogWarning("[CultistForm] Nessun suono trovato tra: " + string.Join(", ", prefabNames));
        }

        private IEnumerator HowlRoutine()
        {
            isAttacking = true;
            // Speeds are zeroed so the form stands still through the taunt.
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);
            cultistAnim.SetTrigger("attack_taunt");
            FenrirAttackSync.Publish("attack_taunt", "@Fenring_Cultist");
            FenrirCreatureSound.PlayHowl("Fenring_Cultist", Player.m_localPlayer.transform.position);
            // A fixed two-second lock, not tied to the clip's length.
            yield return new WaitForSeconds(2f); 
            isAttacking = false;
        }

        // Told about once every few seconds so it does not spam while the
        // button is held.
        private float lastNoEitrMessage = -100f;
        /// <summary>
        /// The field starts at -100, so the first call always shows the message. For example, calls
        /// at 10 s and 12 s show once, and the next message appears at 13 s or later.
        /// </summary>
        private void SayNoEitr()
        {
            if (Player.m_localPlayer == null) return;
            if (Time.time - lastNoEitrMessage < 3f) return;
            lastNoEitrMessage = Time.time;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_fenrir_only_breath_comes_out_fire"));
        }

        /// <summary>
        /// Static, so other code can read it without a reference to this component; true from
        /// StartFire until StopFire or OnDestroy.
        /// </summary>
        public static bool LocalBreathing { get; private set; }

        private void StartFire()
        {
            // A breath already running is never restarted.
            if (Player.m_localPlayer == null || isShootingFire)
            {
                return;
            }
            isShootingFire = true;
            LocalBreathing = true;
            FenrirForms.LocalAttacking = true;
            // Resets the flame phase and the start time, so UpdateFire waits for the flames again
            // on each new breath.
            flaming = false;
            fireStarted = Time.time;
            fireTimer = 0f;
            // Leaves any howl before the breath trigger is set.
            FormAnimGuard.LeaveHowl(cultistAnim);
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            FenrirAttackSync.PublishFire(true);
            FenrirCreatureSound.PlayFireRoar(Player.m_localPlayer.transform.position);
            // The flames do not appear with the start of the animation: they
            // appear with its final part.
            cultistAnim.SetTrigger("attack_flames");
            FenrirAttackSync.Publish("attack_flames");
        }

        private bool flaming;
        private float fireStarted;

        /// <summary>
        /// Called every frame the button stays held after StartFire.
        /// </summary>
        private void UpdateFire()
        {
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            CultistBreathClip.Hold(cultistAnim);

            // The first part of the breath plays with no flames at all. The
            // interval before does not tick while they are away, so the cost only
            // starts once they are there.
            if (!flaming)
            {
                // Until FlamesDue returns true for this breath's start time, the frame ends here:
                // no Eitr is drained, no damage is dealt and no flame effect is spawned.
                if (!CultistBreathClip.FlamesDue(cultistAnim, fireStarted))
                {
                    return;
                }
                flaming = true;
                // The flame effect is spawned once per breath, and StopFire destroys it.
                if (fireEffectInstance == null)
                {
                    fireEffectInstance = FenrirAttackSync.SpawnFlames(Player.m_localPlayer);
                }
            }
            // The per-second drain is scaled by frame time; at 10 per second and 60 fps, each
            // frame takes about 0.167 Eitr.
            Player.m_localPlayer.UseEitr(FenrirConfig.CultistFireEitrDrainPerSecond.Value * Time.deltaTime);

            // The timer is reset to zero rather than reduced by 0.2, so leftover time is dropped;
            // this gives about five damage ticks a second at steady frame rates.
            fireTimer += Time.deltaTime;
            if (fireTimer >= 0.2f)
            {
                fireTimer = 0f;
                ExecuteFireDamage();
            }
        }

        /// <summary>
        /// Other players are only told to stop if a breath was running, but LocalBreathing is
        /// always cleared.
        /// </summary>
        private void OnDestroy()
        {
            // If the form goes away while still breathing, the other players are
            // told to stop and the local flags are cleared.
            if (isShootingFire)
            {
                FenrirAttackSync.PublishFire(false);
            }
            if (isShootingFire || attacking)
            {
                FenrirForms.LocalAttacking = false;
            }
            LocalBreathing = false;
            if (fireEffectInstance != null)
            {
                UnityEngine.Object.Destroy(fireEffectInstance);
                fireEffectInstance = null;
            }
        }

        /// <summary>
        /// Undoes StartFire. Resetting the trigger keeps a leftover breath trigger from firing
        /// later, and CultistBreathClip.Release is given the animator and the player once the
        /// breath ends.
        /// </summary>
        private void StopFire()
        {
            isShootingFire = false;
            LocalBreathing = false;
            FenrirForms.LocalAttacking = false;
            flaming = false;

            cultistAnim.ResetTrigger("attack_flames");
            FenrirAttackSync.PublishFire(false);

            CultistBreathClip.Release(cultistAnim, Player.m_localPlayer);

            if (fireEffectInstance != null)
            {
                UnityEngine.Object.Destroy(fireEffectInstance);
                fireEffectInstance = null;
            }
        }

        /// <summary>
        /// One damage tick. The centre is 2.5 forward and 1 up from the player's feet. Damage is
        /// the base plus skill times scaling; for example, a base of 5, ElementalMagic 20 and
        /// scaling 0.1 give 7 fire damage per tick.
        /// </summary>
        private void ExecuteFireDamage()
        {
            if (Player.m_localPlayer == null) return;

            Vector3 origin = Player.m_localPlayer.transform.position;
            Vector3 targetPos = origin + Player.m_localPlayer.transform.forward * 2.5f + Vector3.up * 1.0f;

            float radius = FenrirConfig.CultistFireAttackRadius.Value;
            float magicSkill = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.ElementalMagic);
            float firePower = FenrirConfig.CultistFireDamagePerTick.Value +
                              (magicSkill * FenrirConfig.CultistFireMagicSkillScaling.Value);

            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                                        "piece_nonsolid", "terrain", "character", "character_net",
                                        "character_ghost", "hitbox", "character_noenv", "vehicle");

            // A target can have several colliders inside the sphere, which is why alreadyHit
            // exists.
            Collider[] hits = Physics.OverlapSphere(targetPos, radius, mask);
            FormMelee.LogSwing(FormLabel, hits.Length);

            HashSet<GameObject> alreadyHit = new HashSet<GameObject>();
            bool characterHit = false;

            foreach (var collider in hits)
            {
                // Skips the player's own colliders, including those attached to the player's
                // rigidbody.
                if (collider.gameObject == Player.m_localPlayer.gameObject ||
                    (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject))
                {
                    continue;
                }

                // Looking in the parents lets a hitbox on a child resolve to the object that takes
                // the damage.
                var destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    var character = destructible as Character;
                    if (character != null && character == Player.m_localPlayer)
                    {
                        continue;
                    }

                    GameObject hitGameObject = (destructible as MonoBehaviour)?.gameObject;
                    // Each object is hit at most once per tick, however many of its colliders
                    // overlap.
                    if (hitGameObject != null && alreadyHit.Contains(hitGameObject))
                    {
                        continue;
                    }

                    Vector3 hitPoint = collider.bounds.center;
                    Vector3 directionToHit = (hitPoint - origin).normalized;
                    // The angle is measured from the player's feet to the collider's centre; below
                    // 45 degrees on either side passes, which makes a 90 degree cone.
                    if (Vector3.Angle(Player.m_localPlayer.transform.forward, directionToHit) >= 45.0f)
                    {
                        continue;
                    }

                    HitData hit = new HitData();
                    hit.m_damage.m_fire = firePower;
                    hit.m_point = hitPoint;
                    hit.m_dir = Player.m_localPlayer.transform.forward;
                    hit.m_skill = Skills.SkillType.ElementalMagic;
                    hit.m_dodgeable = true;
                    hit.m_blockable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(Player.m_localPlayer);

                    if (hitGameObject != null)
                    {
                        alreadyHit.Add(hitGameObject);
                    }
                    FormMelee.LogHit(FormLabel, destructible, firePower);

                    destructible.Damage(hit);
                    // Each tick grants a small share of adrenaline, since ticks come about five
                    // times a second, against 1 per claw strike.
                    FormMelee.GrantAdrenaline(destructible, 0.2f);
                    if (destructible is Character)
                    {
                        characterHit = true;
                    }

                    // A hit effect is spawned per target per tick, and only if the scene and the
                    // prefab exist.
                    var fireHitEffectPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_FireballHit") : null;
                    if (fireHitEffectPrefab != null)
                    {
                        UnityEngine.Object.Instantiate(fireHitEffectPrefab, hitPoint, Quaternion.identity);
                    }
                }
            }

            // The skill rises at most once per tick, however many characters were hit.
            if (characterHit)
            {
                FormMelee.RaiseSkill(Skills.SkillType.ElementalMagic, 0.2f);
            }
        }

        /// <summary>
        /// Claw: takes the lock, waits for the animation's hit event, deals damage, then holds the
        /// lock until the clip ends.
        /// </summary>
        private IEnumerator ClawRoutine()
        {
            isAttacking = true;
            // A half-finished howl would otherwise be cut short by this state run
            // on top of it.
            FormAnimGuard.LeaveHowl(cultistAnim);

            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            cultistAnim.SetTrigger("attack_claw");
            // The event counter is read just after the trigger is set; WaitForHit waits until the
            // count goes above this value.
            int baseline = FenrirForms.AttackEvents;
            float started = Time.time;
            FenrirAttackSync.Publish("attack_claw", "sfx_fenring_claw_start");

            // Wait for the hit event instead of assuming the clip starts
            // instantly. The sound is played when the hit comes in, so it is
            // heard together with the damage.
            yield return null;
            // Read one frame after the trigger so the animator has moved on. During a transition
            // it takes the next clip; if there is none, 1.33 seconds is used.
            float clipLength = ClipLength(1.33f);

            // Damage lands when the event arrives, or after 1.5 seconds from the start if it never
            // does.
            yield return WaitForHit(baseline, started);
            PlaySFX("sfx_fenring_claw_start");
            ExecuteClawDamage(FenrirConfig.CultistClawDamage.Value);

            // The lock-out follows the animation, not a guess at it.
            yield return WaitUntilClipEnds(clipLength, started);

            // Whatever triggers piled up while this ran would otherwise fire all at
            // once on the next attack.
            cultistAnim.ResetTrigger("attack_claw");

            // Also clears FenrirForms.LocalAttacking through the setter.
            isAttacking = false;
        }

        /// <summary>
        /// Double claw: the same shape as the claw, with two hits counted from the same baseline.
        /// </summary>
        private IEnumerator DoubleClawRoutine()
        {
            isAttacking = true;
            FormAnimGuard.LeaveHowl(cultistAnim);

            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            cultistAnim.SetTrigger("attack_claw_double");
            int baseline = FenrirForms.AttackEvents;
            float started = Time.time;
            FenrirAttackSync.Publish("attack_claw_double", "sfx_fenring_claw_start");

            yield return null;
            float clipLength = ClipLength(1.83f);

            // Each strike deals a share of the configured damage.
            float perStrike = FenrirConfig.CultistDoubleClawDamage.Value * DoubleClawHitShare;

            // For example, a configured 20 gives 12 per strike, 24 in all, and ExecuteClawDamage
            // adds the Unarmed skill level to each strike.
            yield return WaitForHit(baseline, started);
            PlaySFX("sfx_fenring_claw_start");
            ExecuteClawDamage(perStrike);

            // A second hit that never arrives would make the wait below run over
            // the clip.
            yield return WaitForHit(baseline + 1, started, HitEventTimeout + 0.6f);
            // Waits for the count to pass baseline + 1, with up to 2.1 seconds from the start; on
            // timeout, the second strike still lands.
            PlaySFX("sfx_fenring_claw_start");
            ExecuteClawDamage(perStrike);

            yield return WaitUntilClipEnds(clipLength, started);

            cultistAnim.ResetTrigger("attack_claw_double");

            isAttacking = false;
        }

        // The damage lands on the animation event. The routine waits for the
        // event to come back and catches up with the rest of the animation
        // afterwards. `timeout` is how long to keep waiting for the event.
        private IEnumerator WaitForHit(int seen, float started, float timeout = HitEventTimeout)
        {
            // Ends when the counter goes above `seen` or the timeout has run out since `started`.
            // Both cases look the same to the caller, which deals the damage either way.
            while (FenrirForms.AttackEvents <= seen && Time.time - started < timeout)
            {
                yield return null;
            }
        }

        private const float DoubleClawHitShare = 0.6f;
        private const float HitEventTimeout = 1.5f;

        /// <summary>
        /// Clip length on layer 0; returns the fallback when no clip is playing.
        /// </summary>
        private float ClipLength(float fallback)
        {
            var clips = cultistAnim.IsInTransition(0)
                ? cultistAnim.GetNextAnimatorClipInfo(0)
                : cultistAnim.GetCurrentAnimatorClipInfo(0);
            return (clips != null && clips.Length > 0 && clips[0].clip != null)
                ? clips[0].clip.length
                : fallback;
        }

        private IEnumerator WaitUntilClipEnds(float length, float started)
        {
            // Time already spent since the trigger is subtracted from the clip length, which is
            // capped at 3 seconds. For example, a 1.33 s clip whose hit came at 0.5 s waits 0.83 s
            // more.
            float remaining = Mathf.Clamp(length, DoubleClawHitShare, 3f) - (Time.time - started);
            if (remaining > 0f)
            {
                yield return new WaitForSeconds(remaining);
            }
        }

        /// <summary>
        /// The centre is 1.5 forward and 1 up. Total slash damage is the base plus the Unarmed
        /// skill level; for example, 12 + 15 gives 27.
        /// </summary>
        private void ExecuteClawDamage(float baseDamage)
        {
            // Never land at all if the attack was interrupted.
            if (Player.m_localPlayer == null || FormStagger.AttackInterrupted)
            {
                return;
            }
            Vector3 origin = Player.m_localPlayer.transform.position;
            Vector3 targetPos = origin + Player.m_localPlayer.transform.forward * 1.5f + Vector3.up * 1.0f;

            float attackRadius = FenrirConfig.CultistAttackRadius.Value;
            float totalDamage = baseDamage + Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);

            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                                        "piece_nonsolid", "terrain", "character", "character_net",
                                        "character_ghost", "hitbox", "character_noenv", "vehicle");

            Collider[] hits = Physics.OverlapSphere(targetPos, attackRadius, mask);
            FormMelee.LogSwing(FormLabel, hits.Length);
            HashSet<GameObject> alreadyHit = new HashSet<GameObject>();
            bool characterHit = false;

            foreach (var collider in hits)
            {
                if (collider.gameObject == Player.m_localPlayer.gameObject || (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject))
                {
                    continue;
                }

                var destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    var character = destructible as Character;
                    if (character != null && character == Player.m_localPlayer)
                    {
                        continue;
                    }

                    GameObject hitGameObject = (destructible as MonoBehaviour)?.gameObject;
                    if (hitGameObject != null && alreadyHit.Contains(hitGameObject))
                    {
                        continue;
                    }

                    Vector3 hitPoint = collider.bounds.center;
                    Vector3 directionToHit = (hitPoint - origin).normalized;

                    float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, directionToHit);
                    // The arc is wider than the breath's, at 70 degrees on either side.
                    if (angle >= 70.0f)
                    {
                        FormMelee.LogMiss(FormLabel, collider,
                            $"outside the swing arc ({angle:0} deg)");
                        continue;
                    }

                    // Without this a claw goes through a wall or a hillside and
                    // hits whoever stands behind it.
                    if (!FormMelee.CanReach(
                            origin + Vector3.up * HitEventTimeout, targetPos,
                            collider, destructible, out string coverage))
                    {
                        FormMelee.LogMiss(FormLabel, collider, "no clear line, blocked by '" + coverage + "'");
                        continue;
                    }

                    HitData hit = new HitData();
                    hit.m_damage.m_slash = totalDamage;
                    hit.m_pushForce = FenrirConfig.CultistPushForce.Value;
                    hit.m_point = hitPoint;
                    hit.m_dir = Player.m_localPlayer.transform.forward;
                    hit.m_skill = Skills.SkillType.Unarmed;
                    hit.m_dodgeable = true;
                    hit.m_blockable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    // Tool tier 0 for every claw strike.
                    hit.m_toolTier = 0;
                    hit.SetAttacker(Player.m_localPlayer);

                    if (hitGameObject != null)
                    {
                        alreadyHit.Add(hitGameObject);
                    }
                    FormMelee.LogHit(FormLabel, destructible, totalDamage);

                    destructible.Damage(hit);
                    FormMelee.GrantAdrenaline(destructible, 1f);
                    if (destructible is Character)
                    {
                        characterHit = true;
                    }
                }
            }

            // The skill rises once per strike when any character was hit.
            if (characterHit)
            {
                FormMelee.RaiseSkill(Skills.SkillType.Unarmed, 1f);
            }
        }
    }
}
