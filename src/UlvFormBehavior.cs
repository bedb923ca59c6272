/*
 * Runs the wolf form's input and attacks for the local player every frame. Update first clears a
 * busy flag that has got stuck, copies the player's locomotion onto the wolf animator, and then
 * starts at most one routine per frame: the howl key, or one of three attack buttons once its
 * stamina cost is paid. Each routine holds the busy flag for its whole length, which also sets
 * FenrirForms.LocalAttacking and blocks locomotion and input until it clears. The bite and leap
 * trigger an animation, hand it and a sound to FenrirAttackSync, wait for the moment of impact and
 * call ExecuteBiteDamage.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Ulv attack and skill logic: a howl on its own key, a bite, a heavy bite and a leaping attack.
    /// </summary>
    public class UlvFormBehavior : MonoBehaviour
    {
        // Label used in the melee log.
        private const string FormLabel = "Ulv";
        /// <summary>
        /// Taken from the player's "Visual" child in Start, while ulvAnim is on this object or a
        /// child; while either is null, Update returns before any input.
        /// </summary>
        private Animator playerAnim;
        private Animator ulvAnim;
        private readonly FormLocomotion locomotion = new FormLocomotion();
        /// <summary>
        /// Starts at -1 and is handed by reference to FormAnimGuard.Stuck each frame together with
        /// the busy flag.
        /// </summary>
        private float busySince = -1f;

        // Whether an attack or a howl is still playing out. Mirrors FenrirForms.LocalAttacking, which is
        // how the rest of the mod is allowed to look.
        private bool isAttacking
        {
            get => attacking;
            set { attacking = value; FenrirForms.LocalAttacking = value; }
        }
        private bool attacking = false;

        /// <summary>
        /// Assumes the local player and its "Visual" child already exist when this component
        /// starts.
        /// </summary>
        private void Start()
        {
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            ulvAnim = GetComponent<Animator>();
            if (ulvAnim == null) ulvAnim = GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// The stuck check runs before the null checks, so a stuck busy flag is cleared even while
        /// the animators are missing.
        /// </summary>
        private void Update()
        {
            // See the same check in FenrirFormBehavior.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                isAttacking = false;
                try { ulvAnim.ResetTrigger("attack_bite"); } catch { }
                try { ulvAnim.ResetTrigger("attack_slash"); } catch { }
            }

            if (Player.m_localPlayer == null || playerAnim == null || ulvAnim == null) return;

            // No locomotion or new input while an attack or howl is still playing.
            if (isAttacking) return;

            // When the mirroring reports false, no input is read this frame.
            if (!locomotion.Mirror(ulvAnim, playerAnim, Player.m_localPlayer)) return;

            if (!RaceInput.Allowed) return;

            // The howl is checked first, so it wins over an attack pressed in the same frame.
            if (!isAttacking && RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.HowlKey.Value))
            {
                StartCoroutine(UlvHowlRoutine());
                return;
            }
            // Stamina is spent only when the button is down, because && stops at the first false.
            // If the cost cannot be paid, the next button is tried. The bite deals damage at 0.2 s
            // and stays busy until 0.6 s.
            if (RaceInput.AttackDown(0) && FormMelee.TrySpendStamina(Player.m_localPlayer, FenrirConfig.UlvBiteStamina.Value, Skills.SkillType.Unarmed))
            {
                // The Ulv's Bite
                StartCoroutine(UlvAttackRoutine("attack_bite", FenrirConfig.UlvBiteDamage.Value, 0.6f, 0.2f));
                return;
            }
            // The heavy bite deals damage at 0.3 s and is busy for 0.8 s in all.
            if (RaceInput.AttackDown(1) && FormMelee.TrySpendStamina(Player.m_localPlayer, FenrirConfig.UlvHeavyBiteStamina.Value, Skills.SkillType.Unarmed))
            {
                // The Ulv's Charged Bite
                StartCoroutine(UlvAttackRoutine("attack_bite", FenrirConfig.UlvHeavyBiteDamage.Value, 0.8f, 0.3f));
                return;
            }
            if (RaceInput.AttackDown(2) && FormMelee.TrySpendStamina(Player.m_localPlayer, FenrirConfig.UlvJumpAttackStamina.Value, Skills.SkillType.Unarmed))
            {
                // The Ulv's Leap
                StartCoroutine(UlvJumpAttackRoutine());
                return;
            }
        }

        /// <summary>
        /// Plays the first of the given sound prefabs that exists at the player's position.
        /// </summary>
        private void PlaySFX(params string[] prefabNames)
        {
            // Names are tried in order and the first prefab found in the cache is played; if none
            // is found, nothing plays.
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

        /// <summary>
        /// The animator calls are wrapped in try so that a missing parameter cannot stop the
        /// coroutine before the busy flag is cleared.
        /// </summary>
        private IEnumerator UlvHowlRoutine()
        {
            isAttacking = true;

            // Zero the locomotion speed first so the wolf stands still for the howl.
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }

            FenrirCreatureSound.Howl(ulvAnim, FormLabel, Player.m_localPlayer.transform.position);

            // The lock is a fixed 3.8 s, whatever the length of the howl clip.
            yield return new WaitForSeconds(3.8f);
            isAttacking = false;
        }

        /// <summary>
        /// lockDuration is the whole busy time and dmgDelay the part of it before damage is dealt.
        /// </summary>
        private IEnumerator UlvAttackRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            isAttacking = true;

            // A howl that was already playing would cut the bite off, so this goes first.
            FormAnimGuard.LeaveHowl(ulvAnim);

            // Zero locomotion as well before triggering the attack.
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }
            try { ulvAnim.SetTrigger(triggerName); } catch { }

            // Handed on with the same trigger and sound that are used locally just below.
            FenrirAttackSync.Publish(triggerName, "sfx_wolf_attack");
            PlaySFX("sfx_wolf_attack");

            yield return new WaitForSeconds(dmgDelay);

            // An additional audio cue on top of the attack cry, for weight.
            if (ZNetScene.instance != null)
            {
                // Looked up through ZNetScene, not the PrefabManager cache that PlaySFX uses; it
                // is skipped when there is no scene.
                GameObject whoosh = ZNetScene.instance.GetPrefab("sfx_wood_hit");
                if (whoosh != null) FenrirCreatureSound.Spawn(whoosh, Player.m_localPlayer.transform.position);
            }

            ExecuteBiteDamage(baseDamage);
            // For the bite, 0.6 - 0.2 leaves another 0.4 s. When dmgDelay is as long as
            // lockDuration or longer, there is no further wait.
            float remainingLock = lockDuration - dmgDelay;
            if (remainingLock > 0f) yield return new WaitForSeconds(remainingLock);
            try { ulvAnim.ResetTrigger(triggerName); } catch { }
            isAttacking = false;
        }

        /// <summary>
        /// A melee cone in front of the player.
        /// </summary>
        private void ExecuteBiteDamage(float baseDamage)
        {
            // Reads the player's position and facing at call time, so after a leap the cone is
            // centred where the player landed.
            if (Player.m_localPlayer == null) return;
            // A stagger interrupts the bite.
            if (FormStagger.AttackInterrupted) return;
            Vector3 origin = Player.m_localPlayer.transform.position;
            // A point in front of the player, a little above the ground.
            Vector3 center = origin + Player.m_localPlayer.transform.forward * 1.5f + Vector3.up * 0.5f;
            float radius = FenrirConfig.UlvAttackRadius.Value;

            float skillLevel = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);

            // The skill level is added flat: a base of 20 at Unarmed level 15 gives 35 slash.
            float totalDamage = baseDamage + skillLevel;

            int layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] hits = Physics.OverlapSphere(center, radius, layerMask);
            FormMelee.LogSwing(FormLabel, hits.Length);

            // One target can have several colliders, so each is damaged only once per swing.
            HashSet<GameObject> damaged = new HashSet<GameObject>();
            bool hitSomething = false;

            foreach (Collider col in hits)
            {
                // The player's own colliders, or those on its rigidbody, are skipped before any
                // lookup.
                if (col.gameObject == Player.m_localPlayer.gameObject || (col.attachedRigidbody != null && col.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject)) continue;
                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;

                // Never hit the player's own character.
                Character targetChar = destructible as Character;
                if (targetChar != null && targetChar == Player.m_localPlayer) continue;
                // This is null when the destructible is not a MonoBehaviour, and then it is not
                // de-duplicated.
                GameObject targetRoot = (destructible as MonoBehaviour)?.gameObject;
                if (targetRoot != null && damaged.Contains(targetRoot)) continue;

                Vector3 hitPoint = col.bounds.center;
                // Measured from the player's feet to the collider's bounds centre, so height
                // affects the angle.
                Vector3 direction = (hitPoint - origin).normalized;

                // Targets outside the cone are skipped.
                float angle = Vector3.Angle(Player.m_localPlayer.transform.forward, direction);
                // 70° on each side of forward gives a cone about 140° wide.
                if (angle >= 70f)
                {
                    FormMelee.LogMiss(FormLabel, col, $"outside the swing arc ({angle:0} deg)");
                    continue;
                }

                // A wall between the player and the target stops the hit.
                string blocker;
                // The line is checked from one metre above the feet, and blocker names what
                // stopped it.
                if (!FormMelee.CanReach(origin + Vector3.up * 1f, center, col, destructible, out blocker))
                {
                    FormMelee.LogMiss(FormLabel, col, $"no clear line, blocked by '{blocker}'");
                    continue;
                }

                HitData hit = new HitData();
                hit.m_damage.m_slash = totalDamage;
                hit.m_pushForce = FenrirConfig.UlvPushForce.Value;
                hit.m_point = hitPoint;
                hit.m_dir = Player.m_localPlayer.transform.forward;
                hit.m_skill = Skills.SkillType.Unarmed;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_toolTier = 0;
                hit.SetAttacker(Player.m_localPlayer);

                // The target is recorded before Damage is called, so further colliders on it this
                // swing are skipped.
                if (targetRoot != null) damaged.Add(targetRoot);
                FormMelee.LogHit(FormLabel, destructible, totalDamage);
                destructible.Damage(hit);
                FormMelee.GrantAdrenaline(destructible);
                // Only a Character counts, so hitting pieces or other destructibles never raises
                // the skill.
                if (destructible is Character) hitSomething = true;
            }

            // The skill is raised once when the swing connects with a character.
            if (hitSomething) FormMelee.RaiseSkill(Skills.SkillType.Unarmed);
        }

        /// <summary>
        /// Busy for about 0.30 + 0.25 + 0.40 = 0.95 s in all, and slightly longer when a frame's
        /// time overshoots the leap loop.
        /// </summary>
        private IEnumerator UlvJumpAttackRoutine()
        {
            isAttacking = true;
            FormAnimGuard.LeaveHowl(ulvAnim);
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }

            // Lunge forward
            try { ulvAnim.SetTrigger("attack_slash"); } catch { }
            FenrirAttackSync.Publish("attack_slash", "sfx_wolf_attack");

            PlaySFX("sfx_wolf_attack");

            // The impact happens once the jump carries forward.
            yield return new WaitForSeconds(0.30f);

            // Burst forward: a short duration covers the ground quickly.
            float leapDuration = 0.25f;
            float leapSpeed = FenrirConfig.UlvLeapSpeed.Value;
            float elapsed = 0;
            // Moves the transform directly each frame. The total distance is about UlvLeapSpeed ×
            // 0.25 m (a speed of 20 gives about 5 m), and the last frame can add up to one more
            // frame's step.
            while (elapsed < leapDuration)
            {
                if (Player.m_localPlayer != null)
                {
                    Vector3 forward = Player.m_localPlayer.transform.forward;
                    Player.m_localPlayer.transform.position += forward * leapSpeed * Time.deltaTime;
                }
                // Time is counted even in frames where the player is missing, so the loop always
                // ends.
                elapsed += Time.deltaTime;
                yield return null;
            }

            // An additional audio cue on top of the attack cry, for weight.
            if (ZNetScene.instance != null)
            {
                GameObject whoosh = ZNetScene.instance.GetPrefab("sfx_wood_hit");
                if (whoosh != null) FenrirCreatureSound.Spawn(whoosh, Player.m_localPlayer.transform.position);
            }

            // After the dash apply the damage around where the player landed.
            ExecuteBiteDamage(FenrirConfig.UlvJumpAttackDamage.Value);

            yield return new WaitForSeconds(0.40f);

            // Reset the trigger only after it has played.
            try { ulvAnim.ResetTrigger("attack_slash"); } catch { }

            isAttacking = false;
        }
    }
}
