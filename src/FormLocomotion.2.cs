/*
 * Mirror takes the form animator, the Player's animator and the Player, copies the grounded, water
 * and speed parameters across, and then calls UpdateSleep and PlaceOnChair. The grace timer, the
 * cached sleep lookup, the previous sitting flag and the last moved root are instance fields, so
 * the same instance has to be reused on every call. The raycast buffer and the log set are static
 * and shared by all instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    // Mirrors the Player's locomotion onto a form's animator, with a short grace before it counts as airborne, and seats the form on a chair while the Player sits.
    internal class FormLocomotion
    {
        private const float AirborneGrace = 0.25f;
        private float airborneFor;
        private static readonly string[] SleepStateNames = { "Base Layer.Sleep", "Sleep" };
        private static readonly HashSet<string> sleepLogged = new HashSet<string>();
        /// <summary>
        /// Returns true while grounded or still inside the grace. With 0.1 s frames after leaving
        /// the ground, the timer reads 0.1, then 0.2, and the form still counts as grounded. On the
        /// third frame it reads 0.3, passes 0.25, and reports airborne. Any grounded frame resets
        /// the timer to 0.
        /// </summary>
        public bool Mirror(Animator form, Animator playerAnim, Player player)
        {
            bool grounded = playerAnim.GetBool("onGround");
            airborneFor = grounded ? 0f : airborneFor + Time.deltaTime;
            bool inAir = airborneFor > AirborneGrace;
            try { form.SetBool("onGround", !inAir); } catch { }
            try { form.SetBool("inWater", playerAnim.GetBool("inWater")); } catch { }

            bool sittingNow = IsSitting(player);
            // Speeds drop to 0 in the air or while sitting, so the form shows no run cycle then,
            // even if the Player's animator still reports movement.
            bool standing = inAir || sittingNow;
            try { form.SetFloat("forward_speed", standing ? 0f : playerAnim.GetFloat("forward_speed")); } catch { }
            try { form.SetFloat("sideway_speed", standing ? 0f : playerAnim.GetFloat("sideway_speed")); } catch { }
            UpdateSleep(form, sittingNow);
            PlaceOnChair(form, player);
            return !inAir;
        }
        private bool hasSleeping;
        private int sleepState;
        private bool wasSitting;
        private Animator sleepChecked;
        /// <summary>
        /// The parameter scan and the state lookup run only when a different Animator is passed;
        /// otherwise the cached result is reused. The log line appears once per controller name
        /// across all instances.
        /// </summary>
        private void UpdateSleep(Animator form, bool sittingNow)
        {
            if (form != sleepChecked)
            {
                sleepChecked = form;
                hasSleeping = false;
                foreach (AnimatorControllerParameter p in form.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Bool && p.name == "sleeping") { hasSleeping = true; break; }
                }
                sleepState = 0;
                string which = "none";
                // Each candidate state name is tried in turn; the first the controller has is used.
                if (hasSleeping)
                {
                    foreach (string name in SleepStateNames)
                    {
                        int hash = Animator.StringToHash(name);
                        if (form.HasState(0, hash)) { sleepState = hash; which = name; break; }
                    }
                }

                string label = form.runtimeAnimatorController != null ? form.runtimeAnimatorController.name : form.name;
                if (sleepLogged.Add(label))
                {
                    Jotunn.Logger.LogInfo("[FenrirForm] '" + label + "' " + (hasSleeping ? "has" : "has no") + " sleeping animation; " + (hasSleeping ? "sitting puts it to sleep (state '" + which + "')." : "sitting keeps it idle."));
                }
            }

            if (hasSleeping)
            {
                form.SetBool("sleeping", sittingNow);
                // Crossfades only on the frame that sitting begins, so the state is not restarted
                // every frame; if no state name matched, only the bool is set.
                if (sittingNow && !wasSitting && sleepState != 0)
                {
                    form.CrossFadeInFixedTime(sleepState, SitFade, 0);
                }
            }
            wasSitting = sittingNow;
        }
        private static readonly Quaternion ChairTurn = Quaternion.Euler(0f, -90f, 0f);
        private static readonly int ChairGroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        private static readonly RaycastHit[] chairHits = new RaycastHit[16];
        private Transform placedRoot;
        private const float ChairForward = 1f;
        /// <summary>
        /// Moves the Player's direct child that holds the form, not the form itself. It resets that
        /// child to zero offset and identity rotation only when this instance placed it. It checks
        /// Player.IsSitting alone, so the sit emote still sleeps the form but does not seat it.
        /// </summary>
        private void PlaceOnChair(Animator form, Player player)
        {
            Transform root = RootUnder(form.transform, player != null ? player.transform : null);
            if (root == null) { return; }

            bool sittingNow = player.IsSitting();
            if (!sittingNow)
            {
                if (placedRoot == root)
                {
                    if (root.localPosition != Vector3.zero) { root.localPosition = Vector3.zero; }
                    if (root.localRotation != Quaternion.identity) { root.localRotation = Quaternion.identity; }
                }
                return;
            }

            placedRoot = root;
            Transform me = player.transform;
            // SeatUnder has to run before the raycast below, since both write into the shared
            // chairHits buffer.
            Piece seat = SeatUnder(me.position);
            Vector3 spot = me.position + me.forward * ChairForward;
            float seatY = spot.y;
            // The ray starts 1.5 above the spot 1 m ahead and reaches 4 down, so it covers
            // surfaces from 1.5 above to 2.5 below the spot. With no usable hit, the spot's own
            // height is kept.
            int hitCount = Physics.RaycastNonAlloc(spot + Vector3.up * 1.5f, Vector3.down, chairHits, 4f, ChairGroundMask);
            float nearest = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                Collider c = chairHits[i].collider;
                if (c == null || c.transform.IsChildOf(me)) { continue; }
                // A piece can carry colliders on its children, so the belongs-to-the-seat test goes upward instead of comparing colliders.
                if (seat != null && c.GetComponentInParent<Piece>() == seat) { continue; }
                if (chairHits[i].distance < nearest)
                {
                    nearest = chairHits[i].distance;
                    seatY = chairHits[i].point.y;
                }
            }
            // The root is a child of the Player, so the world point is converted into the Player's
            // local space.
            root.localPosition = me.InverseTransformPoint(new Vector3(spot.x, seatY, spot.z));
            root.localRotation = ChairTurn;
        }
        private const float SitFade = 0.4f;
        private static Piece SeatUnder(Vector3 position)
        {
            // Probes from 0.3 above the position down 1.5 and picks the nearest hit that belongs
            // to a Piece; null means no seat was found.
            int hitCount = Physics.RaycastNonAlloc(position + Vector3.up * 0.3f, Vector3.down, chairHits, 1.5f, ChairGroundMask);
            Piece piece = null;
            float nearest = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                Piece found = chairHits[i].collider != null ? chairHits[i].collider.GetComponentInParent<Piece>() : null;
                if (found != null && chairHits[i].distance < nearest)
                {
                    nearest = chairHits[i].distance;
                    piece = found;
                }
            }
            return piece;
        }
        private static Transform RootUnder(Transform t, Transform player)
        {
            if (player == null) { return null; }
            // Walks up until the parent is the Player; a form that is not under the Player runs
            // past the top, and the result is null.
            while (t != null && t.parent != player) { t = t.parent; }
            return t;
        }
        private static bool IsSitting(Player player)
        {
            if (player == null) { return false; }
            if (player.IsSitting()) { return true; }
            ZNetView nview = player.GetComponent<ZNetView>();
            // Also counts as sitting when the ZDO's emote value is sit, which is read only through
            // a valid ZNetView.
            return nview != null && nview.IsValid() && nview.GetZDO().GetString(ZDOVars.s_emote, "") == "sit";
        }
    }
}
