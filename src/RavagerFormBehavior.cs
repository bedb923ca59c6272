/*
 * Runs the Ravager form for the local player. Start finds the front-foot bones, attaches a root
 * motion relay and records which animator parameters exist; Update then feeds locomotion values
 * each frame until an attack input starts a coroutine. AttackRoutine and TauntRoutine fire the
 * profile's trigger through StartAttackState, and FollowAttackState watches the named animator
 * state, calling a hit callback at each Hit event fraction of the clip. Hits go through Strike or
 * ExecuteDamage into ApplyDamageInSphere, which filters colliders by arc, line of sight and owner
 * before damaging them. The isAttacking flag is the shared state: it blocks Update's input and
 * locomotion writes and is mirrored to SvermRavagerForm.LocalAttacking.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // Drives the Ravager form's model and attacks for the local player.
    public class RavagerFormBehavior : MonoBehaviour
    {
        // The two front claws; the slam lands under whichever of them was
        // swinging down.
        private Transform leftClaw;
        private Transform rightClaw;

        private Animator anim;
        /// <summary>
        /// Set once in Start from the controller's parameter list. Update and StartAttackState
        /// write a parameter only when its flag is true, so a controller that lacks one is never
        /// sent an unknown name.
        /// </summary>
        private bool hasForwardSpeed;
        private bool hasOnGround;
        private bool hasJumpTrigger;
        private bool hasJumpBool;
        /// <summary>
        /// Holds the previous Update's grounded state. It starts true so the jump trigger fires
        /// only on a change from grounded to airborne.
        /// </summary>
        private bool wasGrounded = true;
        private bool attacking;
        /// <summary>
        /// Time.time before which the taunt key is ignored. It is set when a taunt starts, so the
        /// cooldown counts from the start of the roar.
        /// </summary>
        private float nextTauntAt;
        /// <summary>
        /// Holds every trigger parameter except jump; StartAttackState refuses a profile whose
        /// trigger is not in this set.
        /// </summary>
        private readonly HashSet<string> knownTriggers = new HashSet<string>();

        // Root motion relay on the Animator's object, switched on for the ram's lunge.
        private RavagerRootMotionRelay rootMotion;

        /// <summary>
        /// Fraction of the taunt clip at which the roar lands when the clip carries no Hit event.
        /// </summary>
        private const float TauntHitPoint = 0.11f;
        /// <summary>
        /// Length of the claw-height ring buffers, which take one sample per frame of the attack,
        /// so the fall is measured over at most the last 12 frames.
        /// </summary>
        private const int ClawHistory = 12;
        private const string CraterPrefab = "digg_v3";
        private const string FormLabel = "Ravager";
        /// <summary>
        /// Layers the crater raycast may hit; DigCrater then keeps only terrain hits.
        /// </summary>
        private static readonly int GroundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        /// <summary>
        /// Layers that OverlapSphere gathers for damage, covering pieces, terrain and the character
        /// layers.
        /// </summary>
        private static readonly int HitMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
            "terrain", "character", "character_net", "character_ghost",
            "hitbox", "character_noenv", "vehicle");

        /// <summary>
        /// Setting it also writes SvermRavagerForm.LocalAttacking, so the two values match at every
        /// start and end of an attack.
        /// </summary>
        private bool isAttacking
        {
            get { return attacking; }
            set { attacking = value; SvermRavagerForm.LocalAttacking = value; }
        }

        private void Start()
        {
            // Inactive children are included in the search. If a bone name is absent, that claw
            // stays null and the slam strikes in front of the player instead.
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "l.frontfoot") leftClaw = t;
                else if (t.name == "r.frontfoot") rightClaw = t;
            }

            anim = GetComponentInChildren<Animator>();
            // With no controller, anim is never used again: every has* flag stays false,
            // knownTriggers stays empty and rootMotion stays null.
            if (anim == null || anim.runtimeAnimatorController == null) return;

            // Always animate, so the hit frames are reached even off camera.
            anim.applyRootMotion = false;
            // With fireEvents off, clip events never call methods here; ReadHitPoints reads the
            // Hit events from the clip data instead.
            anim.fireEvents = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // Root motion is enabled only after the relay is attached. AttackRoutine sets the
            // relay's Active flag to true only for the ram.
            rootMotion = anim.gameObject.AddComponent<RavagerRootMotionRelay>();
            rootMotion.Animator = anim;
            anim.applyRootMotion = true;

            // Read once which parameters the controller has.
            foreach (AnimatorControllerParameter p in anim.parameters)
            {
                // A name counts only with the expected type: a jump parameter of float type is
                // ignored, and a jump trigger is kept out of knownTriggers.
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float:
                        if (p.name == "forward_speed") hasForwardSpeed = true;
                        break;
                    case AnimatorControllerParameterType.Bool:
                        if (p.name == "onGround") hasOnGround = true;
                        else if (p.name == "jump") hasJumpBool = true;
                        break;
                    case AnimatorControllerParameterType.Trigger:
                        if (p.name == "jump") hasJumpTrigger = true;
                        else knownTriggers.Add(p.name);
                        break;
                }
            }

            Jotunn.Logger.LogInfo(
                "[Sverm] Ravager Strain model animator: forward_speed=" + hasForwardSpeed + ", " +
                "onGround=" + hasOnGround + ", jump=" +
                (hasJumpTrigger ? "trigger" : hasJumpBool ? "bool" : "none") + ".");
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            PlayerVisualHider.Hide(player.transform.Find("Visual"), "sverm-ravager", false);
        }
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            // While an attack runs, locomotion parameters are frozen and no input is read, so two
            // attacks never overlap.
            if (isAttacking) return;

            bool grounded = player.IsOnGround();

            if (hasForwardSpeed)
            {
                Vector3 v = player.GetVelocity();
                v.y = 0f;
                // Uses horizontal speed only. For example, a velocity of (3, -5, 4) gives 5, so
                // falling does not raise forward_speed.
                anim.SetFloat("forward_speed", v.magnitude);
            }
            if (hasOnGround) anim.SetBool("onGround", grounded);
            if (hasJumpTrigger)
            {
                // Edge detection: the trigger fires once, on the frame the player leaves the
                // ground.
                if (!grounded && wasGrounded)
                    anim.SetTrigger("jump");
            }
            else if (hasJumpBool)
            {
                // A bool controller holds jump true for the whole time the player is airborne.
                anim.SetBool("jump", !grounded);
            }
            wasGrounded = grounded;

            // Attacks need input allowed, ground contact and no stagger. The locomotion writes
            // above have already run this frame.
            if (!RaceInput.Allowed || !grounded || player.IsStaggering()) return;

            // Inputs are checked in a fixed order (ram, bite, slam, then the taunt key), so one
            // frame starts at most one attack. Ram and bite use a radius of 2 in front within the
            // swing arc; the slam uses 1.2 and hits all around.
            if (RaceInput.AttackDown(1))
                StartCoroutine(AttackRoutine(SvermRavagerAttacks.Ram, "Attack Ram", 2f, false, true));
            else if (RaceInput.AttackDown(0))
                StartCoroutine(AttackRoutine(SvermRavagerAttacks.Bite, "Attack Bite", 2f, false, false));
            else if (RaceInput.AttackDown(2))
                StartCoroutine(AttackRoutine(SvermRavagerAttacks.Slam, "Attack Slam", 1.2f, true, false));
            else if (SvermConfigManagement.RavagerKey.Value.IsDown() ||
                     RaceInput.ConsumePress(SvermConfigManagement.RavagerKey.Value))
            {
                // A press during the cooldown is dropped, not queued.
                if (Time.time >= nextTauntAt)
                {
                    nextTauntAt = Time.time + SvermConfig.RavagerTauntCooldownSeconds;
                    StartCoroutine(TauntRoutine());
                }
            }
        }

        // ---- attacks ---------------------------------------------------

        private IEnumerator AttackRoutine(
            SvermRavagerAttacks.Profile profile, string stateName, float radius,
            bool slam, bool lunge)
        {
            // FormStagger.MarkAttack runs first. The hit callback later skips all damage if
            // FormStagger.AttackInterrupted is set by then.
            isAttacking = true;
            FormStagger.MarkAttack();

            // played is false when the trigger is unknown; FollowAttackState then applies the hit
            // at once without waiting.
            bool played = StartAttackState(profile);

            // The ram's lunge comes from the clip's root motion.
            if (rootMotion != null) rootMotion.Active = lunge;

            // Recent claw heights, so the slam can be placed at the one that
            // was falling.
            int dropSamples = 0;
            // Ring buffers indexed by dropSamples % ClawHistory. dropSamples keeps counting past
            // 12, so StrikingClaw can tell whether the buffer has wrapped.
            var leftY = new float[ClawHistory];
            var rightY = new float[ClawHistory];

            // Both lambdas capture dropSamples and the arrays, so the slam sees every sample taken
            // up to its hit frame. The sampler runs before the hit check in each pass, so the
            // current frame's heights are already stored.
            yield return FollowAttackState(stateName, played, 0f, () =>
            {
                if (FormStagger.AttackInterrupted) return;
                if (slam) Slam(profile, radius, leftY, rightY, dropSamples);
                else ExecuteDamage(profile, radius, false);
            }, () =>
            {
                // If either claw is missing, nothing is recorded and StrikingClaw later returns
                // null.
                if (leftClaw == null || rightClaw == null) return;
                leftY[dropSamples % ClawHistory] = leftClaw.position.y;
                rightY[dropSamples % ClawHistory] = rightClaw.position.y;
                dropSamples++;
            });

            // The lunge is switched off after every attack, so root motion never carries over into
            // walking.
            if (rootMotion != null) rootMotion.Active = false;

            // Cleared once FollowAttackState returns, which takes at most about 8 seconds; Update
            // then resumes input and locomotion.
            isAttacking = false;
        }

        private IEnumerator TauntRoutine()
        {
            isAttacking = true;
            SvermRavagerAttacks.Profile profile = SvermRavagerAttacks.Taunt;

            bool played = StartAttackState(profile);
            // The taunt sound plays even when the taunt trigger is unknown.
            PlaySound(SvermConfig.RavagerTauntSoundEffects);

            // The damage sphere is centred one metre above the player and hits all around; the
            // Unarmed skill rises only when a character is struck.
            yield return FollowAttackState("Taunt", played, TauntHitPoint, () =>
            {
                Player player = Player.m_localPlayer;
                if (player != null && ApplyDamageInSphere(
                    player.transform.position + Vector3.up,
                    SvermConfig.RavagerTauntRadius, profile, true))
                    FormMelee.RaiseSkill(Skills.SkillType.Unarmed, 1f);
            }, null);

            isAttacking = false;
        }

        // ---- shared playback -------------------------------------------

        private bool StartAttackState(SvermRavagerAttacks.Profile profile)
        {
            // Update stops writing forward_speed during attacks, so it is zeroed here rather than
            // left at the last running value.
            if (hasForwardSpeed) anim.SetFloat("forward_speed", 0f);

            Player player = Player.m_localPlayer;
            // The start effect plays even if the trigger turns out to be unknown below.
            if (player != null)
                profile.Shared?.m_startEffect.Create(
                    player.transform.position, player.transform.rotation,
                    player.transform, 1f);

            if (string.IsNullOrEmpty(profile.Trigger) || !knownTriggers.Contains(profile.Trigger))
                return false;

            anim.SetTrigger(profile.Trigger);
            // Runs only after the trigger is set locally, using the same trigger name.
            SvermRavagerForm.PublishAttackTrigger(Player.m_localPlayer, profile.Trigger);
            return true;
        }

        // Follows the attack state, calling onHit at each hit point it passes,
        // for at most 8 seconds. If the state was never entered, onHit is
        // called once at the end.
        private IEnumerator FollowAttackState(
            string stateName, bool played, float fallbackHit,
            System.Action onHit, System.Action eachFrame)
        {
            // The loop runs only when the trigger fired, and it is capped at 8 seconds.
            float startedAt = Time.time;
            bool entered = false;
            float[] hits = null;
            int nextHit = 0;
            while (played && Time.time - startedAt < 8f)
            {
                eachFrame?.Invoke();

                // Until the state appears, the loop waits up to half a second. After the state has
                // been entered, losing it ends the loop.
                if (!TryGetAttackState(stateName, out AnimatorStateInfo info,
                        out AnimatorClipInfo[] clips, out bool leaving))
                {
                    if (entered || Time.time - startedAt > 0.5f) break;
                    yield return null;
                    continue;
                }

                entered = true;
                // Hit points are read once, from the clips of the first frame on which the state
                // is found.
                hits ??= ReadHitPoints(clips, fallbackHit);
                // This is a loop, so every hit point passed in one frame fires. For example, with
                // hits at 0.4 and 0.7 and normalizedTime jumping from 0.3 to 0.75, onHit runs
                // twice that frame.
                while (nextHit < hits.Length && info.normalizedTime >= hits[nextHit])
                {
                    onHit();
                    nextHit++;
                }
                // leaving becomes true once the state transitions out, and hit points not yet
                // reached are then skipped.
                if (leaving) break;
                yield return null;
            }

            // Runs when played is false, or when the state never showed within half a second, so
            // the attack still lands exactly once.
            if (!entered) onHit();
        }

        // The state may be the current one or the one being transitioned to.
        private bool TryGetAttackState(
            string stateName, out AnimatorStateInfo state,
            out AnimatorClipInfo[] clips, out bool leaving)
        {
            // The current state is checked first; the next state is checked only during a
            // transition.
            state = anim.GetCurrentAnimatorStateInfo(0);
            if (state.IsName(stateName))
            {
                clips = anim.GetCurrentAnimatorClipInfo(0);
                leaving = anim.IsInTransition(0);
                return true;
            }

            // When the state is the transition's destination, it is being entered rather than
            // left.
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

        // Hit points as fractions of the clip, taken from its "Hit" events.
        // With no Hit event the fallback is used.
        private static float[] ReadHitPoints(AnimatorClipInfo[] clips, float fallbackHit)
        {
            // Only the first clip is read. A Hit event at 0.6 s in a 1.5 s clip gives 0.4, the
            // same scale as normalizedTime.
            var hits = new List<float>();
            if (clips != null && clips.Length > 0 &&
                clips[0].clip != null && clips[0].clip.length > 0f)
            {
                AnimationClip clip = clips[0].clip;
                foreach (AnimationEvent evt in clip.events)
                    if (evt.functionName == "Hit")
                        hits.Add(evt.time / clip.length);
            }
            if (hits.Count == 0) hits.Add(fallbackHit);
            // Sorted ascending, because FollowAttackState walks hit points in order and stops at
            // the first one not yet reached.
            hits.Sort();
            return hits.ToArray();
        }

        private void Slam(
            SvermRavagerAttacks.Profile profile, float radius,
            float[] leftY, float[] rightY, int samples)
        {
            // StrikingClaw returns null without claw bones or samples.
            Transform claw = StrikingClaw(leftY, rightY, samples);
            if (claw == null)
            {
                // No claw reading: strike in front of the player instead.
                ExecuteDamage(profile, radius, true);
                Player p = Player.m_localPlayer;
                if (p != null)
                    DigCrater(p.transform.position + p.transform.forward *
                              SvermConfigManagement.RavagerAttackOffset);
                return;
            }

            // Half a metre above the claw.
            Strike(claw.position + Vector3.up * 0.5f, radius, profile, true);
            // The crater goes at the claw itself; the damage sphere sits half a metre higher.
            DigCrater(claw.position);
        }

        // The claw that fell furthest since the oldest recorded sample.
        private Transform StrikingClaw(float[] leftY, float[] rightY, int samples)
        {
            // Returns null when either claw is missing or no sample was taken.
            if (leftClaw == null || rightClaw == null || samples == 0) return null;
            // Before the buffer wraps, index 0 is the oldest sample. After 15 samples, indices 0
            // to 2 hold samples 12 to 14, so index 3, which holds sample 3, is the oldest.
            int oldest = samples < ClawHistory ? 0 : samples % ClawHistory;
            float leftFall = leftY[oldest] - leftClaw.position.y;
            float rightFall = rightY[oldest] - rightClaw.position.y;
            // Fall is the old height minus the current one, so the claw moving down fastest has
            // the larger value; a tie picks the left claw.
            return leftFall >= rightFall ? leftClaw : rightClaw;
        }

        // Spawns the first of the candidate prefabs that exists at the player.
        private static void PlaySound(string[] candidates)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Candidates are tried in order, and only the first prefab found is spawned.
            foreach (string name in candidates)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab == null) continue;
                Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
                return;
            }
        }
        private void ExecuteDamage(SvermRavagerAttacks.Profile profile, float radius, bool slam)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The sphere centre is the attack offset ahead of the player and one metre up. With
            // allAround false, the hit is limited to the swing arc.
            float forward = SvermConfigManagement.RavagerAttackOffset;
            Strike(player.transform.position + player.transform.forward * forward +
                   Vector3.up, radius, profile, slam);
        }

        private static void DigCrater(Vector3 impact)
        {
            // Does nothing when the crater option is off in the config.
            if (Player.m_localPlayer == null || !SvermConfigManagement.RavagerSlamCrater) return;

            // The ray starts 3 m above the impact and is 8 m long, so it finds ground from 3 m
            // above to 5 m below the impact.
            if (!Physics.Raycast(impact + Vector3.up * 3f, Vector3.down,
                    out RaycastHit hit, 8f, GroundMask))
                return;

            // Terrain only: a building's floor is left alone.
            if (hit.collider == null || hit.collider.GetComponent<Heightmap>() == null)
                return;

            // No crater is made where PrivateArea.CheckAccess denies the point.
            if (!PrivateArea.CheckAccess(hit.point, 0f, false, false)) return;

            GameObject crater = PrefabManager.Cache.GetPrefab<GameObject>(CraterPrefab);
            if (crater != null)
                Object.Instantiate(crater, hit.point, Quaternion.identity);
        }

        // ---- damage ----------------------------------------------------

        // Damages every object in the sphere within the swing arc that can be
        // reached. Returns true when at least one character was hit.
        private static bool ApplyDamageInSphere(
            Vector3 center, float radius, SvermRavagerAttacks.Profile profile, bool allAround)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            Vector3 origin = player.transform.position;
            Vector3 facing = player.transform.forward;
            // All-around hits use 180, which every angle passes. Otherwise the half arc is at
            // least 75: a profile angle of 90 gives 75, while 200 gives 100.
            float halfArc = allAround ? 180f : Mathf.Max(75f, profile.Angle * 0.5f);
            HitData.DamageTypes damage = SvermRavagerAttacks.DamageFor(player, profile);

            // The hit is logged with the number of colliders the sphere found.
            Collider[] cols = Physics.OverlapSphere(center, radius, HitMask);
            FormMelee.LogSwing(FormLabel, cols.Length);
            // A creature with several colliders is damaged once. Targets that are not
            // MonoBehaviours have no host and are not deduplicated.
            var seen = new HashSet<GameObject>();
            bool struck = false;
            foreach (Collider c in cols)
            {
                // The player's own colliders, its rigidbody's colliders and its own Character are
                // all skipped.
                if (c.gameObject == player.gameObject) continue;
                if (c.attachedRigidbody != null &&
                    c.attachedRigidbody.gameObject == player.gameObject) continue;

                IDestructible target = c.GetComponentInParent<IDestructible>();
                if (target == null) continue;
                if (target is Character pc && pc == player) continue;

                GameObject host = (target as MonoBehaviour)?.gameObject;
                if (host != null && seen.Contains(host)) continue;

                Vector3 point = c.bounds.center;
                Vector3 flat = point - origin;
                flat.y = 0f;
                // The angle is measured from the player's position on the horizontal plane, not
                // from the sphere centre. A collider straight above or below the player counts as
                // 0 degrees, straight ahead.
                float from = flat.sqrMagnitude > 0.0001f
                    ? Vector3.Angle(facing, flat) : 0f;
                if (from > halfArc)
                {
                    FormMelee.LogMiss(FormLabel, c, "outside the swing arc (" +
                                      from.ToString("0") + " deg)");
                    continue;
                }

                // A damage sphere must not pierce a wall.
                if (!FormMelee.CanReach(player.GetEyePoint(), center, c, target, out string wall))
                {
                    FormMelee.LogMiss(FormLabel, c, "no clear line, blocked by '" + wall + "'");
                    continue;
                }

                var hit = new HitData();
                hit.m_damage = damage;
                hit.m_point = point;
                hit.m_dir = (point - origin).normalized;
                hit.m_pushForce = profile.PushForce;
                hit.m_skill = Skills.SkillType.Swords;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_toolTier = (short)profile.ToolTier;
                hit.SetAttacker(player);

                // A host is marked seen only after passing every check, so an out-of-arc collider
                // does not block another collider of the same creature that is in arc.
                if (host != null) seen.Add(host);

                FormMelee.LogHit(FormLabel, target, damage.GetTotalDamage());
                target.Damage(hit);
                FormMelee.GrantAdrenaline(target);
                profile.Shared?.m_hitEffect.Create(point, Quaternion.identity, null, 1f);
                // Only characters count toward the return value; destructible objects take damage
                // but return false.
                if (target is Character) struck = true;
            }
            return struck;
        }

        private static void Strike(Vector3 center, float radius,
                                   SvermRavagerAttacks.Profile profile, bool allAround)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The trigger effect plays at the sphere centre even when nothing is hit.
            profile.Shared?.m_triggerEffect.Create(center, player.transform.rotation);

            if (ApplyDamageInSphere(center, radius, profile, allAround))
                FormMelee.RaiseSkill(Skills.SkillType.Unarmed, 1f);
        }
    }
}
