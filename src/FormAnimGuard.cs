/*
 * Two animator helpers for a form. The first snaps the animator out of a howl clip by rebinding
 * it. The second times how long an attack lock has been held, reports it stuck once, and then
 * starts the timer over.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Guards for a form's animator: leaving a howl, and releasing an attack
    /// lock that was never cleared.
    /// </summary>
    internal static class FormAnimGuard
    {
        // An attack lock held longer than this is released.
        private const float MaxLockSeconds = 8f;

        /// <summary>
        /// Rebinds the animator when the base layer plays a howl clip.
        /// </summary>
        public static void LeaveHowl(Animator animator)
        {
            if (animator == null)
                return;
            // Any exception is swallowed, which leaves the animator as it was.
            try
            {
                foreach (AnimatorClipInfo info in animator.GetCurrentAnimatorClipInfo(0))
                {
                    if (info.clip == null)
                        continue;
                    string clipName = info.clip.name.ToLower();
                    if (clipName.Contains("hawl") || clipName.Contains("howl"))
                    {
                        // Rebind returns the animator to its default state, and Update(0f)
                        // evaluates that pose straight away.
                        animator.Rebind();
                        animator.Update(0f);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True once a lock has been held for more than MaxLockSeconds; the timer
        /// is kept in 'since' and reset when the lock is let go or released.
        /// </summary>
        public static bool Stuck(bool locked, ref float since)
        {
            if (!locked)
            {
                since = -1f;
                return false;
            }
            // A negative value means no timer is running, so the first locked call only starts
            // one. Example: when the lock is taken at 10 s, the call at 18.1 s returns true and
            // resets 'since'.
            if (since < 0f)
            {
                since = Time.time;
                return false;
            }
            if (Time.time - since <= MaxLockSeconds)
                return false;
            since = -1f;
            Jotunn.Logger.LogWarning($"[FenrirForm] An attack lock held for more than {MaxLockSeconds} s was released; something in a routine did not finish.");
            return true;
        }
    }
}
