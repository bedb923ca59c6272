/*
 * Places the Cultist's fire effects and drives its breath animation. CultistFlameFollow runs after
 * animation each frame: it puts its own object at the mouth point, turned like the player, and
 * then puts the hand flames, embers and light at the current bone positions, looking bones up
 * again every half second while any is missing. CultistBreathClip reads the animator's breath
 * state to say when the fire is due, holds the clip at a fixed time while the breath lasts and
 * cross-fades back to movement afterwards. A Harmony postfix makes the local player turn with the
 * camera while CultistFormBehavior reports a breath.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Holds the Cultist's flame at the player's mouth every frame, so it follows the head as it turns,
    /// and places the flame masses just ahead of the hands.
    /// </summary>
    internal class CultistFlameFollow : MonoBehaviour
    {
        // How far ahead of the hands the two flame masses sit.
        private const float AheadOfHand = 0.15f;
        // Where the light sits, a little further out, over where you are about to look.
        private const float LightAhead = 1.5f;

        /// <summary>
        /// Nothing happens until this is set.
        /// </summary>
        public Player Player;

        private Transform mouth, leftHand, rightHand;
        private Transform leftFlames, rightFlames, embers, light;

        /// <summary>
        /// The child lookups run only once, so a child missing then stays null from that point on.
        /// </summary>
        private bool partsFound;
        private float nextLook;

        /// <summary>
        /// LateUpdate runs after the animator has posed the bones, so the flames follow this
        /// frame's pose.
        /// </summary>
        private void LateUpdate()
        {
            if (Player == null) return;

            if (!partsFound)
            {
                partsFound = true;
                leftFlames = transform.Find("flames_world left");
                rightFlames = transform.Find("flames_world right");
                embers = transform.Find("FireEmbers");
                light = transform.Find("Point light");
            }

            if (leftHand == null || rightHand == null || mouth == null)
            {
                if (Time.time >= nextLook)
                {
                    // Looked up again at most every half second while any of them is missing.
                    nextLook = Time.time + 0.5f;
                    leftHand = FindBone(Player, "LeftHand");
                    rightHand = FindBone(Player, "RightHand");
                    mouth = FenrirAttackSync.FindMouth(Player);
                }
            }

            // Turned to match the player; the hands overwrite the flames' placement below when they are there.
            Quaternion rotation = Player.transform.rotation;
            // Runs even before the bones are found, passing whatever mouth transform has been
            // found so far.
            transform.SetPositionAndRotation(FenrirAttackSync.MouthPoint(Player, mouth), rotation);

            if (leftHand == null || rightHand == null || leftFlames == null || rightFlames == null) return;

            // Just in front of each hand.
            Vector3 forward = Player.transform.forward;
            // The offset is along the player's forward, not the hand's, so both flames sit 0.15 m
            // ahead in the same direction.
            Vector3 leftPosition = leftHand.position + forward * AheadOfHand;
            Vector3 rightPosition = rightHand.position + forward * AheadOfHand;

            leftFlames.SetPositionAndRotation(leftPosition, rotation);
            rightFlames.SetPositionAndRotation(rightPosition, rotation);

            // The embers sit midway between the two flame points, and the light sits a further 1.5
            // m ahead of that.
            Vector3 mid = (leftPosition + rightPosition) * 0.5f;
            if (embers != null) embers.SetPositionAndRotation(mid, rotation);
            // The light goes well out in front, over where you are about to look.
            if (light != null) light.position = mid + forward * LightAhead;
        }

        /// <summary>
        /// The first transform with this name under an active child of the player other than "Visual", or null.
        /// </summary>
        private static Transform FindBone(Player player, string name)
        {
            // Only direct children are walked. "Visual" and inactive children are skipped, and
            // GetComponentsInChildren also leaves out inactive descendants.
            foreach (Transform child in player.transform)
            {
                if (child.name == "Visual" || !child.gameObject.activeInHierarchy) continue;
                foreach (Transform t in child.GetComponentsInChildren<Transform>())
                    if (t.name == name) return t;
            }
            return null;
        }
    }

    /// <summary>
    /// Drives the Cultist's breath clip: says when the flames are due, pins the clip at a fixed point
    /// while the breath lasts, and fades back to movement once it ends.
    /// </summary>
    internal static class CultistBreathClip
    {
        // The breath state in the animator.
        private static readonly int State = Animator.StringToHash("Base Layer.attack_flames");
        // Clip time, in seconds, from which the flames are shown.
        private const float FlamesAt = 1.245f;
        // Clip time, in seconds, at which the clip is held during the breath.
        private const float PinAt = 1.3f;
        // The state faded back to when the breath ends.
        private const string MovementState = "Base Layer.Movement";
        /// <summary>
        /// Seconds, because the cross-fade below uses fixed time.
        /// </summary>
        private const float Fade = 0.25f;

        /// <summary>
        /// How far the breath clip has played, in seconds. Negative while the animator is not in (or
        /// transitioning into) the breath state.
        /// </summary>
        private static float ClipTime(Animator anim)
        {
            // During a transition the incoming state is read, so the time counts from the moment
            // the breath begins to fade in.
            AnimatorStateInfo now = anim.IsInTransition(0)
                ? anim.GetNextAnimatorStateInfo(0)
                : anim.GetCurrentAnimatorStateInfo(0);
            if (now.fullPathHash != State) return -1f;
            // For example, a normalizedTime of 0.5 on a 2.49 s clip gives 1.245 s.
            return now.normalizedTime * now.length;
        }

        /// <summary>
        /// Whether the clip is far enough in that the fire can be shown, or the animator has not reached the
        /// state in time and the fire should come on regardless. `started` is when the trigger was sent.
        /// </summary>
        public static bool FlamesDue(Animator anim, float started)
        {
            float time = ClipTime(anim);
            // The fallback, 0.2 s past FlamesAt, applies only while the animator is not in the
            // breath state: a trigger sent at 10.0 s that never reaches the state makes the flames
            // due at 11.445 s.
            return time >= FlamesAt || (time < 0f && Time.time - started >= 1.445f);
        }

        /// <summary>
        /// Keeps the clip at the pin once it has got that far, but only once the state has been reached
        /// and no transition is running.
        /// </summary>
        public static void Hold(Animator anim)
        {
            if (anim.IsInTransition(0)) return;
            AnimatorStateInfo now = anim.GetCurrentAnimatorStateInfo(0);
            if (now.fullPathHash != State || now.length <= 0f) return;
            // Before 1.3 s nothing is changed and the clip plays on. After that it is put back: on
            // a 2 s clip at a normalizedTime of 0.7 (1.4 s), Play sets it back to 0.65, which is
            // 1.3 s.
            if (now.normalizedTime * now.length >= PinAt)
                anim.Play(State, 0, PinAt / now.length);
        }

        /// <summary>
        /// Fades back to movement if the breath clip is playing, unless the player is staggering.
        /// </summary>
        public static void Release(Animator anim, Player player)
        {
            // Does nothing unless the breath state is current or fading in. A staggering player is
            // left alone so the stagger animation is not replaced.
            if (anim == null || ClipTime(anim) < 0f) return;
            if (player == null || !player.IsStaggering())
                anim.CrossFadeInFixedTime(MovementState, Fade, 0);
        }
    }

    /// <summary>
    /// Makes the local player always rotate with the camera while the Cultist is breathing.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
    public static class Cultist_BreathFacesCamera_Patch
    {
        /// <summary>
        /// Only turns false into true, so it never takes away rotation the game already grants.
        /// </summary>
        public static void Postfix(Player __instance, ref bool __result)
        {
            if (!__result && __instance == Player.m_localPlayer && CultistFormBehavior.LocalBreathing)
                __result = true;
        }
    }
}
