/*
 * Drives a Cultist creature form for the local player. Each frame it copies the player's movement
 * onto the form's Animator and turns input into a held fire breath or into timed claw, double-claw
 * and howl actions. Claws and howl run as coroutines that raise isAttacking, which blocks new
 * input and keeps FenrirForms.LocalAttacking in step. The fire breath is tracked separately by
 * isShootingFire and advanced from Update. Damage comes from an overlap sphere in front of the
 * player, filtered by facing angle, with one hit per damageable object per call, and animation
 * triggers are also published through FenrirAttackSync.
 */
using UnityEngine;
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;

namespace RacesOfValheim
{
    public class CultistFormBehavior : MonoBehaviour
    {
        private const string FormLabel = "Cultist";
        /// <summary>
        /// A private instance for this component; Update reads input only when its Mirror call
        /// returns true.
        /// </summary>
        private readonly FormLocomotion locomotion = new FormLocomotion();
        /// <summary>
        /// Animator on the local player's Visual child, the source of the mirrored movement.
        /// </summary>
        private Animator playerAnim;
        /// <summary>
        /// The form's own Animator, taken from this object or else from the first one found among
        /// its children.
        /// </summary>
        private Animator cultistAnim;

        // One-swing guard: only one attack/howl animation may run at a time.
        private bool attacking;
        private bool isAttacking
        {
            get => attacking;
            // Every write also sets FenrirForms.LocalAttacking, so assign through this property
            // rather than the field to keep the two equal.
            set { attacking = value; FenrirForms.LocalAttacking = value; }
        }
        /// <summary>
        /// Passed by reference to FormAnimGuard.Stuck, which keeps its own bookkeeping in it; -1 is
        /// the starting value.
        /// </summary>
        private float busySince = -1f;

        // Flames
        private bool isShootingFire;
        /// <summary>
        /// Seconds gathered toward the next fire damage tick; UpdateFire adds to it and resets it.
        /// </summary>
        private float fireTimer;
        /// <summary>
        /// Flame visual for the current breath, created in StartFire and destroyed and nulled in
        /// StopFire.
        /// </summary>
        private GameObject fireEffectInstance;

        private void Start()
        {
            // Expects the local player to exist with a Visual child; Find returns null otherwise
            // and the GetComponent call would throw.
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            cultistAnim = GetComponent<Animator>();
            if (cultistAnim == null) cultistAnim = GetComponentInChildren<Animator>();
        }

        private void Update()
        {
            // When the guard reports the lock held too long, every coroutine is stopped and the
            // flag cleared so input can resume. This runs before the animator check.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                isAttacking = false;
            }

            // Nothing below runs until Start has found both animators.
            if (playerAnim == null || cultistAnim == null) return;

