using System;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // =====================================================================
    //  DIRECTED FLIGHT
    //  While the local player's drake form is flying, the move direction
    //  and fly speed are chosen from the held keys / stick: liftoff when
    //  swimming, reverse, boost (with stamina-paid sprint), hover shortly
    //  after powered movement or on the ground, and otherwise a descending
    //  glide along the flat look heading.
    // =====================================================================
    [HarmonyPatch(typeof(Character), "UpdateFlying")]
    public static class SkadiDirectedFlightPatch
    {
        private static float TURN_SPEED => SkadiConfig.FlightTurnSpeed.Value;
        private static float GLIDE_SPEED => SkadiConfig.FlightGlideSpeed.Value;
        private static float BOOST_SPEED => SkadiConfig.FlightBoostSpeed.Value;
        private static float SPRINT_SPEED => SkadiConfig.FlightSprintSpeed.Value;
        private static float REVERSE_SPEED => SkadiConfig.FlightReverseSpeed.Value;
        private static float LIFTOFF_SPEED => SkadiConfig.FlightLiftoffSpeed.Value;
        private static float HOVER_SECONDS => SkadiConfig.FlightHoverSeconds.Value;
        private static float SPRINT_STAMINA_PER_SECOND => SkadiConfig.FlightSprintStaminaPerSecond.Value;

        private const float DESCENT_SLOPE = 0.4f;
        // Fraction of planar look heading blended into the liftoff exit vector.
        private const float LIFTOFF_HEADING_BLEND = 0.35f;

        // Raw left stick deflection that counts as forward / backward.
        private const float StickThreshold = 0.5f;

        private static readonly System.Reflection.MethodInfo JoyLeftStickYMethod =
            AccessTools.Method(typeof(ZInput), "GetJoyLeftStickY", Type.EmptyTypes)
            ?? AccessTools.Method(typeof(ZInput), "GetJoyLeftStickY", new Type[] { typeof(bool) });
        private static readonly object[] JoyLeftStickYArgs =
            JoyLeftStickYMethod != null && JoyLeftStickYMethod.GetParameters().Length == 1
                ? new object[] { true }
                : null;

        /// <summary>True while Skadi is flying in reverse in drake form.
        /// Cleared whenever the drake form is not flying.</summary>
        public static bool Reversing { get; private set; }

        private static float JoyLeftStickY()
        {
            if (JoyLeftStickYMethod == null) return 0f;
            return (float)JoyLeftStickYMethod.Invoke(null, JoyLeftStickYArgs);
        }

        public static void Prefix(Character __instance, float dt)
        {
            if (__instance != Player.m_localPlayer)
                return;

            var drakeBehavior = DrakeFormBehavior.Active;
            if (drakeBehavior == null || !drakeBehavior.IsFlying)
            {
                Reversing = false;
                return; // vanilla's own flight stays untouched
            }

            var self = Traverse.Create(__instance);
            Vector3 lookDir = ((Character)Player.m_localPlayer).GetLookDir();
            bool allowed = RaceInput.Allowed;
            float stickY = -JoyLeftStickY(); // >0 = forward
            bool forward = allowed && (Input.GetKey(KeyCode.W) || stickY > StickThreshold);
            bool rawBackward = allowed && (Input.GetKey(KeyCode.S) || stickY < -StickThreshold);
            // Forward always wins when both read held.
            bool backward = rawBackward && !forward;
            bool sprint = allowed && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || ZInput.GetButton("JoyRun"));
            bool onGround = __instance.IsOnGround();
            bool swimming = __instance.IsSwimming();
            Reversing = backward;
            self.Field("m_run").SetValue(false);
            self.Field("m_flyTurnSpeed").SetValue(TURN_SPEED);

            if (forward || backward || onGround || swimming)
                drakeBehavior.LastPoweredTime = Time.time;

            Vector3 dir = lookDir; // no held key at all: aim wherever the camera points
            float speed;
            if (swimming)
            {
                dir = (Vector3.up + FlatHeading(__instance, lookDir) * LIFTOFF_HEADING_BLEND).normalized; // mostly straight up, so looking down does not aim the exit back into the water
                speed = LIFTOFF_SPEED;
            }
            else if (backward)
            {
                dir = -lookDir;
                speed = REVERSE_SPEED;
            }
            else if (forward)
            {
                speed = BOOST_SPEED;
                if (sprint && TrySpendSprintStamina(dt))
                    speed = SPRINT_SPEED;
            }
            else if (onGround || Time.time - drakeBehavior.LastPoweredTime < HOVER_SECONDS)
            {
                speed = 0f; // hover
            }
            else
            {
                dir = (FlatHeading(__instance, lookDir) + Vector3.down * DESCENT_SLOPE).normalized;
                speed = GLIDE_SPEED;
            }

            self.Field("m_moveDir").SetValue(dir);
            self.Field("m_flySlowSpeed").SetValue(speed);
        }

        private static Vector3 FlatHeading(Character character, Vector3 lookDir)
        {
            var flat = new Vector3(lookDir.x, 0f, lookDir.z);
            if (flat.sqrMagnitude < 0.0001f)
            {
                // Camera directly overhead/below: best-known facing, not zero.
                flat = character.transform.forward;
                flat.y = 0f;
            }
            return flat.normalized;
        }

        private static bool TrySpendSprintStamina(float dt)
        {
            var player = Player.m_localPlayer;
            if (player == null) return false;
            float cost = SPRINT_STAMINA_PER_SECOND * dt;
            if (!player.HaveStamina(cost)) return false;
            player.UseStamina(cost);
            return true;
        }

    }


    // =====================================================================
    //  WATER-SURFACE FLIGHT
    //  While the local player's drake form is flying, the swimming update
    //  is replaced by the flying update, so directed flight keeps working
    //  at the water surface.
    // =====================================================================
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    public static class SkadiWaterFlightPatch
    {
        private static readonly System.Reflection.MethodInfo UpdateFlyingMethod =
            AccessTools.Method(typeof(Character), "UpdateFlying");

        public static bool Prefix(Character __instance, float dt)
        {
            if (__instance != Player.m_localPlayer)
                return true;

            var drakeBehavior = DrakeFormBehavior.Active;
            if (drakeBehavior == null || !drakeBehavior.IsFlying)
                return true; // vanilla's own surface swim stays untouched

            if (UpdateFlyingMethod == null)
                return true; // can't resolve it at all: fall back to vanilla

            UpdateFlyingMethod.Invoke(__instance, new object[] { dt });
            return false; // skip vanilla's own swim entirely
        }
    }
}
