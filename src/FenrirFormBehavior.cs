/*
 * Drives the local player's Fenring form: each frame it mirrors locomotion and turns input into
 * one of four coroutines (howl, heavy claw, light claw, jump attack). The isAttacking flag blocks
 * new input while a routine runs, and FormAnimGuard can force it clear when it reports the state
 * as stuck. Each routine fires the trigger on the form Animator and publishes it through
 * FenrirAttackSync so other clients replay it. The claw and jump routines then call
 * ExecuteClawDamage, which collects colliders in a sphere ahead of the player and hits each
 * destructible at most once per swing.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    public class FenrirFormBehavior : MonoBehaviour
    {
        const string FormLabel = "Fenring";
        readonly FormLocomotion locomotion = new FormLocomotion();
        private bool attacking;
        /// <summary>
        /// Always assign through this property, since it keeps FenrirForms.LocalAttacking equal to
        /// the backing field.
        /// </summary>
        private bool isAttacking
        {
            get => attacking;
            set { attacking = value; FenrirForms.LocalAttacking = value; }
        }
        private Animator playerAnim;
        private Animator fenrirAnim;
        /// <summary>
        /// Starts at -1 and is passed by ref to FormAnimGuard.Stuck, which holds its value between
        /// frames.
        /// </summary>
        private float busySince = -1f;

        private void Start()
        {
            // Requires the local player to exist and to have a "Visual" child with an Animator
            // when Start runs.
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            fenrirAnim = GetComponent<Animator>();

            // If not found on the root, try to find it in children
            if (fenrirAnim == null)
            {
                fenrirAnim = GetComponentInChildren<Animator>();
            }
        }

        private void Update()
        {
            // Runs before the Animator null check. When Stuck returns true, every running routine
            // is stopped and the flag is cleared, so input is accepted again.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                isAttacking = false;
            }
            if (playerAnim == null || fenrirAnim == null) return;

            // Through short-circuiting, Mirror is not called at all while attacking, and input is
            // read only when it returns true and RaceInput.Allowed holds.
            if (!isAttacking && locomotion.Mirror(fenrirAnim, playerAnim, Player.m_localPlayer) && RaceInput.Allowed)
            {
                // The else-if chain starts at most one routine per frame, in priority order: howl
                // key, then button 1 (heavy claw, 1.2 s lock with the hit at 0.5 s), button 0
                // (light claw, 1.0 s with the hit at 0.4 s), then button 2 (jump).
                if (RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value))
                    StartCoroutine(HowlRoutine());
                else if (RaceInput.AttackDown(1))
                    StartCoroutine(ClawRoutine("attack_claw1", FenrirConfig.FenringHeavyClawDamage.Value, 1.2f, 0.5f));
                else if (RaceInput.AttackDown(0))
                    StartCoroutine(ClawRoutine("attack_claw0", FenrirConfig.FenringLightClawDamage.Value, 1.0f, 0.4f));
                else if (RaceInput.AttackDown(2))
                    StartCoroutine(JumpAttackRoutine());
            }
        }

        /// <summary>
        /// Plays the first of the given sound prefabs found in the Jotunn Cache.
        /// </summary>
        private void PlaySFX(params string[] prefabNames)
        {
            // The first name found in the Cache is played and ends the search; a warning is logged
            // only if none is found.
            foreach (string name in prefabNames)
            {
                GameObject p = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (p != null) { FenrirCreatureSound.Spawn(p, Player.m_localPlayer.transform.position); return; }
            }
            Jotunn.Logger.LogWarning("[FenrirForm] Nessun suono trovato tra: " + string.Join(", ", prefabNames));
        }

        private IEnumerator HowlRoutine()
        {
            isAttacking = true;
            // Speeds are zeroed so the form stands still while the attack plays.
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);

            fenrirAnim.SetTrigger("attack_taunt");
            // Remote clients read "@Fenring" as a howl named "Fenring", the same name FormLabel
            // gives the local howl; input stays locked for 2 s.
            FenrirAttackSync.Publish("attack_taunt", "@Fenring");
            FenrirCreatureSound.PlayHowl(FormLabel, Player.m_localPlayer.transform.position);

            yield return new WaitForSeconds(2f);
            isAttacking = false;
        }

        private IEnumerator ClawRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            isAttacking = true;
            FormAnimGuard.LeaveHowl(fenrirAnim);
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);
            fenrirAnim.SetTrigger(triggerName);
            // Only the start sound is published; the hit sound plays on this client alone.
            FenrirAttackSync.Publish(triggerName, "sfx_fenring_claw_start");

            PlaySFX("sfx_fenring_claw_start");
            yield return new WaitForSeconds(dmgDelay);

            PlaySFX("sfx_fenring_claw_hit");
            ExecuteClawDamage(baseDamage);

            // Heavy: 1.2 − 0.5 = 0.7 s left; light: 1.0 − 0.4 = 0.6 s. A delay equal to or longer
            // than the lock skips this wait.
            float remainingLock = lockDuration - dmgDelay;
            if (remainingLock > 0) yield return new WaitForSeconds(remainingLock);

            // Clearing the trigger keeps one that was never consumed from firing a second attack
            // later.
            fenrirAnim.ResetTrigger(triggerName);
            isAttacking = false;
        }

        private IEnumerator JumpAttackRoutine()
        {
            isAttacking = true;
            FormAnimGuard.LeaveHowl(fenrirAnim);
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);
            fenrirAnim.SetTrigger("attack_jump");
            FenrirAttackSync.Publish("attack_jump");

            // A 0.75 s wind-up before the dash.
            yield return new WaitForSeconds(0.75f);

            float dashDuration = 0.2f;
            float elapsedDash = 0f;
            
            // The dash lasts about 0.2 s in fixed steps (about ten at a 0.02 s step), with upward
            // speed added during roughly the first half.
            while (elapsedDash < dashDuration)
            {
                if (Player.m_localPlayer != null)
                {
                    Rigidbody rb = Player.m_localPlayer.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // Forward dash + some upward momentum in the first half
                        Vector3 forwardPush = Player.m_localPlayer.transform.forward * FenrirConfig.FenringJumpDashSpeed.Value;
                        if (elapsedDash < (dashDuration / 2f))
                        {
                            forwardPush += Vector3.up * FenrirConfig.FenringJumpDashUpwardSpeed.Value;
                        }
                        
                        // The direct physics vector override: Move instead of addForce 
                        rb.MovePosition(rb.position + forwardPush * Time.fixedDeltaTime);
                    }
                }
                
                elapsedDash += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            PlaySFX("sfx_fenring_claw_hit");
            ExecuteClawDamage(FenrirConfig.FenringJumpAttackDamage.Value);

            // About 0.55 s of recovery, so the whole jump takes about 1.5 s (0.75 + 0.2 + 0.55).
            yield return new WaitForSeconds(0.55f);
            fenrirAnim.ResetTrigger("attack_jump");
            isAttacking = false;
        }

        private void ExecuteClawDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;

            // Hitbox in front of the snout, at chest height.
            Vector3 origin = Player.m_localPlayer.transform.position;
            // The sphere is centred 1.5 units ahead and 1 unit up, with its radius taken from
            // FenringAttackRadius.
            Vector3 hitCenter = origin
                                + Player.m_localPlayer.transform.forward * 1.5f
                                + Vector3.up * 1.0f; // chest area

            float range = FenrirConfig.FenringAttackRadius.Value;

            float skillLevel = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            // The Unarmed skill level adds flat damage: base 20 at skill 15 gives 35 slash.
            float finalDamage = baseDamage + skillLevel;

            int attackMask = LayerMask.GetMask(new string[] {
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "piece_nonsolid",
                "terrain",
                "character",
                "character_net",
                "character_ghost",
                "hitbox",
                "character_noenv",
                "vehicle" 
            });

            Collider[] hits = Physics.OverlapSphere(hitCenter, range, attackMask);
            FormMelee.LogSwing(FormLabel, hits.Length);

            // One object with several colliders in the sphere is damaged only once per swing.
            HashSet<GameObject> damaged = new HashSet<GameObject>();

            foreach (Collider hit in hits)
            {
                // Skips the player's own colliders, whether on its object or under its rigidbody.
                if (hit.gameObject == Player.m_localPlayer.gameObject ||
                   (hit.attachedRigidbody != null && hit.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject))
                    continue;

                IDestructible destructible = hit.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;
                if (destructible is Character attacker && attacker == Player.m_localPlayer) continue;
                GameObject rootObj = (destructible as MonoBehaviour)?.gameObject;
                // When the destructible is not a MonoBehaviour, rootObj is null and the duplicate
                // check is skipped.
                if (rootObj != null && damaged.Contains(rootObj)) continue;

                // skip targets at 70 degrees or more from the facing direction
                Vector3 targetDir = (hit.bounds.center - origin).normalized;
                float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, targetDir);
                if (angle >= 70f)
                {
                    FormMelee.LogMiss(FormLabel, hit, $"outside the swing arc ({angle:0} deg)");
                    continue;
                }

                // A target is hit only if FormMelee.CanReach accepts the path from 1.5 units above
                // the feet toward hitCenter; otherwise the blocker's name is logged.
                if (!FormMelee.CanReach(origin + Vector3.up * 1.5f, hitCenter, hit, destructible, out string blocker))
                {
                    FormMelee.LogMiss(FormLabel, hit, $"no clear line, blocked by '{blocker}'");
                    continue;
                }

                HitData hitData = new HitData();
                hitData.m_damage.m_slash = finalDamage;
                hitData.m_pushForce = FenrirConfig.FenringPushForce.Value;
                hitData.m_point = hit.bounds.center;
                hitData.m_dir = Player.m_localPlayer.transform.forward;
                hitData.m_skill = Skills.SkillType.Unarmed;
                hitData.m_dodgeable = true;
                hitData.m_blockable = true;
                hitData.m_hitType = HitData.HitType.Unarmed;
                hitData.m_toolTier = 0;
                hitData.SetAttacker(Player.m_localPlayer);

                // Recorded before Damage, so the root is marked for this swing whatever Damage
                // does.
                if (rootObj != null) damaged.Add(rootObj);

                FormMelee.LogHit(FormLabel, destructible, finalDamage);
                // Each target gets its own HitData: slash damage, push force, facing direction and
                // the local player as attacker.
                destructible.Damage(hitData);
            }
        }
    }
}
