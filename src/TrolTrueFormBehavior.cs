/*
 * Runs the local player's troll true form model. Start caches the model's animator, the player's
 * Visual animator and the trigger names the model declares. Each Update it scales the model,
 * updates the held log and resets a stuck attack. It then publishes the guard and dodge state,
 * mirrors locomotion and turns attack input into a coroutine that fires a trigger, waits for the
 * model's hit event or a timeout, lands the hits and then lets the clip finish. isAttacking is
 * mirrored into TrolTrueFormModel.LocalAttacking through SetAttacking, and while it is set no new
 * attack starts. The coroutines and the stuck check are the only code that clears it.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // Drives the local player's troll true form: mirrors locomotion onto the model,
    // plays its attacks and lands their hits.

    public class TrolTrueFormBehavior : MonoBehaviour
    {
        /// <summary>
        /// Seconds to wait for the model's hit event before the strike lands anyway.
        /// </summary>
        private const float HitEventTimeout = 1.5f;

        private Animator anim;
        private Animator playerAnim;
        private readonly FormLocomotion locomotion = new FormLocomotion();
        private readonly HashSet<string> triggers = new HashSet<string>();
        private bool isAttacking;
        /// <summary>
        /// Starts at -1 and is only changed by FormAnimGuard.Stuck, which takes it by reference.
        /// </summary>
        private float busySince = -1f;
        private GameObject heldLog;
        private string heldLogName;
        private readonly TrolGuardPose guardPose = new TrolGuardPose();
        private bool guarding;
        private bool dodging;

        public bool IsAttacking { get { return isAttacking; } }

        // One flag: publish on every change, clear on destroy.

        private void SetAttacking(bool on)
        {
            isAttacking = on;
            TrolTrueFormModel.LocalAttacking = on;
        }

        private void OnDestroy()
        {
            // Resets every published flag so nothing stays raised after the model is gone.
            TrolTrueFormModel.LocalAttacking = false;
            TrolTrueFormModel.PublishGuard(Player.m_localPlayer, false);
            TrolTrueFormModel.EndDodge();
        }

        // The model only replays triggers its controller declares, so discover them once.
        private void Start()
        {
            anim = GetComponentInChildren<Animator>();

            Transform visual = Player.m_localPlayer != null ? Player.m_localPlayer.transform.Find("Visual") : null;
            if (visual != null)
                playerAnim = visual.GetComponent<Animator>();

            if (anim != null)
            {
                foreach (AnimatorControllerParameter parameter in anim.parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Trigger)
                        triggers.Add(parameter.name);
                }
            }
        }

        // Hides Visual in LateUpdate, after everything that might have toggled it back.
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            PlayerVisualHider.Hide(player.transform.Find("Visual"), "trol-trueform-local", true);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || anim == null || playerAnim == null)
                return;

            transform.localScale = Vector3.one * TrolTrueFormModel.ScaleFor(player);

            // Reads the private right-hand item through reflection; null means an empty hand.
            ItemDrop.ItemData rightItem = Traverse.Create(player).Field<ItemDrop.ItemData>("m_rightItem").Value;
            TrolTrueFormModel.UpdateHeldLog(gameObject, rightItem != null ? rightItem.m_dropPrefab : null, ref heldLog, ref heldLogName);

            // Without this reset, isAttacking would keep the early return below in force and block
            // all further input.
            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                SetAttacking(false);
            }

            // Blocking holds the guard pose (published for the remote copies); a roll plays the dodge state.
            bool guard = !isAttacking && !player.IsDead() && player.IsBlocking() && !player.InDodge();
            TrolTrueFormModel.PublishGuard(player, guard);
            if (guard)
                guardPose.Hold(anim, TrolTrueFormModel.GuardState, TrolTrueFormModel.GuardTime);
            else if (guarding)
                guardPose.Release(anim);
            guarding = guard;
            // Plays the dodge only on the frame a roll starts; dodging holds the previous frame's
            // state.
            if (player.InDodge() && !dodging)
                TrolTrueFormModel.PlayDodge(anim);
            dodging = player.InDodge();
            TrolTrueFormModel.TickDodge();

            if (isAttacking || player.IsDead())
                return;

            if (!locomotion.Mirror(anim, playerAnim, player) || !RaceInput.Allowed)
                return;

            // A held log switches the primary button from Punch to a horizontal swing and the
            // secondary from Slam to a vertical swing; returning after the primary means at most
            // one attack starts per frame.
            bool holdingLog = heldLogName != null;
            if (RaceInput.AttackDown(0))
            {
                Play(holdingLog ? TrolTrueFormModel.AttackKind.LogSwingH : TrolTrueFormModel.AttackKind.Punch);
                return;
            }
            if (RaceInput.AttackDown(1))
                Play(holdingLog ? TrolTrueFormModel.AttackKind.LogSwingV : TrolTrueFormModel.AttackKind.Slam);
        }

        private void Play(TrolTrueFormModel.AttackKind kind)
        {
            TrolTrueFormModel.Profile profile = TrolTrueFormModel.Get(kind);
            // A missing log-swing profile falls back to Punch or Slam.
            if (profile == null && kind == TrolTrueFormModel.AttackKind.LogSwingH)
                profile = TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Punch);
            if (profile == null && kind == TrolTrueFormModel.AttackKind.LogSwingV)
                profile = TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Slam);
            if (profile == null)
                return;

            bool log = kind == TrolTrueFormModel.AttackKind.LogSwingH || kind == TrolTrueFormModel.AttackKind.LogSwingV;
            // True only for a real Slam; a vertical log swing borrowing the Slam profile gets
            // false, so it hits with Sweep and still wears the log.
            bool slam = kind == TrolTrueFormModel.AttackKind.Slam && profile == TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Slam);
            StartCoroutine(AttackRoutine(profile, log, slam));
        }

        // One throw at a time. Returns the model's attack-event count as of firing time.
        public int PlayThrow()
        {
            TrolTrueFormModel.Profile profile = TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Throw);
            // Returns -1 when there is no throw profile or an attack is already running.
            if (profile == null || isAttacking)
                return -1;

            int events = TrolTrueFormModel.AttackEvents;
            StartCoroutine(ThrowRoutine(profile));
            return events;
        }

        private IEnumerator ThrowRoutine(TrolTrueFormModel.Profile profile)
        {
            SetAttacking(true);
            Fire(profile.Trigger);
            yield return WaitForClip(0f);
            SetAttacking(false);
        }

        // The strike fires on the model's hit event or the safety timeout; the clip
        // then plays out so the body recovers.
        private IEnumerator AttackRoutine(TrolTrueFormModel.Profile profile, bool log, bool slam)
        {
            SetAttacking(true);
            Player player = Player.m_localPlayer;
            // A change in this count marks the model's hit event for this attack.
            int baseline = TrolTrueFormModel.AttackEvents;
            Fire(profile.Trigger);
            profile.Shared.m_startEffect.Create(player.transform.position, player.transform.rotation, player.transform, 1f, -1, default(ZDOID));

            float started = Time.time;
            while (TrolTrueFormModel.AttackEvents == baseline && Time.time - started < HitEventTimeout)
                yield return null;

            // The player is checked again because time has passed since the attack fired.
            if (player != null && !player.IsDead())
            {
                // The model's current scale is passed to the hit functions.
                float scale = transform.localScale.x;
                int hits;
                if (slam)
                {
                    hits = TrolTrueFormHit.Slam(player, profile, scale);
                }
                else
                {
                    profile.Shared.m_triggerEffect.Create(player.transform.position, player.transform.rotation, player.transform, 1f, -1, default(ZDOID));
                    hits = TrolTrueFormHit.Sweep(player, profile, scale);
                }

                // The skill is raised and the log worn only when something was hit.
                if (hits > 0)
                {
                    player.RaiseSkill(Skills.SkillType.Clubs, 1f);
                    if (log)
                        WearLog(player);
                }
            }

            // Passing the elapsed time makes the total wait about one clip length: a 2.0 s clip
            // whose hit landed at 0.8 s waits 1.2 s more.
            yield return WaitForClip(Time.time - started);
            SetAttacking(false);
        }

        // Animator parameters are case-sensitive and only exist on controllers that declare them.
        private void Fire(string trigger)
        {
            // triggers is filled in Start; undeclared names are ignored.
            if (anim == null || string.IsNullOrEmpty(trigger) || !triggers.Contains(trigger))
                return;

            try
            {
                anim.SetFloat("forward_speed", 0f);
            }
            catch
            {
            }
            try
            {
                anim.SetFloat("sideway_speed", 0f);
            }
            catch
            {
            }

            anim.SetTrigger(trigger);
            TrolTrueFormModel.PublishAttackTrigger(Player.m_localPlayer, trigger);
        }

        private IEnumerator WaitForClip(float alreadySpent = 0f)
        {
            // Waits one frame so the animator has taken the trigger before its clip is read, using
            // the next clip when a transition is under way.
            yield return null;

            float length = 1.2f;
            if (anim != null)
            {
                AnimatorClipInfo[] clips = anim.IsInTransition(0) ? anim.GetNextAnimatorClipInfo(0) : anim.GetCurrentAnimatorClipInfo(0);
                if (clips != null && clips.Length != 0 && clips[0].clip != null)
                    length = clips[0].clip.length;
            }

            // Clip length is held between 0.6 and 3 s, so a 0.4 s clip counts as 0.6; with no
            // clip, 1.2 s is used.
            float remaining = Mathf.Clamp(length, 0.6f, 3f) - alreadySpent;
            if (remaining > 0f)
                yield return new WaitForSeconds(remaining);
        }

        private static void WearLog(Player player)
        {
            ItemDrop.ItemData item = Traverse.Create(player).Field<ItemDrop.ItemData>("m_rightItem").Value;
            // Only weapons whose drop prefab name starts with "TrolWeapon_" lose durability, and
            // durability stops at 0.
            if (item == null || item.m_dropPrefab == null || !item.m_dropPrefab.name.StartsWith("TrolWeapon_"))
                return;

            item.m_durability = Mathf.Max(0f, item.m_durability - TrolConfig.LogWeaponDurabilityDrainPerHit.Value);
        }
    }
}
