using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Keeps a Sverm's commanded thralls in formation around the player, or
    /// around the ship the player is on.
    ///
    /// Replaces the follow decision of <c>BaseAI.Follow</c> for thralls
    /// commanded by the Sverm: each thrall walks to its own place in the
    /// formation, stops once it arrives, and starts again when the place has
    /// moved away by more than the configured slack. A thrall too far from the
    /// player stops following.
    /// </summary>
    public static class SvermTroopFollow
    {
        private class State
        {
            public bool Moving;
        }

        /// <summary>
        /// <c>BaseAI.MoveTo(dt, point, distance, run)</c>, looked up once.
        /// </summary>
        private static readonly MethodInfo MoveToMethod =
            AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        private static readonly ConditionalWeakTable<BaseAI, State> States = new ConditionalWeakTable<BaseAI, State>();

        private const float ArriveDistance = 1.5f;
        private const float RunDistance = 8f;

        [HarmonyPatch(typeof(BaseAI), "Follow")]
        public static class Sverm_TroopFollow_Patch
        {
            public static bool Prefix(BaseAI __instance, GameObject go, float dt)
            {
                if (go == null)
                {
                    return true;
                }

                RaisedThrall thrall = __instance.GetComponent<RaisedThrall>();
                if (thrall == null || thrall.m_commandingRace != "Sverm")
                {
                    return true;
                }

                Player player = go.GetComponent<Player>();
                if (player == null)
                {
                    return true;
                }

                Vector3 pos = __instance.transform.position;
                Vector3 playerPos = player.transform.position;
                if (Flat(playerPos - pos).magnitude > SvermConfig.TroopFollowGiveUp)
                {
                    thrall.SetFollowing(player, false, false);
                    return false;
                }

                Vector3 place = PlaceFor(__instance, player, playerPos);
                float distance = Flat(place - pos).magnitude;
                State state = States.GetOrCreateValue(__instance);
                if (state.Moving ? distance < ArriveDistance : distance < SvermConfig.TroopFollowSlack)
                {
                    state.Moving = false;
                }
                else
                {
                    state.Moving = true;
                }

                if (!state.Moving)
                {
                    __instance.StopMoving();
                    return false;
                }

                if (MoveToMethod == null)
                {
                    return true;
                }

                MoveToMethod.Invoke(__instance, new object[] { dt, place, 0f, distance > RunDistance });
                return false;
            }
        }

        /// <summary>
        /// The thrall's place in the formation: one of seven bearings spread
        /// behind the player (or the ship), picked from the thrall's id. On a
        /// ship the ring lies just outside the hull's bounds; otherwise it lies
        /// at the configured follow radius around the player.
        /// </summary>
        private static Vector3 PlaceFor(BaseAI ai, Player player, Vector3 playerPos)
        {
            ZNetView view = ai.GetComponent<ZNetView>();
            int id = view != null && view.IsValid() ? view.GetZDO().m_uid.GetHashCode() : ai.GetInstanceID();
            float bearing = 180f + (((id % 7) + 7) % 7 - 3) * 20f;

            Ship ship = player.GetControlledShip();
            if (ship == null)
            {
                ship = player.GetStandingOnShip();
            }

            if (ship != null && ship.m_floatCollider != null)
            {
                Bounds box = ship.m_floatCollider.bounds;
                float radius = Mathf.Max(box.extents.x, box.extents.z) + SvermConfig.TroopShipDistance;
                return Ring(box.center, ship.transform.eulerAngles.y, bearing, radius, playerPos.y);
            }

            return Ring(playerPos, player.transform.eulerAngles.y, bearing, SvermConfig.TroopFollowRadius, playerPos.y);
        }

        private static Vector3 Ring(Vector3 center, float facingDegrees, float bearingDegrees, float radius, float y)
        {
            Quaternion heading = Quaternion.Euler(0f, facingDegrees + bearingDegrees, 0f);
            Vector3 point = center + heading * Vector3.forward * radius;
            point.y = y;
            return point;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }
}
