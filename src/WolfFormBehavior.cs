/*
 * Runs the local player's wolf form, in the same pattern as the cultist form but without a breath
 * attack. Update clears a stuck attack, copies the player's movement onto the wolf's animator, and
 * only when RaceInput allows it, starts the howl or one of three bites. Each bite has its own
 * stamina cost, damage, total lock and damage delay. A bite coroutine waits a fixed delay instead
 * of an animation event, plays a sound, deals slash damage in a sphere in front of the player, and
 * then waits out the rest of its lock. The attacking flag, shared through
 * FenrirForms.LocalAttacking, blocks new input until the coroutine clears it.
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
    public class WolfFormBehavior : MonoBehaviour
    {
        private const string FormLabel = "Wolf";
        /// <summary>
        /// The setter copies the value into FenrirForms.LocalAttacking; always assign through the
        /// property.
        /// </summary>
        private bool isAttacking { get => attacking;
            set { attacking = value; FenrirForms.LocalAttacking = value; } }
        private Animator playerAnim;
        private Animator wolfAnim;

        private readonly FormLocomotion locomotion = new FormLocomotion();

        private void Start()
        {
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            wolfAnim = GetComponent<Animator>();

            if (wolfAnim == null)
            {
                wolfAnim = GetComponentInChildren<Animator>();
            }
        }

        private float busySince = -1f;
        private bool attacking;

        private void Update()
        {
            // The flag is cleared here directly after stopping the coroutines, and does not rely
            // on the routines to clear it.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                isAttacking = false;
                if (wolfAnim != null)
                {
                    try { wolfAnim.ResetTrigger("attack1"); } catch { }
                    try { wolfAnim.ResetTrigger("attack2"); } catch { }
                    try { wolfAnim.ResetTrigger("attack3"); } catch { }
                }
            }


            if (playerAnim == null || wolfAnim == null) return;

            if (isAttacking) return;

            // Input is read only when Mirror returns true and RaceInput allows it. There is no
            // else branch, since no action here runs from frame to frame.
            if (locomotion.Mirror(wolfAnim, playerAnim, Player.m_localPlayer) && RaceInput.Allowed)
            {
                // Priority is howl, then primary, secondary and third; only the first pressed
                // button in the chain spends stamina and starts.
                if (!isAttacking && RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value))
                {
                    StartCoroutine(WolfHowlRoutine());
                }
                else if (RaceInput.AttackDown(RaceInput.PrimaryAttack)
                    && FormMelee.TrySpendStamina(Player.m_localPlayer,
                        FenrirConfig.WolfAttack1Stamina.Value, Skills.SkillType.Unarmed))
                {
                    // Attack1 bites at 0.2 s and locks for 0.6 s in all.
                    StartCoroutine(WolfAttackRoutine("attack1",
                        FenrirConfig.WolfAttack1Damage.Value, lockDuration: 0.6f, dmgDelay: 0.2f));
                }
                else if (RaceInput.AttackDown(RaceInput.SecondaryAttack)
                    && FormMelee.TrySpendStamina(Player.m_localPlayer,
                        FenrirConfig.WolfAttack2Stamina.Value, Skills.SkillType.Unarmed))
                {
                    // Attack2 bites at 0.3 s and locks for 0.8 s.
                    StartCoroutine(WolfAttackRoutine("attack2",
                        FenrirConfig.WolfAttack2Damage.Value, lockDuration: 0.8f, dmgDelay: 0.3f));
                }
                else if (RaceInput.AttackDown(RaceInput.ThirdAttack)
                    && FormMelee.TrySpendStamina(Player.m_localPlayer,
                        FenrirConfig.WolfAttack3Stamina.Value, Skills.SkillType.Unarmed))
                {
                    // Attack3 bites at 0.4 s and locks for 1.0 s.
                    StartCoroutine(WolfAttackRoutine("attack3",
                        FenrirConfig.WolfAttack3Damage.Value, lockDuration: 1.0f, dmgDelay: 0.4f));
                }
            }
        }

        /// <summary>
        /// Plays only the first prefab found in the Jotunn cache; unlike the cultist version, it
        /// logs nothing when none is found.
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
        }

        private IEnumerator WolfHowlRoutine()
        {
            isAttacking = true;
            try
            {
                // Each reset has its own empty catch, so a failure on one doesn't skip the other
                // or the howl.
                try { wolfAnim.SetFloat("forward_speed", 0f); } catch { }
                try { wolfAnim.SetFloat("sideway_speed", 0f); } catch { }

                FenrirCreatureSound.Howl(wolfAnim, FormLabel, Player.m_localPlayer.transform.position);

                // A fixed 3.3-second lock.
                yield return new WaitForSeconds(3.3f);
            }
            finally
            {
                isAttacking = false;
            }
        }

        /// <summary>
        /// The bite lands at dmgDelay and the lock lasts lockDuration in all. For attack2 that is a
        /// bite at 0.3 s and then 0.5 s more; a delay longer than the lock skips the second wait.
        /// </summary>
        private IEnumerator WolfAttackRoutine(string triggerName, float baseDamage,
            float lockDuration, float dmgDelay)
        {
            isAttacking = true;
            try
            {
                FormAnimGuard.LeaveHowl(wolfAnim);

                // Drops the forward speed the moment the move starts, so nothing
                // carries on over the attack animation.
                try { wolfAnim.SetFloat("forward_speed", 0f); } catch { }
                try { wolfAnim.SetFloat("sideway_speed", 0f); } catch { }

                wolfAnim.SetTrigger(triggerName);
                // Published before the delay, so others see the bite begin at the same time as the
                // local trigger.
                FenrirAttackSync.Publish(triggerName, "sfx_wolf_attack");

                yield return new WaitForSeconds(dmgDelay);

                // Played before the strike, so the attack is heard even where it
                // does not land.
                if (ZNetScene.instance != null)
                {
                    var prefab = ZNetScene.instance.GetPrefab("sfx_wolf_attack");
                    if (prefab != null) FenrirCreatureSound.Spawn(prefab, Player.m_localPlayer.transform.position);
                }

                ExecuteBiteDamage(baseDamage);

                float remainingTime = lockDuration - dmgDelay;
                if (remainingTime > 0)
                {
                    yield return new WaitForSeconds(remainingTime);
                }
            }
            finally
            {
                // Cleared when the routine ends; Update clears it when it stops the routine, so
                // the wolf does not get stuck on the attack animation.
                try { wolfAnim.ResetTrigger(triggerName); } catch { }

                isAttacking = false;
            }
        }

        /// <summary>
        /// The centre is 1.5 forward and only 0.5 up, lower than the claw. Total slash damage is
        /// the base plus the Unarmed skill level.
        /// </summary>
        private void ExecuteBiteDamage(float baseDamage)
        {
            // Never land at all if the attack was interrupted.
            if (Player.m_localPlayer == null || FormStagger.AttackInterrupted)
            {
                return;
            }
            Vector3 origin = Player.m_localPlayer.transform.position;
            Vector3 targetPos = origin + Player.m_localPlayer.transform.forward * 1.5f + Vector3.up * 0.5f;

            float attackRadius = FenrirConfig.WolfAttackRadius.Value;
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
                if (collider.gameObject == Player.m_localPlayer.gameObject ||
                   (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject))
                {
                    continue;
                }

                var destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    var character = destructible as Character;
                    if (character != null && character == Player.m_localPlayer) continue;

                    GameObject hitGameObject = (destructible as MonoBehaviour)?.gameObject;
                    if (hitGameObject != null && alreadyHit.Contains(hitGameObject)) continue;

                    Vector3 hitPoint = collider.bounds.center;
                    Vector3 directionToHit = (hitPoint - origin).normalized;

                    float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, directionToHit);
                    // Targets 70 degrees or more from the facing are logged and skipped.
                    if (angle >= 70.0f)
                    {
                        FormMelee.LogMiss(FormLabel, collider,
                            $"outside the swing arc ({angle:0} deg)");
                        continue;
                    }

                    // Without this a bite goes through a wall and hits whoever
                    // stands behind it.
                    if (!FormMelee.CanReach(
                            origin + Vector3.up * 1.0f, targetPos,
                            collider, destructible, out string coverage))
                    {
                        FormMelee.LogMiss(FormLabel, collider, "no clear line, blocked by '" + coverage + "'");
                        continue;
                    }

                    HitData hit = new HitData();
                    hit.m_damage.m_slash = totalDamage;
                    hit.m_pushForce = FenrirConfig.WolfPushForce.Value;
                    hit.m_point = hitPoint;
                    hit.m_dir = Player.m_localPlayer.transform.forward;
                    hit.m_skill = Skills.SkillType.Unarmed;
                    hit.m_dodgeable = true;
                    hit.m_blockable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_toolTier = 0;
                    hit.SetAttacker(Player.m_localPlayer);

                    // Each object is hit at most once per bite, however many of its colliders
                    // overlap.
                    if (hitGameObject != null) alreadyHit.Add(hitGameObject);
                    FormMelee.LogHit(FormLabel, destructible, totalDamage);

                    destructible.Damage(hit);
                    FormMelee.GrantAdrenaline(destructible, 1f);
                    if (destructible is Character)
                    {
                        characterHit = true;
                    }
                }
            }

            // Once per swing, not per target hit.
            if (characterHit)
            {
                FormMelee.RaiseSkill(Skills.SkillType.Unarmed, 1f);
            }
        }
    }
}
