/*
 * Freezes a creature for a set time by attaching an AlfarStasis component. Apply adds it or
 * refreshes its timer; Awake saves and overrides the animator speed, the AI's enabled state and
 * the rigidbody constraints; Update removes it when the time is up; and OnDestroy puts the saved
 * values back. While it is attached, a Harmony prefix clears all damage to the creature. AlfarFx
 * spawns a named effect prefab at a point.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Per-target marker that locks a creature in place until its timer runs
    // out: the animator is paused, BaseAI is disabled and the rigidbody is
    // frozen. Destroying the component restores all three.
    public class AlfarStasis : MonoBehaviour
    {
        private float until;
        private Animator animator;
        private float animatorSpeed;
        private MonoBehaviour ai;
        private Rigidbody body;
        private RigidbodyConstraints constraints;

        /// <summary>
        /// Freezes `target` for `seconds`. A target already frozen has its
        /// timer reset rather than stacking two markers.
        /// </summary>
        public static void Apply(Character target, float seconds)
        {
            // Refreshing matters because a second component's Awake would record the
            // already-frozen speed 0 and FreezeAll as the values to restore.
            var existing = target.GetComponent<AlfarStasis>();
            if (existing != null)
            {
                existing.until = Time.time + seconds;
                return;
            }
            var view = target.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
            }
            var stasis = target.gameObject.AddComponent<AlfarStasis>();
            // AddComponent runs Awake at once; until is set right after, before Update can compare
            // against it.
            stasis.until = Time.time + seconds;
        }

        private void Awake()
        {
            animator = GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animatorSpeed = animator.speed;
                animator.speed = 0f;
            }
            ai = GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.enabled = false;
            }
            body = GetComponent<Rigidbody>();
            if (body != null)
            {
                constraints = body.constraints;
                body.linearVelocity = Vector3.zero;
                // Freeze position and rotation in place.
                body.constraints = RigidbodyConstraints.FreezeAll;
            }
        }

        private void Update()
        {
            if (Time.time >= until)
            {
                // Destroy(this) removes only the component, which fires OnDestroy and the restore.
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            if (animator != null)
            {
                animator.speed = animatorSpeed;
            }
            if (ai != null)
            {
                ai.enabled = true;
            }
            if (body != null)
            {
                // Restores the constraints saved in Awake, so any change made to them during the
                // freeze is overwritten.
                body.constraints = constraints;
            }
        }

        // A frozen creature takes no damage.
        [HarmonyPatch(typeof(Character), "ApplyDamage", new[] {
            typeof(HitData), typeof(bool), typeof(bool),
            typeof(HitData.DamageModifier)
        })]
        public static class Alfar_Stasis_Patch
        {
            public static void Prefix(Character __instance, HitData __0)
            {
                if (__0 != null && __instance != null &&
                    __instance.GetComponent<AlfarStasis>() != null)
                {
                    // Replacing m_damage with the default struct zeroes every damage type before
                    // the game applies the hit.
                    __0.m_damage = default(HitData.DamageTypes);
                }
            }
        }
    }

    // ---------------------------------------------------------------- FX

    public static class AlfarFx
    {
        public static void Spawn(string prefabName, Vector3 position)
        {
            // Does nothing without a scene or a prefab of that name; the spawned effect uses
            // identity rotation.
            if (ZNetScene.instance == null)
            {
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }
            Object.Instantiate(prefab, position, Quaternion.identity);
        }
    }
}
