/*
 * Patches BaseAI.Follow with a Harmony prefix that takes over following for Sverm-commanded
 * thralls whose target is a Player. Each thrall gets a spot on a ring behind the owner, or around
 * the hull of a ship he steers or stands on. The spot is keyed to a hash of the thrall's network
 * id, so it stays fixed. A per-AI Moving flag in a weak table gives start and stop hysteresis, and
 * the game's non-public MoveTo is called by reflection to walk or run there.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Sverm thralls following their commander walk to a fixed spot around
    // him instead of onto his body.
    public static class SvermTroopFollow
    {
        /// <summary>
        /// Looked up once by its exact signature. If it is not found, the prefix hands control back
        /// to the game's Follow.
        /// </summary>
        private static readonly MethodInfo MoveToMethod =
            AccessTools.Method(typeof(BaseAI), "MoveTo",
                new System.Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        private const float ArriveDistance = 1.5f;
        /// <summary>
        /// A thrall more than 8 m from its spot runs instead of walking.
        /// </summary>
        private const float RunDistance = 8f;

        private class State
        {
            public bool Moving;
        }

        // Per-BaseAI state; a ConditionalWeakTable does not outlive the creature.
        private static readonly ConditionalWeakTable<BaseAI, State> States =
            new ConditionalWeakTable<BaseAI, State>();

        [HarmonyPatch(typeof(BaseAI), "Follow")]
        public static class Sverm_TroopFollow_Patch
        {
            /// <summary>
            /// Returning true runs the game's Follow, and false replaces it. A null target, a
            /// thrall of another race or a non-player target passes through untouched.
            /// </summary>
            public static bool Prefix(BaseAI __instance, GameObject go, float dt)
            {
                if (go == null) return true;

                RaisedThrall thrall = __instance.GetComponent<RaisedThrall>();
                if (thrall == null || thrall.m_commandingRace != "Sverm") return true;

                Player owner;
                if ((owner = go.GetComponent<Player>()) == null) return true;

                Vector3 myPos = __instance.transform.position;
                Vector3 ownerPos = owner.transform.position;
                // Measured on the horizontal plane, so height differences do not count toward the
                // give-up distance.
                if (Flat(ownerPos - myPos).magnitude > SvermConfig.TroopFollowGiveUp)
                {
                    // Too far away: stop following.
                    thrall.SetFollowing(owner, false, false);
                    return false;
                }

                Vector3 place = PlaceFor(__instance, owner, ownerPos);
                float distance = Flat(place - myPos).magnitude;

                // Hysteresis: walk down to the arrive distance, walk again
                // only past the slack - no stop-start jitter.
                State state = States.GetOrCreateValue(__instance);
                // If the slack were 4, a moving thrall would stop under 1.5 m, and a standing one
                // would set off only at 4 m or more.
                if (state.Moving
                    ? distance < ArriveDistance
                    : distance < SvermConfig.TroopFollowSlack)
                    state.Moving = false;
                else
                    state.Moving = true;

                if (!state.Moving)
                {
                    __instance.StopMoving();
                    return false;
                }

                if (MoveToMethod == null) return true; // reflection guard; fall back to the game's follow
                // The arguments are dt, the target spot, a distance of 0 and run, which is true
                // beyond RunDistance.
                MoveToMethod.Invoke(__instance,
                    new object[] { dt, place, 0f, distance > RunDistance });
                return false;
            }
        }

        // A fixed hash-spread bearing keyed on the minion, never on its index
        // in the owner's follower list: the spot stays stable as minions die.
        private static Vector3 PlaceFor(BaseAI ai, Player player, Vector3 playerPos)
        {
            ZNetView view = ai.GetComponent<ZNetView>();
            // Uses the ZDO id when the network view is valid, otherwise the Unity instance id.
            int key = view != null && view.IsValid()
                ? view.GetZDO().m_uid.GetHashCode() : ai.GetInstanceID();
            // The key is folded into 0 to 6, shifted to -3 to 3 and scaled by 20, giving bearings
            // of 120 to 240 degrees, behind the owner. For example, a key of -10 gives 4, then 1,
            // then a bearing of 200.
            float bearing = 180f + (((key % 7) + 7) % 7 - 3) * 20f;

            Ship ship = player.GetControlledShip();
            if (ship == null) ship = player.GetStandingOnShip();
            // On a ship, thralls ring the hull centre, turned with the ship's yaw.
            if (ship != null && ship.m_floatCollider != null)
            {
                Bounds hull = ship.m_floatCollider.bounds;
                // The ring clears the larger horizontal half extent: extents of 2 and 6 with a
                // ship distance of 3 give a radius of 9.
                float distance = Mathf.Max(hull.extents.x, hull.extents.z)
                    + SvermConfig.TroopShipDistance;
                return Ring(hull.center, ship.transform.eulerAngles.y, bearing,
                    distance, playerPos.y);
            }
            return Ring(playerPos, player.transform.eulerAngles.y, bearing,
                SvermConfig.TroopFollowRadius, playerPos.y);
        }

        private static Vector3 Ring(Vector3 center, float facingDegrees,
                                    float bearingDegrees, float radius, float y)
        {
            Quaternion rot = Quaternion.Euler(0f,
                facingDegrees + bearingDegrees, 0f);
            // The point is the radius along the forward direction rotated by facing plus bearing,
            // so a bearing of 180 places it directly behind.
            Vector3 point = center + rot * Vector3.forward * radius;
            point.y = y; // at the owner's height
            return point;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }
}
