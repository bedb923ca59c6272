/*
 * Drives the local player's ravager model: each frame it feeds the player's horizontal speed and
 * grounded state into the model's Animator, reads attack and taunt input, and starts a coroutine
 * for the chosen move. Start must run first. It finds the claw bones, configures the Animator,
 * attaches the root-motion relay and records which parameters and triggers exist, and later calls
 * only touch parameters recorded there. While a move runs, the isAttacking flag blocks locomotion
 * and new input. FollowAttackState polls the Animator state and calls the move's hit callback at
 * each hit point. Damage lands through ApplyDamageInSphere, and slams can also dig a terrain
 * crater.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public class RavagerFormBehavior : MonoBehaviour
    {
        /// <summary>
        /// Layers for the crater's downward raycast, resolved once for all instances.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");

        private Animator anim;
        private bool hasForwardSpeed;
        private bool hasOnGround;
        private bool hasJumpTrigger;
        private bool hasJumpBool;
        /// <summary>
        /// Starts true, so a player already airborne on the first frame still gets the jump
        /// trigger.
        /// </summary>
        private bool wasGrounded = true;
        /// <summary>
        /// Every trigger parameter except "jump". StartAttackState refuses any profile whose
        /// trigger is missing here, and that attack then resolves its hit at once.
        /// </summary>
        private readonly HashSet<string> knownTriggers = new HashSet<string>();

        private bool attacking;
        private float nextTauntAt;

        private Transform leftClaw;
        private Transform rightClaw;
        private RavagerRootMotionRelay rootMotion;

        private const float TauntHitPoint = 0.11f;
        /// <summary>
        /// Size of the per-attack ring buffers of claw heights, counted in frames.
        /// </summary>
        private const int ClawHistory = 12;
        private const string CraterPrefab = "digg_v3";
        /// <summary>
        /// The setter mirrors the flag into the static SvermRavagerForm.LocalAttacking, so code
        /// outside this component sees the same value.
        /// </summary>
        private bool isAttacking
        {
            get => attacking;
            set
            {
                attacking = value;
                SvermRavagerForm.LocalAttacking = value;
            }
        }

        private void Start()
        {
            // Includes inactive children. Names must match exactly, and if several bones share a
            // name the last one found wins. A missing bone stays null, and slams then strike in
            // front of the body.
            foreach (Transform transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == "l.frontfoot")
                {
                    leftClaw = transform;
                }
                else if (transform.name == "r.frontfoot")
                {
                    rightClaw = transform;
                }
            }

            anim = GetComponentInChildren<Animator>();
            // Returning here leaves every has* flag false and knownTriggers empty, so later code
            // never dereferences anim and every attack resolves its hit immediately.
            if (anim == null || anim.runtimeAnimatorController == null)
            {
                return;
            }

            anim.applyRootMotion = false;
            // Animation events are not dispatched; hit timings are read from the clips' "Hit"
            // events by ReadHitPoints instead.
            anim.fireEvents = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // The relay's Active flag is switched on per attack, and only for the lunge attack.
            rootMotion = anim.gameObject.AddComponent<RavagerRootMotionRelay>();
            rootMotion.Animator = anim;
            anim.applyRootMotion = true;

            // A trigger named "jump" is caught by the earlier branch, so it never enters
            // knownTriggers.
            foreach (AnimatorControllerParameter parameter in anim.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Float
                    && parameter.name == "forward_speed")
                {
                    hasForwardSpeed = true;
                }
                else if (parameter.type == AnimatorControllerParameterType.Bool
                         && parameter.name == "onGround")
                {
                    hasOnGround = true;
                }
                else if (parameter.type == AnimatorControllerParameterType.Trigger
                         && parameter.name == "jump")
                {
                    hasJumpTrigger = true;
                }
                else if (parameter.type == AnimatorControllerParameterType.Bool
                         && parameter.name == "jump")
                {
                    hasJumpBool = true;
                }
                else if (parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    knownTriggers.Add(parameter.name);
                }
            }

            Jotunn.Logger.LogInfo(
                $"[Sverm] Ravager Strain model animator: forward_speed={hasForwardSpeed}, "
                + $"onGround={hasOnGround}, jump="
                + (hasJumpTrigger ? "trigger" : hasJumpBool ? "bool" : "none") + ".");
        }

        /// <summary>
        /// Re-applied every frame, after all Update calls, even while the player is dead or
        /// attacking, cases in which Update returns early.
        /// </summary>
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            PlayerVisualHider.Hide(player.transform.Find("Visual"), "sverm-ravager", false);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }

            // While a move runs, locomotion parameters and wasGrounded are frozen and no new move
            // can start, so attack coroutines never overlap.
            if (isAttacking)
            {
                return;
            }

            bool onGround = player.IsOnGround();
            if (hasForwardSpeed)
            {
                Vector3 velocity = player.GetVelocity();
                // Only horizontal speed counts; for example, a velocity of (3, -5, 4) gives
                // forward_speed 5.
                velocity.y = 0f;
                anim.SetFloat("forward_speed", velocity.magnitude);
            }

            if (hasOnGround)
            {
                anim.SetBool("onGround", onGround);
            }

            if (hasJumpTrigger)
            {
                // Fires only on the frame the player leaves the ground. The bool variant below
                // instead tracks the airborne state every frame.
                if (!onGround && wasGrounded)
                {
                    anim.SetTrigger("jump");
                }
            }
            else if (hasJumpBool)
            {
                anim.SetBool("jump", !onGround);
            }
            wasGrounded = onGround;

            // Attacks and the taunt need both permitted input and ground contact.
            if (!RaceInput.Allowed || !onGround)
            {
                return;
            }

            // Buttons are checked in the order 1, 0, 2, and each branch returns, so at most one
            // attack starts per frame. Only the ram lunges, and only the slam uses claw tracking.
            if (RaceInput.AttackDown(1))
            {
                StartCoroutine(AttackRoutine(
                    SvermRavagerAttacks.Ram,
                    "Attack Ram",
                    2f, slam: false, lunge: true));
                return;
            }

            if (RaceInput.AttackDown(0))
            {
                StartCoroutine(AttackRoutine(
                    SvermRavagerAttacks.Bite,
                    "Attack Bite",
                    2f, slam: false, lunge: false));
                return;
            }

            if (RaceInput.AttackDown(2))
            {
                StartCoroutine(AttackRoutine(
                    SvermRavagerAttacks.Slam,
                    "Attack Slam",
                    1.2f, slam: true, lunge: false));
                return;
            }

            // A held key or a buffered press both count. nextTauntAt starts at zero, so the first
            // taunt is available at once, and presses during the cooldown are ignored without
            // resetting it.
            if (SvermConfigManagement.RavagerKey.Value.IsDown()
                 || RaceInput.ConsumePress(SvermConfigManagement.RavagerKey.Value))
            {
                if (Time.time >= nextTauntAt)
                {
                    nextTauntAt = Time.time + SvermConfig.RavagerTauntCooldownSeconds;
                    StartCoroutine(TauntRoutine());
                }
            }
        }

        private IEnumerator AttackRoutine(
            SvermRavagerAttacks.Profile profile,
            string stateName,
            float radius,
            bool slam,
            bool lunge)
        {
            isAttacking = true;
            // False when the profile's trigger is absent from the controller; FollowAttackState
            // then skips polling and applies one hit.
            bool played = StartAttackState(profile);

            if (rootMotion != null)
            {
                rootMotion.Active = lunge;
            }

            // The claw heights are sampled every frame so the stomp can tell
            // which claw came down.
            int dropSamples = 0;
            // Both buffers and dropSamples are captured by the lambdas below. The onHit lambda
            // therefore reads the sample count as it stands at the moment of impact, not at the
            // start.
            float[] leftY = new float[ClawHistory];
            float[] rightY = new float[ClawHistory];

            yield return FollowAttackState(
                stateName, played, fallbackHit: 0f,
                onHit: () =>
                {
                    if (slam)
                    {
                        Slam(profile, radius, leftY, rightY, dropSamples);
                    }
                    else
                    {
                        ExecuteDamage(profile, radius);
                    }
                },
                eachFrame: () =>
                {
                    if (leftClaw == null || rightClaw == null)
                    {
                        return;
                    }

                    // Index wraps around; for example, the thirteenth sample (dropSamples 12)
                    // overwrites slot 0, which holds the oldest sample.
                    leftY[dropSamples % ClawHistory] = leftClaw.position.y;
                    rightY[dropSamples % ClawHistory] = rightClaw.position.y;
                    dropSamples++;
                });

            // Runs after the follow ends, whether the state finished, timed out, or never
            // appeared.
            if (rootMotion != null)
            {
                rootMotion.Active = false;
            }
            isAttacking = false;
        }

        /// <summary>
        /// The sound plays whether or not the taunt trigger was played. The hit is centred one unit
        /// above the player rather than in front.
        /// </summary>
        private IEnumerator TauntRoutine()
        {
            isAttacking = true;
            SvermRavagerAttacks.Profile profile = SvermRavagerAttacks.Taunt;
            bool played = StartAttackState(profile);
            PlaySound(SvermConfig.RavagerTauntSoundEffects);

            // TauntHitPoint applies only when the clip has no "Hit" events; the hit then lands 11%
            // into the state.
            yield return FollowAttackState("Taunt", played,
                fallbackHit: TauntHitPoint, onHit: () =>
                {
                    Player player = Player.m_localPlayer;
                    if (player != null)
                    {
                        ApplyDamageInSphere(player.transform.position + Vector3.up,
                            SvermConfig.RavagerTauntRadius, profile.Damage);
                    }
                }, eachFrame: null);

            isAttacking = false;
        }

        /// <summary>
        /// Zeroes forward_speed because Update stops feeding it during the attack. Returns true
        /// only after the trigger has been set and handed to SvermRavagerForm.PublishAttackTrigger.
        /// </summary>
        private bool StartAttackState(SvermRavagerAttacks.Profile profile)
        {
            if (hasForwardSpeed)
            {
                anim.SetFloat("forward_speed", 0f);
            }

            if (string.IsNullOrEmpty(profile.Trigger) || !knownTriggers.Contains(profile.Trigger))
            {
                return false;
            }

            anim.SetTrigger(profile.Trigger);
            SvermRavagerForm.PublishAttackTrigger(Player.m_localPlayer, profile.Trigger);
            return true;
        }

        /// <summary>
        /// Polls for up to 8 seconds, calling eachFrame every frame, including frames before the
        /// state is found. Hit points are read once, when the state is first seen, and each is
        /// fired once in ascending order. The loop ends when the state is left or has vanished
        /// after being entered. If the state was never seen, one hit is applied at the end.
        /// </summary>
        private IEnumerator FollowAttackState(
            string stateName, bool played, float fallbackHit,
            System.Action onHit, System.Action eachFrame)
        {
            float startedAt = Time.time;
            bool entered = false;
            float[] hits = null;
            int nextHit = 0;

            while (played && Time.time - startedAt < 8f)
            {
                eachFrame?.Invoke();

                if (!TryGetAttackState(stateName,
                        out AnimatorStateInfo state, out AnimatorClipInfo[] clips, out bool leaving))
                {
                    // For example, if the state still has not shown up 0.6 seconds after the
                    // trigger, the loop gives up and the fallback hit below fires.
                    if (entered || Time.time - startedAt > 0.5f)
                    {
                        break;
                    }

                    yield return null;
                    continue;
                }

                entered = true;
                if (hits == null)
                {
                    hits = ReadHitPoints(clips, fallbackHit);
                }
                // Several hit points can fire in one frame. With hits {0.3, 0.6} and
                // normalizedTime jumping from 0.2 to 0.65, onHit runs twice. nextHit only grows,
                // so a looping state never re-arms them.
                while (nextHit < hits.Length && state.normalizedTime >= hits[nextHit])
                {
                    onHit();
                    nextHit++;
                }

                // Leaving is true only when the state is current and a transition is under way,
                // that is, while it crossfades out.
                if (leaving)
                {
                    break;
                }

                yield return null;
            }

            // Covers unplayed triggers and states that never appeared, so the move still deals
            // damage once. A state that was entered but left before any hit point fires no hit.
            if (!entered)
            {
                onHit();
            }
        }

        /// <summary>
        /// The state during a crossfade belongs to neither side exclusively: it
        /// reports the outgoing state as current and the incoming one as next.
        /// Reading only the current state would miss the state while it is being
        /// entered.
        /// </summary>
        private bool TryGetAttackState(
            string stateName,
            out AnimatorStateInfo state,
            out AnimatorClipInfo[] clips,
            out bool leaving)
        {
            // Only layer 0 is inspected.
            state = anim.GetCurrentAnimatorStateInfo(0);
            if (state.IsName(stateName))
            {
                clips = anim.GetCurrentAnimatorClipInfo(0);
                leaving = anim.IsInTransition(0);
                return true;
            }

            // A match found as the next state is being entered, so it is not reported as leaving.
            leaving = false;
            if (anim.IsInTransition(0))
            {
                state = anim.GetNextAnimatorStateInfo(0);
                if (state.IsName(stateName))
                {
                    clips = anim.GetNextAnimatorClipInfo(0);
                    return true;
                }
            }

            clips = null;
            return false;
        }

        /// <summary>
        /// Converts each "Hit" event on the first clip into a fraction of that clip's length; for
        /// example, an event at 0.5 s in a 2 s clip gives 0.25. Sorting lets FollowAttackState walk
        /// the points in order. The attacks pass a fallback of 0, so their hit fires on the first
        /// frame the state is seen.
        /// </summary>
        private static float[] ReadHitPoints(AnimatorClipInfo[] clips, float fallbackHit)
        {
            List<float> points = new List<float>();
            // The length check prevents dividing by zero.
            if (clips != null && clips.Length > 0 && clips[0].clip != null && clips[0].clip.length > 0f)
            {
                AnimationClip clip = clips[0].clip;
                foreach (AnimationEvent evt in clip.events)
                {
                    if (evt.functionName == "Hit")
                    {
                        points.Add(evt.time / clip.length);
                    }
                }
            }

            if (points.Count == 0)
            {
                points.Add(fallbackHit);
            }

            points.Sort();
            return points.ToArray();
        }

        private void Slam(SvermRavagerAttacks.Profile profile, float radius,
            float[] leftY, float[] rightY, int samples)
        {
            Transform claw = StrikingClaw(leftY, rightY, samples);
            if (claw == null)
            {
                // No claw to judge from, so the strike lands in front of the body.
                ExecuteDamage(profile, radius);
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    DigCrater(player.transform.position
                        + player.transform.forward * SvermConfigManagement.RavagerAttackOffset);
                }

                return;
            }

            // Damage is centred half a unit above the striking claw, and the crater is dug at the
            // claw itself.
            ApplyDamageInSphere(claw.position + Vector3.up * 0.5f, radius, profile.Damage);
            DigCrater(claw.position);
        }

        /// <summary>
        /// The claw that dropped furthest since the oldest sample still held.
        /// Until the buffer has wrapped, the first sample is used.
        /// </summary>
        private Transform StrikingClaw(float[] leftY, float[] rightY, int samples)
        {
            // Without both bones, or before any frame has been sampled, there is nothing to
            // compare.
            if (leftClaw == null || rightClaw == null || samples == 0)
            {
                return null;
            }

            // Picks the oldest retained slot. With 5 samples it is slot 0. With 15 samples it is
            // slot 3, which holds sample 3, the oldest of samples 3 to 14 still stored.
            int early = samples < ClawHistory ? 0 : samples % ClawHistory;
            // Drop is the earlier height minus the current height, so a lowered claw gives a
            // positive value. On a tie the left claw wins.
            float dropL = leftY[early] - leftClaw.position.y;
            float dropR = rightY[early] - rightClaw.position.y;
            return dropL >= dropR ? (Transform)leftClaw : rightClaw;
        }

        private static void PlaySound(string[] candidates)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Only the first candidate found in the prefab cache is spawned, at the player's
            // position. If none is found, nothing plays.
            foreach (string name in candidates)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab != null)
                {
                    Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
                    return;
                }
            }
        }

        private void ExecuteDamage(SvermRavagerAttacks.Profile profile, float radius)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // For example, with offset 2 and the player at the origin facing +z, the strike point
            // is (0, 1, 2).
            float offset = SvermConfigManagement.RavagerAttackOffset;
            Vector3 strikePoint = player.transform.position
                + player.transform.forward * offset
                + Vector3.up;

            ApplyDamageInSphere(strikePoint, radius, profile.Damage);
        }

        /// <summary>
        /// Digs a crater where the impact meets terrain, unless the spot is
        /// inside a ward the player has no access to.
        /// </summary>
        private static void DigCrater(Vector3 impact)
        {
            // Nothing happens unless crater digging is enabled in config.
            if (Player.m_localPlayer == null || !SvermConfigManagement.RavagerSlamCrater)
            {
                return;
            }

            // The ray starts 3 units above the impact and travels 8 units, so it reaches 5 units
            // below the impact.
            if (!Physics.Raycast(impact + Vector3.up * 3f, Vector3.down,
                    out RaycastHit hit, 8f, GroundMask))
            {
                return;
            }

            // Only colliders carrying a Heightmap, meaning terrain, get a crater; pieces and
            // static objects are skipped.
            if (hit.collider == null || hit.collider.GetComponent<Heightmap>() == null)
            {
                return;
            }

            if (!PrivateArea.CheckAccess(hit.point, 0f, false, false))
            {
                return;
            }

            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(CraterPrefab);
            if (prefab != null)
            {
                Object.Instantiate(prefab, hit.point, Quaternion.identity);
            }
        }

        private static void ApplyDamageInSphere(Vector3 center, float radius, HitData.DamageTypes damage)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Built on each call; it spans world geometry, pieces, characters and hitboxes.
            int mask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "terrain", "character", "character_net", "character_ghost", "hitbox",
                "character_noenv", "vehicle");

            Collider[] hits = Physics.OverlapSphere(center, radius, mask);
            // Tracks the objects already damaged, so a target with several colliders in the sphere
            // is damaged only once.
            HashSet<GameObject> alreadyHit = new HashSet<GameObject>();

            foreach (Collider hit in hits)
            {
                // The player's own colliders and rigidbody are skipped, as is any destructible
                // that resolves to the player Character below.
                if (hit.gameObject == player.gameObject)
                {
                    continue;
                }

                if (hit.attachedRigidbody != null
                    && hit.attachedRigidbody.gameObject == player.gameObject)
                {
                    continue;
                }

                IDestructible destructible = hit.GetComponentInParent<IDestructible>();
                if (destructible == null)
                {
                    continue;
                }

                if (destructible is Character victim && victim == player)
                {
                    continue;
                }

                MonoBehaviour mono = destructible as MonoBehaviour;
                GameObject go = mono != null ? mono.gameObject : null;
                // Destructibles that are not MonoBehaviours have no GameObject and are not
                // deduplicated.
                if (go != null)
                {
                    if (alreadyHit.Contains(go))
                    {
                        continue;
                    }

                    alreadyHit.Add(go);
                }

                // Each hit is aimed at the collider's bounds centre, with the push direction
                // pointing away from the player.
                Vector3 hitPoint = hit.bounds.center;
                Vector3 direction = (hitPoint - player.transform.position).normalized;

                HitData hitData = new HitData
                {
                    m_damage = damage,
                    m_point = hitPoint,
                    m_dir = direction,
                    m_pushForce = 40f,
                    m_skill = Skills.SkillType.Swords,
                    m_dodgeable = true,
                    m_blockable = true,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_toolTier = 100
                };
                hitData.SetAttacker(player);

                destructible.Damage(hitData);
            }
        }
    }
}
