using HarmonyLib;
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    public class UlvFormBehavior : MonoBehaviour
    {
        FormLocomotion locomotion = new FormLocomotion();
        private const string FormLabel = "Ulv";
        private Animator playerAnim;
        private Animator ulvAnim;

        // Watchdog: remember when we first entered a busy state, so a coroutine that
        // died mid-flight cannot leave isAttacking stuck true forever.
        private float busySince = -1f;

        // "In an attack or howl" flag. Writing it goes through the setter,
        // which mirrors it into FenrirForms.LocalAttacking.
        private bool attacking;
        private bool isAttacking
        {
            get { return attacking; }
            set { attacking = value; FenrirForms.LocalAttacking = value; }
        }

        void Start()
        {
            // Cache the player's animator
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            
            // Try to find the ulv animator (it might be a direct child of this object or child of the prefab)
            ulvAnim = GetComponent<Animator>();
            if (ulvAnim == null)
            {
                ulvAnim = GetComponentInChildren<Animator>();
            }
        }

        void Update()
        {
            // Watchdog (see FormAnimGuard.Stuck): clear a stuck lock so it cannot
            // trap the player animation-frozen, and drop any leftover howl coroutine.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                isAttacking = false;
            }

            if (Player.m_localPlayer == null || playerAnim == null || ulvAnim == null) return;

            // Mirror locomotion onto the wolf mesh -- see FormLocomotion.
            if (!isAttacking && locomotion.Mirror(ulvAnim, playerAnim, Player.m_localPlayer) && RaceInput.Allowed)
            {
                // Handle Howl (Ignoring held combat keys because bite is Left Click / Right Click)
                if (!isAttacking && RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value))
                {
                    StartCoroutine(UlvHowlRoutine());
                }
                // Normal Bite Attacks
                else if (RaceInput.AttackDown(0)) // Left Click - Standard Bite
                {
                    StartCoroutine(UlvAttackRoutine("attack_bite", FenrirConfig.UlvBiteDamage.Value, 0.6f, 0.2f));
                }
                else if (RaceInput.AttackDown(1)) // Right Click - Heavy Bite
                {
                    StartCoroutine(UlvAttackRoutine("attack_bite", FenrirConfig.UlvHeavyBiteDamage.Value, 0.8f, 0.3f));
                }
                else if (RaceInput.AttackDown(2)) // Middle Click - Jumping Attack
                {
                    StartCoroutine(UlvJumpAttackRoutine());
                }
            }
        }

        private void PlaySFX(params string[] prefabNames)
        {
            foreach (string name in prefabNames)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab != null)
                {
                    FenrirCreatureSound.Spawn(prefab, Player.m_localPlayer.transform.position);
                    break;
                }
            }
        }

        private IEnumerator UlvHowlRoutine()
        {
            isAttacking = true;
            
            // Stop forward and sideways movement speed so the wolf doesn't slide around
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }
            
            FenrirCreatureSound.Howl(ulvAnim, FormLabel, Player.m_localPlayer.transform.position);

            yield return new WaitForSeconds(3.8f);
            isAttacking = false;
        }

        private IEnumerator UlvAttackRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            isAttacking = true;

            FormAnimGuard.LeaveHowl(ulvAnim);
            
            // Stop forward and sideways movement speed so the wolf doesn't slide around
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }

            // Trigger the attack animation and sound once
            try { ulvAnim.SetTrigger(triggerName); } catch { }
            FenrirAttackSync.Publish(triggerName, "sfx_wolf_attack");
            PlaySFX("sfx_wolf_attack");

            // Wait just long enough for the jaws to reach the prey
            yield return new WaitForSeconds(dmgDelay);

            // Play the hit sound ("sfx_wood_hit") the instant we deal damage
            if (ZNetScene.instance != null)
            {
                GameObject hitPrefab = ZNetScene.instance.GetPrefab("sfx_wood_hit");
                if (hitPrefab != null)
                {
                    FenrirCreatureSound.Spawn(hitPrefab, Player.m_localPlayer.transform.position);
                }
            }

            // Execute damage
            ExecuteBiteDamage(baseDamage);

            // Stay locked for the remainder of the duration to make the attack feel heavy
            float remaining = lockDuration - dmgDelay;
            if (remaining > 0f)
            {
                yield return new WaitForSeconds(remaining);
            }

            // Reset the trigger so it doesn't repeat
            try { ulvAnim.ResetTrigger(triggerName); } catch { }
            isAttacking = false;
        }

        private void ExecuteBiteDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;

            // The hit sphere is centred 1.5 m ahead of the player and half a
            // metre up, UlvAttackRadius wide.
            Vector3 playerPos = Player.m_localPlayer.transform.position;
            Vector3 attackCenter = playerPos + (Player.m_localPlayer.transform.forward * 1.5f) + (Vector3.up * 0.5f);
            float attackRadius = FenrirConfig.UlvAttackRadius.Value;

            // Scale damage by unarmed attack skill so it improves with use
            float unarmedSkill = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            float totalDamage = baseDamage + unarmedSkill;

            // Detect all colliders in range
            int mask = LayerMask.GetMask(new string[] {
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"
            });
            Collider[] hits = Physics.OverlapSphere(attackCenter, attackRadius, mask);
            FormMelee.LogSwing(FormLabel, hits.Length);

            // Track handled objects per swing, so an object with several
            // colliders is only dealt the bite once.
            HashSet<GameObject> handled = new HashSet<GameObject>();

            foreach (Collider collider in hits)
            {
                if (collider.gameObject == Player.m_localPlayer.gameObject) continue;
                if (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;

                // Skip self
                if (destructible is Character charTarget && charTarget == Player.m_localPlayer) continue;
                GameObject hitObject = (destructible as MonoBehaviour)?.gameObject;
                if (hitObject != null && handled.Contains(hitObject)) continue;

                // Calculate and verify strike angle
                Vector3 targetPoint = collider.bounds.center;
                Vector3 strikeDir = (targetPoint - playerPos).normalized;
                float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, strikeDir);
                
                if (angle >= 70f)
                {
                    FormMelee.LogMiss(FormLabel, collider, $"outside the swing arc ({angle:0} deg)");
                    continue;
                }

                // Check for a clear line from head height to the victim.
                Vector3 eyePos = playerPos + Vector3.up * 1f;
                if (!FormMelee.CanReach(eyePos, attackCenter, collider, destructible, out string obstruction))
                {
                    FormMelee.LogMiss(FormLabel, collider, $"no clear line, blocked by '{obstruction}'");
                    continue;
                }

                // Build Hit Data payload
                HitData hitData = new HitData();
                hitData.m_damage.m_slash = totalDamage;
                hitData.m_pushForce = FenrirConfig.UlvPushForce.Value;
                hitData.m_point = targetPoint;
                hitData.m_dir = Player.m_localPlayer.transform.forward;
                hitData.m_skill = Skills.SkillType.Unarmed;
                hitData.m_dodgeable = true;
                hitData.m_blockable = true;
                hitData.m_hitType = HitData.HitType.PlayerHit;
                hitData.m_toolTier = 0;
                hitData.SetAttacker(Player.m_localPlayer);

                // Mark it handled before dealing the hit, so a second collider
                // of the same root is skipped even if this hit destroys it.
                if (hitObject != null) handled.Add(hitObject);

                FormMelee.LogHit(FormLabel, destructible, totalDamage);
                destructible.Damage(hitData);
            }
        }
        
        private IEnumerator UlvJumpAttackRoutine()
        {
            isAttacking = true;

            FormAnimGuard.LeaveHowl(ulvAnim);
            
            // Stop forward and sideways movement speed so the wolf doesn't slide around
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }

            // Trigger a standard attack animation and sound
            try { ulvAnim.SetTrigger("attack_slash"); } catch { }
            FenrirAttackSync.Publish("attack_slash", "sfx_wolf_attack");
            PlaySFX("sfx_wolf_attack");

            // Short wait before the leap
            yield return new WaitForSeconds(0.3f);

            // Leap forward a short distance (a quick pounce)
            float leapDuration = 0.25f;
            float leapSpeed = FenrirConfig.UlvLeapSpeed.Value;
            float elapsed = 0f;
            
            while (elapsed < leapDuration)
            {
                if (Player.m_localPlayer != null)
                {
                    Vector3 forward = Player.m_localPlayer.transform.forward;
                    Player.m_localPlayer.transform.position += forward * leapSpeed * Time.deltaTime;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Play the hit sound ("sfx_wood_hit") the instant the pounce lands
            if (ZNetScene.instance != null)
            {
                GameObject hitPrefab = ZNetScene.instance.GetPrefab("sfx_wood_hit");
                if (hitPrefab != null)
                {
                    FenrirCreatureSound.Spawn(hitPrefab, Player.m_localPlayer.transform.position);
                }
            }

            // Execute area damage around impact point
            ExecuteBiteDamage(FenrirConfig.UlvJumpAttackDamage.Value);

            yield return new WaitForSeconds(0.4f);
            
            // Reset the trigger so it doesn't repeat
            try { ulvAnim.ResetTrigger("attack_slash"); } catch { }
            isAttacking = false;
        }
    }
}
