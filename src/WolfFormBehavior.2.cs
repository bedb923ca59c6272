/*
 * Drives the Wolf creature form for the local player. Update mirrors the player's movement onto
 * the wolf Animator and, while input is allowed, starts at most one action per frame: a howl or
 * one of three bite attacks. Each action is a coroutine that holds isAttacking, which also sets
 * FenrirForms.LocalAttacking, and clears it in a finally block. All bites share one damage routine
 * that hits damageable objects inside a forward sphere and arc, once per object per call.
 */
using UnityEngine;
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    public class WolfFormBehavior : MonoBehaviour
    {
        private const string FormLabel = "Wolf";
        private readonly FormLocomotion locomotion = new FormLocomotion();
        private Animator playerAnim;
        private Animator wolfAnim;

        // One-swing guard: only one attack/howl animation may run at a time.
        private bool attacking;
        private bool isAttacking
        {
            get => attacking;
            // Every write also sets FenrirForms.LocalAttacking, so assign through this property to
            // keep the two equal.
            set { attacking = value; FenrirForms.LocalAttacking = value; }
        }
        /// <summary>
        /// Passed by reference to FormAnimGuard.Stuck, which keeps its own bookkeeping in it; -1 is
        /// the starting value.
        /// </summary>
        private float busySince = -1f;

        private void Start()
        {
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            wolfAnim = GetComponent<Animator>();
            // Uses this object's Animator, or else the first one found among its children.
            if (wolfAnim == null) wolfAnim = GetComponentInChildren<Animator>();
        }

        private void Update()
        {
            // If the guard reports the lock held too long, coroutines are stopped and the flag
            // cleared so input resumes.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                isAttacking = false;
            }

            if (playerAnim == null || wolfAnim == null) return;

            // Mirror movement and read input only while no attack is playing
            if (!isAttacking && locomotion.Mirror(wolfAnim, playerAnim, Player.m_localPlayer) && RaceInput.Allowed)
            {
                // Check Attacks and Howl
                if (!isAttacking && RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value))
                {
                    // The else-if chain starts one action per frame, checked in the order howl,
                    // button 0, button 1, button 2.
                    StartCoroutine(WolfHowlRoutine());
                }
                else if (RaceInput.AttackDown(0))
                {
                    // Arguments are the trigger, base damage, total lock seconds and the delay
                    // before the bite lands. Attack1 bites at 0.2 s and unlocks at 0.6 s.
                    StartCoroutine(WolfAttackRoutine("attack1", FenrirConfig.WolfAttack1Damage.Value, 0.6f, 0.2f));
                }
                else if (RaceInput.AttackDown(1))
                {
                    StartCoroutine(WolfAttackRoutine("attack2", FenrirConfig.WolfAttack2Damage.Value, 0.8f, 0.3f));
                }
                else if (RaceInput.AttackDown(2))
                {
                    // Attack3 has the longest lock: it bites at 0.4 s and frees input at 1.0 s.
                    StartCoroutine(WolfAttackRoutine("attack3", FenrirConfig.WolfAttack3Damage.Value, 1.0f, 0.4f));
                }
            }
        }

        // Play the first available SFX from the list
        private void PlaySFX(params string[] prefabNames)
        {
            // Spawns the first name found in the Jotunn cache. Unlike the Cultist version, it logs
            // nothing when no name resolves.
            foreach (string name in prefabNames)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab != null)
                {
                    FenrirCreatureSound.Spawn(prefab, Player.m_localPlayer.transform.position);
                    return;
                }
            }
        }

        private IEnumerator WolfHowlRoutine()
        {
            isAttacking = true;
            // The finally block clears the lock even if the body throws.
            try
            {
                // Exceptions from these setters are swallowed so the howl still plays.
                try { wolfAnim.SetFloat("forward_speed", 0f); } catch { }
                try { wolfAnim.SetFloat("sideway_speed", 0f); } catch { }
                // After the howl starts, the lock lasts a fixed 3.3 s.
                FenrirCreatureSound.Howl(wolfAnim, FormLabel, Player.m_localPlayer.transform.position);
                yield return new WaitForSeconds(3.3f);
            }
            finally
            {
                isAttacking = false;
            }
        }

        private IEnumerator WolfAttackRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            isAttacking = true;
            try
            {
                FormAnimGuard.LeaveHowl(wolfAnim);
                try { wolfAnim.SetFloat("forward_speed", 0f); } catch { }
                try { wolfAnim.SetFloat("sideway_speed", 0f); } catch { }
                wolfAnim.SetTrigger(triggerName);
                FenrirAttackSync.Publish(triggerName, "sfx_wolf_attack");

                yield return new WaitForSeconds(dmgDelay);

                // Bite sound + damage in one moment
                if (ZNetScene.instance != null)
                {
                    // The bite sound is looked up in ZNetScene, not in the Jotunn cache that
                    // PlaySFX uses.
                    GameObject sound = ZNetScene.instance.GetPrefab("sfx_wolf_attack");
                    if (sound != null) FenrirCreatureSound.Spawn(sound, Player.m_localPlayer.transform.position);
                }

                ExecuteBiteDamage(baseDamage);

                // For attack2, remainingDelay = 0.8 - 0.3 = 0.5 s. A zero or negative value skips
                // the second wait.
                float remainingDelay = lockDuration - dmgDelay;
                if (remainingDelay > 0f) yield return new WaitForSeconds(remainingDelay);
            }
            finally
            {
                // The trigger is reset in finally so an unconsumed trigger does not fire after the
                // lock ends.
                try { wolfAnim.ResetTrigger(triggerName); } catch { }
                isAttacking = false;
            }
        }

        private void ExecuteBiteDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;

            Vector3 origin = Player.m_localPlayer.transform.position;
            Vector3 forward = Player.m_localPlayer.transform.forward;
            // A lower centre than the Cultist claw: 1.5 m ahead and 0.5 m up.
            Vector3 attackCenter = origin + forward * 1.5f + Vector3.up * 0.5f;
            float attackRadius = FenrirConfig.WolfAttackRadius.Value;

            float lvlUnarmed = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            // Damage is the base plus Unarmed level; for example, base 20 at level 10 gives 30
            // slash.
            float damage = baseDamage + lvlUnarmed;

            int hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] hitColliders = Physics.OverlapSphere(attackCenter, attackRadius, hitMask);

            FormMelee.LogSwing(FormLabel, hitColliders.Length);

            // Roots are recorded after each hit so an object with several colliders is bitten once
            // per call.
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

                // The arc is 140° wide. CanReach checks a clear line from 1 m up, the same height
                // the sphere centre uses.
                if (angle < 70f)
                {
                    if (!FormMelee.CanReach(origin + Vector3.up * 1.0f, attackCenter,
                                            collider, destructible, out string blocker))
                    {
                        FormMelee.LogMiss(FormLabel, collider, "no clear line, blocked by '" + blocker + "'");
                        continue;
                    }

                    HitData hit = new HitData();
                    hit.m_damage.m_slash = damage;
                    hit.m_pushForce = FenrirConfig.WolfPushForce.Value;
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
