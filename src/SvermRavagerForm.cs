/*
 * Runs Ravager Strain for the local player as a small state machine kept in static fields. Tick
 * runs every frame from SvermRace and decides when to enter or leave. EnterRoutine and ExitRoutine
 * wrap Enter and Exit with an animation delay or a shrinking tween, and the transforming and
 * exiting flags keep Tick out while they run. The Harmony patches read the same IsActive and
 * LocalAttacking state to freeze movement, turn banked root motion into velocity, and block native
 * attacks and item use. BuildTemplate has to succeed before Enter for a visible body to appear.
 */
using HarmonyLib;
using Logger = Jotunn.Logger;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RacesOfValheim
{
    // Ravager Strain: a timed transformation into a SeekerBrute body. It is entered on
    // a hotkey once progression allows it and leaves a cooldown behind when it runs out.
    //
    // The body is a clone of the SeekerBrute model with its behaviours, colliders,
    // rigidbodies and net views stripped - the player's own capsule stays the body.
    // While the form is worn the player's visual is hidden and the native attack,
    // item use and attack input are blocked.
    public static class SvermRavagerForm
    {
        /// <summary>
        /// Enter sets this player-ZDO flag to true and Exit sets it to false, so other clients can
        /// see the form is worn.
        /// </summary>
        public const string ActiveKey = "RacesOfValheim_SvermRavagerForm";
        public const string AttackTriggerKey = "RacesOfValheim_SvermRavagerAttack";
        /// <summary>
        /// Only ever grows within the process. Exit and HardResetForReset leave it alone.
        /// </summary>
        static int attackTriggerSeq;

        /// <summary>
        /// The body parented under the local player while the form is worn; null otherwise.
        /// </summary>
        static GameObject model;
        static float expiresAt;
        /// <summary>
        /// Starts at 0, meaning no cooldown. It is set only by Exit with spendCooldown, and
        /// HardResetForReset clears it again.
        /// </summary>
        static float nextAllowedAt;
        /// <summary>
        /// True from the start of EnterRoutine until Enter runs or the routine aborts.
        /// </summary>
        static bool transforming;
        static bool exiting;                    // ExitRoutine is running
        static GameObject template;             // inactive clone every body is instantiated from
        /// <summary>
        /// Blocks any retry after a failed prefab lookup, so the warning is logged once and every
        /// later Enter uses the empty body.
        /// </summary>
        static bool templateBuildAttempted;

        // The running transform coroutine, so HardResetForReset can stop it.
        // Null when nothing is in flight.
        static Coroutine formRoutine;

        // Root motion banked by RavagerRootMotionRelay, and folded into the
        // velocity by the Character.ApplyRootMotion patch.
        public static Vector3 PendingRootMotion;

        /// <summary>
        /// True between Enter and Exit.
        /// </summary>
        public static bool IsActive { get; private set; }

        // Set while one of Ravager Strain's attacks plays; cleared on exit.
        public static bool LocalAttacking { get; set; }

        /// <summary>
        /// Called from SvermRace.CreateModAssets. Later calls return at once, whether the first
        /// build worked or not.
        /// </summary>
        public static void BuildTemplate()
        {
            if (template != null || templateBuildAttempted) return;
            templateBuildAttempted = true;

            GameObject src = PrefabManager.Cache.GetPrefab<GameObject>("SeekerBrute");
            Animator animator = src != null ? src.GetComponentInChildren<Animator>() : null;
            // Clones only the object that carries the Animator, not the whole SeekerBrute prefab
            // root.
            GameObject body = animator != null ? animator.gameObject : null;
            if (body == null)
            {
                Logger.LogWarning("[Sverm] No 'SeekerBrute' model to build the Ravager Strain template from; the form will run without a body.");
                return;
            }

            GameObject holder = new GameObject("SvermRavagerTemplate");
            Object.DontDestroyOnLoad(holder);
            // The holder is inactive, so the template under it never runs. Copies made from the
            // template are active, because the clone's own active flag stays set.
            holder.SetActive(false);

            GameObject clone = Object.Instantiate(body, holder.transform);
            clone.name = "model";
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // Keeps the source scale. Enter and SpawnRemoteModel multiply this by RavagerScale.
            clone.transform.localScale = body.transform.localScale;

            ModelBorrow.StripBehaviours(clone, "Sverm");

            // DestroyImmediate strips the parts at once. Plain Destroy is deferred to the end of
            // the frame, so a clone made in the meantime would still copy them.
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null) Object.DestroyImmediate(collider);
            }
            foreach (Rigidbody rigidbody in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rigidbody != null) Object.DestroyImmediate(rigidbody);
            }
            // No part of the body is networked. The form's state travels through the player's ZDO
            // keys instead.
            foreach (ZNetView netView in clone.GetComponentsInChildren<ZNetView>(true))
            {
                if (netView != null) Object.DestroyImmediate(netView);
            }

            template = clone;
            Logger.LogInfo("[Sverm] Ravager Strain template built from 'SeekerBrute'.");
        }

        /// <summary>
        /// Checks run in a fixed order: bail while a routine runs, then force an exit on death or
        /// loss of the race, then time out, then handle a key press only when the form is not
        /// active.
        /// </summary>
        public static void Tick(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            if (transforming || exiting) return;

            if (IsActive && (player.IsDead() || !SvermVisuals.IsSvermPlayer(player)))
            {
                // A forced exit is immediate: no shrink, no message and no cooldown.
                Exit(player, false);
                return;
            }

            if (IsActive && Time.time >= expiresAt)
            {
                // Only a natural expiry charges the cooldown.
                RunExit(player, true, "$rov_msg_sverm_shell_recedes");
                return;
            }

            if (IsActive) return;

            // A press counts if the shortcut is down this frame or RaceInput.ConsumePress returns
            // true for it.
            if (!RaceInput.Allowed || (!SvermConfigManagement.RavagerKey.Value.IsDown()
                && !RaceInput.ConsumePress(SvermConfigManagement.RavagerKey.Value)))
                return;

            if (!SvermVisuals.IsSvermPlayer(player)) return;

            if (!SvermProgression.Current.RavagerForm)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_strain_has_not_taken_yet"));
                return;
            }

            if (Time.time < nextAllowedAt)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_strain_spent"));
                return;
            }

            // The coroutine is kept in formRoutine so HardResetForReset can stop it during the 1.1
            // s wait.
            if (SvermRace.Instance != null)
            {
                formRoutine = SvermRace.Instance.StartCoroutine(EnterRoutine(player));
                return;
            }

            Enter(player);
        }

        /// <summary>
        /// Plays the "gpower" trigger, waits 1.1 s, then enters only if the same local player is
        /// still alive and still Sverm. Otherwise it just clears transforming.
        /// </summary>
        static System.Collections.IEnumerator EnterRoutine(Player player)
        {
            transforming = true;

            ZSyncAnimation anim = player.GetComponent<ZSyncAnimation>();
            if (anim != null)
            {
                // The 2 s window is longer than the 1.1 s wait below.
                RaceInput.SuppressGuardianPowerBriefly(2f);
                anim.SetTrigger("gpower");
            }

            yield return new WaitForSeconds(1.1f);

            if (player == null || player != Player.m_localPlayer || player.IsDead() || !SvermVisuals.IsSvermPlayer(player))
            {
                transforming = false;
                yield break;
            }

            Enter(player);
            transforming = false;
        }

        static void Enter(Player player)
        {
            // IsActive is set first, so the blocking patches take effect from this frame.
            IsActive = true;
            expiresAt = Time.time + SvermConfig.RavagerDurationSeconds;

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                nview.GetZDO().Set(ActiveKey, true);

            player.GetSEMan().AddStatusEffect("SE_SvermRavagerForm".GetStableHashCode(), true);
            PlayerVisualHider.Hide(player.transform.Find("Visual"), "sverm-ravager", false);

            if (template != null)
            {
                // Spawned at the player's pose as a child. localPosition is then zeroed so it sits
                // exactly on the player.
                model = Object.Instantiate(template, player.transform.position, player.transform.rotation, player.transform);
                model.transform.localPosition = Vector3.zero;

                Vector3 fullScale = template.transform.localScale * SvermConfigManagement.RavagerScale;
                // The body starts at half size and grows over 0.5 s. For example, a template scale
                // of 1 with RavagerScale 1.5 gives fullScale 1.5, so it starts at 0.75. This tween
                // is not stored in formRoutine; it ends itself once the model is destroyed.
                model.transform.localScale = fullScale * 0.5f;
                if (SvermRace.Instance != null)
                    SvermRace.Instance.StartCoroutine(ScaleTween(model, fullScale * 0.5f, fullScale, 0.5f));
                else
                    model.transform.localScale = fullScale;

                // The yaw is local, so the body keeps its offset as the player turns.
                model.transform.localRotation = Quaternion.Euler(0f, SvermConfigManagement.RavagerYaw, 0f);
                model.AddComponent<RavagerFormBehavior>();
            }
            else
            {
                // With no template, an empty object still carries RavagerFormBehavior, so the form
                // runs without a body.
                GameObject empty = new GameObject("SvermRavagerBody");
                empty.transform.SetParent(player.transform, false);
                empty.AddComponent<RavagerFormBehavior>();
                model = empty;
            }

            PlayEffect(SvermConfig.RavagerMorphInEffects, player.transform.position);
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_ravager_strain_takes_hold"));
        }

        // Spawns the first of the candidate effect prefabs that exists.
        static void PlayEffect(string[] candidates, Vector3 position)
        {
            // An empty list, or one with no existing prefab, spawns nothing.
            foreach (string name in candidates)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab == null) continue;

                Object.Instantiate(prefab, position, Quaternion.identity);
                return;
            }
        }

        /// <summary>
        /// Does not return early, so it is safe to call after a partial Enter. Each step checks for
        /// what might be missing.
        /// </summary>
        static void Exit(Player player, bool spendCooldown)
        {
            IsActive = false;
            // Clearing LocalAttacking here releases the hold-still and root-motion patches at the
            // same moment as the native-attack blocks.
            LocalAttacking = false;

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                nview.GetZDO().Set(ActiveKey, false);

            PlayEffect(SvermConfig.RavagerMorphOutEffects, player.transform.position);

            if (model != null)
            {
                // Hides the body this frame, because Destroy only takes effect at the end of the
                // frame.
                model.SetActive(false);
                Object.Destroy(model);
                model = null;
            }

            player.GetSEMan().RemoveStatusEffect("SE_SvermRavagerForm".GetStableHashCode());
            PlayerVisualHider.Show(player.transform.Find("Visual"), "sverm-ravager-revert", false);

            if (spendCooldown)
            {
                // For example, with RavagerCooldownSeconds of 60, Tick refuses a new press until
                // 60 s after the shell recedes.
                nextAllowedAt = Time.time + SvermConfig.RavagerCooldownSeconds;
                player.GetSEMan().AddStatusEffect("SE_SvermRavagerCooldown".GetStableHashCode(), true);
            }
        }

        /// <summary>
        /// Ends the form with no cooldown, clears any running cooldown, and returns whether
        /// anything was active or mid-transition.
        /// </summary>
        public static bool HardResetForReset(Player player)
        {
            if (player == null) return false;

            // Stop any in-flight transform coroutine first so it can't apply a
            // stale Exit/ScaleTween afterwards. StopCoroutine
            // no-ops if none is running.
            if (formRoutine != null && SvermRace.Instance != null)
                SvermRace.Instance.StopCoroutine(formRoutine);
            formRoutine = null;

            // Read before Exit, which clears IsActive and model.
            bool wasActive = IsActive || transforming || exiting || model != null;

            if (IsActive || model != null)
                Exit(player, false);

            // A stopped coroutine never reaches its own reset lines, so the flags are cleared
            // here.
            transforming = false;
            exiting = false;

            // Clear the cooldown so the form can be used again straight away.
            nextAllowedAt = 0f;
            return wasActive;
        }

        /// <summary>
        /// Shrinks the body before Exit when the host exists. Without it, the exit is immediate. A
        /// null message shows nothing.
        /// </summary>
        static void RunExit(Player player, bool spendCooldown, string message)
        {
            if (SvermRace.Instance != null)
            {
                formRoutine = SvermRace.Instance.StartCoroutine(ExitRoutine(player, spendCooldown, message));
                return;
            }

            Exit(player, spendCooldown);
            if (message != null)
                player.Message(MessageHud.MessageType.Center, message);
        }
        static System.Collections.IEnumerator ExitRoutine(Player player, bool spendCooldown, string message)
        {
            // Keeps Tick out during the 0.5 s shrink, so expiry or a forced exit can't start a
            // second Exit.
            exiting = true;

            if (model != null)
            {
                Vector3 from = model.transform.localScale;
                // A nested enumerator runs to completion before Exit, taking the body from, for
                // example, 1.5 to 0.75.
                yield return ScaleTween(model, from, from * 0.5f, 0.5f);
            }

            Exit(player, spendCooldown);
            if (message != null)
                player.Message(MessageHud.MessageType.Center, message);

            exiting = false;
        }
        /// <summary>
        /// With a duration of 0 or less the loop is skipped, and only the final assignment sets the
        /// scale.
        /// </summary>
        static System.Collections.IEnumerator ScaleTween(GameObject target, Vector3 from, Vector3 to, float duration)
        {
            if (target == null) yield break;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Stops once the target is destroyed, for example by Exit or a reset in the middle
                // of the tween.
                if (target == null) yield break;
                elapsed += Time.deltaTime;
                target.transform.localScale = Vector3.Lerp(from, to, elapsed / duration);
                yield return null;
            }
            if (target != null) target.transform.localScale = to;
        }

        // The body a remote copy of a transformed player wears.
        public static GameObject SpawnRemoteModel(Transform playerTransform)
        {
            // Returns null when no template exists, so callers must handle that.
            if (template == null) return null;

            GameObject remote = Object.Instantiate(template, playerTransform.position, playerTransform.rotation, playerTransform);
            remote.transform.localPosition = Vector3.zero;
            // Full scale at once, with no grow tween and no RavagerFormBehavior attached.
            remote.transform.localScale = template.transform.localScale * SvermConfigManagement.RavagerScale;
            remote.transform.localRotation = Quaternion.Euler(0f, SvermConfigManagement.RavagerYaw, 0f);
            return remote;
        }

        // Puts the attack trigger on the ZDO with a running sequence number, so the
        // same attack twice in a row still reads as a change.
        public static void PublishAttackTrigger(Player player, string trigger)
        {
            ZNetView nview = player != null ? player.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return;

            attackTriggerSeq++;
            // For example, publishing "bite" twice writes "bite#1" and then "bite#2".
            nview.GetZDO().Set(AttackTriggerKey, trigger + "#" + attackTriggerSeq);
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        public static class Sverm_RavagerHoldStill_Patch
        {
            public static void Prefix(Player __instance, ref Vector3 __0, ref bool jump, ref bool crouch, ref bool dodge)
            {
                // Only the local player, and only while an attack plays.
                if (__instance != Player.m_localPlayer || !LocalAttacking) return;

                if (!IsActive)
                {
                    // Clears a leftover attack flag if the form has already ended.
                    LocalAttacking = false;
                    return;
                }

                // The first parameter is the move direction, zeroed so the body stands still for
                // the attack.
                __0 = Vector3.zero;
                jump = false;
                crouch = false;
                dodge = false;
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyRootMotion")]
        public static class Sverm_RavagerRootMotion_Patch
        {
            public static void Prefix(Character __instance, ref Vector3 vel)
            {
                if (__instance != Player.m_localPlayer) return;

                // The bank is emptied on every call for the local player, so motion gathered
                // outside an attack never builds up.
                Vector3 banked = PendingRootMotion;
                PendingRootMotion = Vector3.zero;

                if (!IsActive || !LocalAttacking) return;

                // For example, a banked 0.02 becomes 1.1. It replaces the horizontal velocity only
                // when faster than the current horizontal speed, and the vertical speed is kept.
                Vector3 push = banked * 55f;
                push.y = 0f;
                if (push.magnitude > new Vector3(vel.x, 0f, vel.z).magnitude)
                    vel = new Vector3(push.x, vel.y, push.z);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        public static class Sverm_RavagerBlockNativeAttack_Patch
        {
            public static bool Prefix(Humanoid __instance)
            {
                if (__instance != Player.m_localPlayer) return true;
                // Returning false skips the game's method, only for the local player and only
                // while the form is active.
                return !IsActive;
            }
        }

        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        public static class Sverm_RavagerBlockAttackInput_Patch
        {
            public static bool Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return true;
                return !IsActive;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        public static class Sverm_RavagerBlockAttackTrigger_Patch
        {
            public static bool Prefix(Humanoid __instance)
            {
                if (__instance != Player.m_localPlayer) return true;
                return !IsActive;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        public static class Sverm_RavagerUseItem_Patch
        {
            public static bool Prefix(Humanoid __instance)
            {
                if (!IsActive) return true;

                Player player = __instance as Player;
                // Item use stays allowed for any character that isn't the local player.
                return player == null || player != Player.m_localPlayer;
            }
        }
    }

    /// <summary>
    /// Implementing OnAnimatorMove hands root motion to this callback instead of the Animator.
    /// While Active, each frame's deltaPosition is added to PendingRootMotion.
    /// </summary>
    public class RavagerRootMotionRelay : MonoBehaviour
    {
        public Animator Animator;
        public bool Active;

        private void OnAnimatorMove()
        {
            if (Active && Animator != null)
                SvermRavagerForm.PendingRootMotion += Animator.deltaPosition;
        }
    }
}
