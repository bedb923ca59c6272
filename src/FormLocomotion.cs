/*
 * Mirror drives a form's animator from the player's animator each frame: the grounded and water
 * flags, the two speed floats, and a sleeping flag when the controller has one. It then moves the
 * form's root transform in front of a seat while the player sits. The per-instance fields carry
 * the airborne timer, the previous sitting value and the last inspected controller, so one
 * instance serves one form at a time.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Copies the player's locomotion onto a form's animator: grounded, in water,
    /// moving, or asleep while the player sits, and sets the form down in front
    /// of the seat while sitting.
    /// </summary>
    internal class FormLocomotion
    {
        // The form stays grounded for this long after the player leaves the ground.
        private const float AirborneGrace = .25f;

        /// <summary>
        /// The full path is tried first, then the short name, and the first one the base layer has
        /// is used.
        /// </summary>
        private static readonly string[] SleepStateNames = { "Base Layer.Sleep", "Sleep" };
        private static readonly System.Collections.Generic.HashSet<string> sleepLogged = new System.Collections.Generic.HashSet<string>();

        private float airborneFor;

        // Whether this controller has a 'sleeping' parameter, and the state to
        // force when it appears, resolved once per controller so a missing
        // state does not throw every frame.
        private Animator sleepChecked;
        private bool hasSleeping;
        private int sleepState;
        /// <summary>
        /// Holds the sitting value from the previous Mirror call, so that sleep is cross-faded into
        /// only on the frame sitting starts.
        /// </summary>
        private bool wasSitting;

        // How far in front of the seated player the form is set down.
        private const float ChairForward = 1f;

        // Yaw only, relative to the seated player.
        private static readonly Quaternion ChairTurn = Quaternion.Euler(0f, -90f, 0f);

        // Surfaces the form may be set down on: world, terrain, pieces and ships.
        private static readonly int ChairGroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        /// <summary>
        /// A shared result buffer for every cast in this class, so any hits beyond 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] chairHits = new RaycastHit[16];

        /// <summary>
        /// Copies what locomotion the form's controller supports from the player.
        /// </summary>
        public bool Mirror(Animator form, Animator playerAnim, Player player)
        {
            bool playerGrounded = playerAnim.GetBool("onGround");
            airborneFor = playerGrounded ? 0f : airborneFor + Time.deltaTime;
            // Example: with the 0.25 s grace, a player who has been airborne for 0.2 s still
            // counts as grounded, while at 0.3 s the form goes airborne.
            bool grounded = airborneFor <= AirborneGrace;
            // Each parameter is set in its own try, so a failure on one does not skip the rest.
            try { form.SetBool("onGround", grounded); } catch { }
            try { form.SetBool("inWater", playerAnim.GetBool("inWater")); } catch { }

            bool sitting = IsSitting(player);
            // Speeds are cleared while sitting or in the air too: a controller
            // with an "entering" branch keyed on forward_speed would otherwise
            // flip back to walking states as the player fell.
            bool still = !grounded || sitting;
            try { form.SetFloat("forward_speed", still ? 0f : playerAnim.GetFloat("forward_speed")); } catch { }
            try { form.SetFloat("sideway_speed", still ? 0f : playerAnim.GetFloat("sideway_speed")); } catch { }

            // Runs only when a different animator is passed in than last time, and the parameter
            // scan and state lookup are then cached in the fields above.
            if (sleepChecked != form)
            {
                sleepChecked = form;
                hasSleeping = false;
                foreach (AnimatorControllerParameter p in form.parameters)
                    if (p.type == AnimatorControllerParameterType.Bool && p.name == "sleeping")
                    {
                        hasSleeping = true;
                        break;
                    }
                // Zero marks that no sleep state was found; the cross-fade below is then skipped,
                // while the sleeping bool is still driven.
                sleepState = 0;
                string foundAs = "none";
                if (hasSleeping)
                    foreach (string name in SleepStateNames)
                    {
                        int hash = Animator.StringToHash(name);
                        if (!form.HasState(0, hash))
                            continue;
                        sleepState = hash;
                        foundAs = name;
                        break;
                    }
                string formName = form.runtimeAnimatorController != null ? form.runtimeAnimatorController.name : form.name;
                if (sleepLogged.Add(formName))
                    Jotunn.Logger.LogInfo($"[FenrirForm] '{formName}' {(hasSleeping ? "has" : "has no")} sleeping animation; {(hasSleeping ? $"sitting puts it to sleep (state '{foundAs}')." : "sitting keeps it idle.")}");
            }
            if (hasSleeping)
            {
                form.SetBool("sleeping", sitting);
                // Fires only on the frame sitting begins, so the 0.4 s cross-fade on layer 0 is
                // started once rather than every frame.
                if (sitting && !wasSitting && sleepState != 0)
                    form.CrossFadeInFixedTime(sleepState, .4f, 0);
            }
            wasSitting = sitting;

            // Runs every frame whether grounded or not; placement checks player.IsSitting and
            // ignores the sit emote.
            PlaceOnChair(form, player);
            return grounded;
        }

        /// <summary>
        /// While the player sits, sets the form down in front of the seat on the
        /// surface below; when the player stands, returns it to its own spot.
        /// </summary>
        private Transform placedRoot; // The form object we last placed, so stopping resets only that one
        /// <summary>
        /// Called from Mirror every frame. It writes the root's local pose only while the player is
        /// seated, and when the player stands it resets only the root it last moved.
        /// </summary>
        private void PlaceOnChair(Animator form, Player player)
        {
            // The result is null when the animator is not somewhere under the player's transform,
            // or when there is no player, and then nothing is moved.
            Transform root = RootUnder(form.transform, player != null ? player.transform : null);
            if (root == null)
                return;
            if (!player.IsSitting())
            {
                // Zeroing the local pose puts the root back at the player's origin with no turn,
                // and the comparisons skip writes that would change nothing.
                if (placedRoot == root)
                {
                    if (root.localPosition != Vector3.zero)
                        root.localPosition = Vector3.zero;
                    if (root.localRotation != Quaternion.identity)
                        root.localRotation = Quaternion.identity;
                }
                return;
            }

            placedRoot = root;

            // Seated in front of the player, so the mesh does not cover the seat.
            Transform player_transform = player.transform;
            Piece chair = SeatUnder(player_transform.position);

            #region Find placement y-coordinate

            Vector3 seat = player_transform.position + player_transform.forward * ChairForward;

            // Start at the player's own height; the nearest surface found under the
            // seat point replaces it, so a miss leaves the form at the player's height.
            float y = seat.y;
            // Casts from 1.5 m above the seat point down 4 m, which finds surfaces from 1.5 m
            // above it to 2.5 m below it. This reuses chairHits, which SeatUnder has just filled
            // and whose results are no longer needed.
            int hits = Physics.RaycastNonAlloc(seat + Vector3.up * 1.5f, Vector3.down, chairHits, 4f, ChairGroundMask);
            float best = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                Collider c = chairHits[i].collider;
                if (c == null || c.transform.IsChildOf(player_transform))
                    continue; // not ground; we must not interpret the player itself as ground
                if (chair != null && c.GetComponentInParent<Piece>() == chair)
                    continue; // not ground; we must not interpret the seat itself as ground
                if (chairHits[i].distance < best)
                {
                    best = chairHits[i].distance;
                    y = chairHits[i].point.y;
                }
            }
            // The world point is turned into the player's local space because root is a direct
            // child of the player.
            root.localPosition = player_transform.InverseTransformPoint(new Vector3(seat.x, y, seat.z));
            root.localRotation = ChairTurn;

            #endregion Find placement y-coordinate
        }

        /// <summary>
        /// The seat the player is on: the nearest piece just below the player.
        /// </summary>
        private static Piece SeatUnder(Vector3 position)
        {
            // Casts 1.5 m down from 0.3 m above the player's position, so only pieces up to 1.2 m
            // below the feet count, and it returns null when none is hit.
            int hits = Physics.RaycastNonAlloc(position + Vector3.up * .3f, Vector3.down, chairHits, 1.5f, ChairGroundMask);
            Piece piece = null;
            float best = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                Piece p = chairHits[i].collider != null ? chairHits[i].collider.GetComponentInParent<Piece>() : null;
                if (p != null && chairHits[i].distance < best)
                {
                    best = chairHits[i].distance;
                    piece = p;
                }
            }
            return piece;
        }

        /// <summary>
        /// The ancestor of the form's controller that sits directly under the
        /// player; that is what is moved. Null when there is none.
        /// </summary>
        private static Transform RootUnder(Transform t, Transform player)
        {
            if (player == null)
                return null;
            // Walks up from the animator's transform. If the player is never reached, the loop
            // runs off the top and t ends as null.
            while (t != null && t.parent != player)
                t = t.parent;
            return t;
        }

        private static bool IsSitting(Player player)
        {
            if (player == null)
                return false;
            // A chair, or the sit emote on the player's ZDO.
            if (player.IsSitting())
                return true;
            var nview = player.GetComponent<ZNetView>();
            // The emote is read from the networked ZDO string, and an invalid or missing view
            // counts as not sitting.
            return nview != null && nview.IsValid() && nview.GetZDO().GetString(ZDOVars.s_emote, "") == "sit";
        }
    }
}
