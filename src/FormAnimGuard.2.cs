/*
 * Both helpers are static and keep no state of their own; Stuck keeps its timing in a float that
 * the caller owns and passes by ref.
 */
using UnityEngine;

namespace RacesOfValheim
{
    // Rebinds a form's animator out of a howl clip, and releases attack locks that are held too long.
    internal static class FormAnimGuard
    {
        private const float MaxLockSeconds = 8f;
        public static void LeaveHowl(Animator animator)
        {
            if (animator == null) { return; }
            try
            {
                foreach (AnimatorClipInfo ci in animator.GetCurrentAnimatorClipInfo(0))
                {
                    if (ci.clip == null) { continue; }
                    string name = ci.clip.name.ToLower();
                    // Rebind resets the animator and Update(0) applies that reset in the same
                    // frame; only the first matching clip is acted on.
                    if (name.Contains("hawl") || name.Contains("howl")) { animator.Rebind(); animator.Update(0f); return; }
                }
            }
            catch { }
        }
        /// <summary>
        /// The since value holds -1 while unlocked, and the first locked call stamps it. If it is
        /// stamped at 10 s, true comes once, on the first call after 18 s. Since is then reset, so
        /// the next locked call starts a new timing.
        /// </summary>
        public static bool Stuck(bool locked, ref float since)
        {
            if (!locked) { since = -1f; return false; }
            if (since < 0f) { since = Time.time; return false; }
            if (Time.time - since <= MaxLockSeconds) { return false; }
            since = -1f;
            Jotunn.Logger.LogWarning("[FenrirForm] An attack lock held for more than " + MaxLockSeconds + " s was released; something in a routine did not finish.");
            return true;
        }
    }
}