            // Mirror movement and read input only while no attack is playing
            if (!isAttacking)
            {
                // When Mirror returns false no input is read, and the else branch ends any breath
                // in progress.
                if (locomotion.Mirror(cultistAnim, playerAnim, Player.m_localPlayer))
                {
                    bool inputAllowed = RaceInput.Allowed;

                    // Button 1 is a hold action: the first frame with Eitr calls StartFire, and
                    // later frames call UpdateFire to drain Eitr and tick damage.
                    if (inputAllowed && RaceInput.AttackHeld(1))
                    {
                        if (Player.m_localPlayer.GetEitr() > 0)
                        {
                            if (!isShootingFire) StartFire();
                            else UpdateFire();
                        }
                        else
                        {
                            // Empty Eitr: fire breath can't run. Say so, instead of silence.
                            SayNoEitr();
                            if (isShootingFire) StopFire();
                        }
                    }
                    else if (isShootingFire)
                    {
                        // Releasing the button, or losing input permission, ends the breath.
                        StopFire();
                    }

                    // The breath does not set isAttacking, so isShootingFire is what keeps howl
                    // and claws from starting during it.
                    if (inputAllowed && RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value) && !isAttacking && !isShootingFire)
                        StartCoroutine(HowlRoutine());

                    // Button 0 takes precedence over button 2 in the same frame.
                    if (inputAllowed && RaceInput.AttackDown(0) && !isShootingFire) StartCoroutine(ClawRoutine());
                    else if (inputAllowed && RaceInput.AttackDown(2) && !isShootingFire) StartCoroutine(DoubleClawRoutine());
                }
                else if (isShootingFire)
                {
                    StopFire();
                }
            }
        }

        // Spawn the first available SFX prefab
        private void PlaySFX(params string[] prefabNames)
        {
            // Tries the names in order and spawns only the first one found in the Jotunn prefab
            // cache at the player's position. If none resolves, it logs a warning listing every
            // name.
            foreach (string name in prefabNames)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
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
            // Holds the lock for a fixed 2 s while the taunt plays. Speeds are zeroed first so the
            // form stands still.
            isAttacking = true;
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);
            cultistAnim.SetTrigger("attack_taunt");
            FenrirAttackSync.Publish("attack_taunt", "@Fenring_Cultist");
            FenrirCreatureSound.PlayHowl("Fenring_Cultist", Player.m_localPlayer.transform.position);
            yield return new WaitForSeconds(2f);
            isAttacking = false;
        }

        // Center-screen note for an empty Eitr pool, at most once every 3 s.
        private float lastNoEitrMessage = -100f;

        private void SayNoEitr()
        {
            // With lastNoEitrMessage starting at -100, the first call with a player passes. After
            // a message at 8.5 s, a call at 10.0 s is dropped because 1.5 < 3.
            if (Player.m_localPlayer == null || Time.time - lastNoEitrMessage < 3f) return;
            lastNoEitrMessage = Time.time;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_fenrir_only_breath_comes_out_fire"));
        }

        private void StartFire()
        {
            // Re-entry guard: a call while already breathing does nothing.
            if (Player.m_localPlayer == null || isShootingFire) return;

            isShootingFire = true;
            // Leaves any howl state, zeroes the speeds and sets the attack_fire bool. StopFire
            // later clears this bool and resets the attack_flames trigger.
            FormAnimGuard.LeaveHowl(cultistAnim);
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);
            cultistAnim.SetBool("attack_fire", true);
            FenrirAttackSync.PublishFire(true);
            FenrirCreatureSound.PlayFireRoar(Player.m_localPlayer.transform.position);
            cultistAnim.SetTrigger("attack_flames");
            FenrirAttackSync.Publish("attack_flames");

            // Only one flame object exists at a time. StopFire nulls the field, so the next breath
            // spawns a fresh one.
            if (fireEffectInstance == null)
            {
                fireEffectInstance = FenrirAttackSync.SpawnFlames(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Eitr drain is a per-second rate scaled by frame time; for example, 10 per second at 0.02
        /// s per frame uses 0.2 each frame.
        /// </summary>
        private void UpdateFire()
        {
            // Drain Eitr per second
            Player.m_localPlayer.UseEitr(FenrirConfig.CultistFireEitrDrainPerSecond.Value * Time.deltaTime);

            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            // Apply damage every 0.2s
            fireTimer += Time.deltaTime;
            // The timer resets to 0 instead of subtracting 0.2, so leftover time is dropped. At 60
            // fps, about 0.0167 s per frame, roughly the 12th frame reaches 0.2 and fires a tick.
            if (fireTimer >= 0.2f)
            {
                fireTimer = 0f;
                ExecuteFireDamage();
            }
        }

        private void OnDestroy()
        {
            // If we die while flaming, drop the breath visual for everyone.
            if (isShootingFire) FenrirAttackSync.PublishFire(false);
        }

        private void StopFire()
        {
            isShootingFire = false;
            cultistAnim.ResetTrigger("attack_flames");
            cultistAnim.SetBool("attack_fire", false);
            // Publishing false clears the shared fire state set in StartFire.
            FenrirAttackSync.PublishFire(false);

            if (fireEffectInstance != null)
            {
                Destroy(fireEffectInstance);
                fireEffectInstance = null;
            }
        }

        private void ExecuteFireDamage()
        {
            if (Player.m_localPlayer == null) return;

            // Flame cone: near-field reach in front of the chest
            Vector3 origin = Player.m_localPlayer.transform.position;
            Vector3 forward = Player.m_localPlayer.transform.forward;
            // The sphere centre sits 2.5 m ahead of and 1 m above the player's feet; its radius
            // comes from config.
            Vector3 attackCenter = origin + forward * 2.5f + Vector3.up * 1.0f;

            float attackRadius = FenrirConfig.CultistFireAttackRadius.Value;
            float lvlMagic = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.ElementalMagic);
            // Per-tick damage is the configured base plus Elemental Magic level times the scaling.
            // For example, base 10, level 20 and scaling 0.5 give 10 + 20 × 0.5 = 20 fire damage.
            float damage = FenrirConfig.CultistFireDamagePerTick.Value + (lvlMagic * FenrirConfig.CultistFireMagicSkillScaling.Value);

            // The layers searched include terrain and building pieces as well as characters; the
            // loop skips anything without an IDestructible parent.
            int hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] hitColliders = Physics.OverlapSphere(attackCenter, attackRadius, hitMask);

            FormMelee.LogSwing(FormLabel, hitColliders.Length);

            // An object with several colliders in the sphere is damaged once per tick, because its
            // root GameObject is recorded after the first hit. Destructibles that are not
            // MonoBehaviours have no root and are not deduplicated.
            HashSet<GameObject> processed = new HashSet<GameObject>();
            foreach (Collider collider in hitColliders)
            {
                // Three self checks follow: the collider itself, its rigidbody's owner, and the
                // resolved Character.
                if (collider.gameObject == Player.m_localPlayer.gameObject) continue;
                if (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;

                Character character = destructible as Character;
                if (character != null && character == Player.m_localPlayer) continue;

                GameObject rootObject = (destructible as MonoBehaviour)?.gameObject;
                if (rootObject != null && processed.Contains(rootObject)) continue;

                Vector3 hitPoint = collider.bounds.center;
                Vector3 directionToHit = (hitPoint - origin).normalized;
                // The angle runs from the player's feet to the collider's bounds centre, not from
                // the sphere centre. Under 45° means a 90° cone, and targets outside it are
                // skipped without a log, unlike the claw.
                float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, directionToHit);

                if (angle < 45f)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_fire = damage;
                    hit.m_point = hitPoint;
                    hit.m_dir = Player.m_localPlayer.transform.forward;
                    hit.m_skill = Skills.SkillType.ElementalMagic;
                    hit.m_dodgeable = true;
                    hit.m_blockable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(Player.m_localPlayer);

                    // Recorded before Damage is called, so another collider of the same object is
                    // skipped for the rest of this tick.
                    if (rootObject != null) processed.Add(rootObject);

                    FormMelee.LogHit(FormLabel, destructible, damage);
                    destructible.Damage(hit);

                    // An impact effect spawns at each hit point when both the scene and the prefab
                    // exist.
                    if (ZNetScene.instance != null)
                    {
                        GameObject vfx = ZNetScene.instance.GetPrefab("vfx_FireballHit");
                        if (vfx != null) Instantiate(vfx, hitPoint, Quaternion.identity);
                    }
                }
            }
        }

        /// <summary>
        /// Timeline: trigger at 0 s, then sound and damage at 0.4 s, then a further 0.1 s wait
        /// before the lock is released at 0.5 s.
        /// </summary>
        private IEnumerator ClawRoutine()
        {
            isAttacking = true;
            FormAnimGuard.LeaveHowl(cultistAnim);
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            cultistAnim.SetTrigger("attack_claw");
            FenrirAttackSync.Publish("attack_claw", "sfx_fenring_claw_start");

            yield return new WaitForSeconds(0.4f);

            PlaySFX("sfx_fenring_claw_start");
            ExecuteClawDamage(FenrirConfig.CultistClawDamage.Value);

            float remainDelay = 0.5f - 0.4f;
            if (remainDelay > 0f) yield return new WaitForSeconds(remainDelay);

            cultistAnim.ResetTrigger("attack_claw");
            isAttacking = false;
        }

        /// <summary>
        /// Same pattern as the claw with its own base damage: damage lands at 0.6 s, then a 1.2 s
        /// wait (2.0 - 0.8) ends the lock at 1.8 s.
        /// </summary>
        private IEnumerator DoubleClawRoutine()
        {
            isAttacking = true;
            FormAnimGuard.LeaveHowl(cultistAnim);
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            cultistAnim.SetTrigger("attack_claw_double");
            FenrirAttackSync.Publish("attack_claw_double", "sfx_fenring_claw_start");

            yield return new WaitForSeconds(0.6f);

            PlaySFX("sfx_fenring_claw_start");
            ExecuteClawDamage(FenrirConfig.CultistDoubleClawDamage.Value);

            yield return new WaitForSeconds(2.0f - 0.8f);

            cultistAnim.ResetTrigger("attack_claw_double");
            isAttacking = false;
        }

        private void ExecuteClawDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;

            Vector3 origin = Player.m_localPlayer.transform.position;
            Vector3 forward = Player.m_localPlayer.transform.forward;
            // A closer centre than the breath: 1.5 m ahead and 1 m up.
            Vector3 attackCenter = origin + forward * 1.5f + Vector3.up * 1.0f;
            float attackRadius = FenrirConfig.CultistAttackRadius.Value;

            float lvlSkill = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            // Damage is the base plus Unarmed level; for example, 30 base at level 15 gives 45
            // slash.
            float damage = baseDamage + lvlSkill;

            int hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] hitColliders = Physics.OverlapSphere(attackCenter, attackRadius, hitMask);

            FormMelee.LogSwing(FormLabel, hitColliders.Length);

            HashSet<GameObject> processed = new HashSet<GameObject>();
            foreach (Collider collider in hitColliders)
            {
                if (collider.gameObject == Player.m_localPlayer.gameObject) continue;
                if (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;

                Character character = destructible as Character;
                if (character != null && character == Player.m_localPlayer) continue;

                GameObject rootObject = (destructible as MonoBehaviour)?.gameObject;
                if (rootObject != null && processed.Contains(rootObject)) continue;

                Vector3 hitPoint = collider.bounds.center;
                Vector3 directionToHit = (hitPoint - origin).normalized;
                float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, directionToHit);

                // The arc is 140° wide (70° each side). Inside it, FormMelee.CanReach must also
                // confirm a line from 1.5 m up, or the miss is logged with the blocker's name.
                if (angle < 70f)
                {
                    if (!FormMelee.CanReach(origin + Vector3.up * 1.5f, attackCenter,
                                            collider, destructible, out string blocker))
                    {
                        FormMelee.LogMiss(FormLabel, collider, "no clear line, blocked by '" + blocker + "'");
                        continue;
                    }

                    HitData hit = new HitData();
                    hit.m_damage.m_slash = damage;
                    hit.m_pushForce = FenrirConfig.CultistPushForce.Value;
                    hit.m_point = hitPoint;
                    hit.m_dir = Player.m_localPlayer.transform.forward;
                    hit.m_skill = Skills.SkillType.Unarmed;
                    hit.m_dodgeable = true;
                    hit.m_blockable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_toolTier = 0;
                    hit.SetAttacker(Player.m_localPlayer);

                    if (rootObject != null) processed.Add(rootObject);

                    FormMelee.LogHit(FormLabel, destructible, damage);
                    destructible.Damage(hit);
                }
                else
                {
                    // Out-of-arc colliders are logged with their angle rounded to whole degrees.
                    FormMelee.LogMiss(FormLabel, collider, string.Format("outside the swing arc ({0:0} deg)", angle));
                }
            }
        }
    }
}
