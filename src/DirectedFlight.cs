/*
 * The directed flight shared by the flying forms (the Skadi dragons and the Aswid bat). A form
 * registers itself with DirectedFlight while it exists and gives its own speeds, hover time and
 * stamina costs through IDirectedFlyer. W or S is powered flight: it costs the form's powered
 * stamina each second and, when the form cannot power (too heavy, or out of stamina), the form
 * can only hover out its last beat and glide down. Sprint costs its own stamina on top, liftoff
 * out of water is always free, and a cost of 0 is free.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// A form that flies under the shared directed flight, read every frame.
    /// </summary>
    public interface IDirectedFlyer
    {
        bool IsFlying { get; }
        /// <summary>Time of the last powered beat; the hover time counts from it.</summary>
        float LastPoweredTime { get; set; }
        float TurnSpeed { get; }
        float GlideSpeed { get; }
        float BoostSpeed { get; }
        float SprintSpeed { get; }
        float ReverseSpeed { get; }
        float LiftoffSpeed { get; }
        float HoverSeconds { get; }
        float PoweredStaminaPerSecond { get; }
        float SprintStaminaPerSecond { get; }
        /// <summary>False when the form may not power its flight (W or S) at all.</summary>
        bool CanPower { get; }
    }

    /// <summary>
    /// The local player's registered flying forms.
    /// </summary>
    public static class DirectedFlight
    {
        private static readonly List<IDirectedFlyer> flyers = new List<IDirectedFlyer>();

        public static void Register(IDirectedFlyer flyer)
        {
            if (flyer != null && !flyers.Contains(flyer)) flyers.Add(flyer);
        }

        public static void Unregister(IDirectedFlyer flyer)
        {
            flyers.Remove(flyer);
        }

        /// <summary>The last registered form that is flying now, or null.</summary>
        public static IDirectedFlyer Flying
        {
            get
            {
                for (int i = flyers.Count - 1; i >= 0; i--)
                    if (flyers[i].IsFlying) return flyers[i];
                return null;
            }
        }
    }

    // =====================================================================
    //  DIRECTED FLIGHT
    //  While the local player's flying form is flying, the move direction
    //  and fly speed are chosen from the held keys / stick: liftoff when
    //  swimming, reverse, boost (with stamina-paid sprint), hover shortly
    //  after powered movement or on the ground, and otherwise a descending
    //  glide along the flat look heading.
    // =====================================================================
    [HarmonyPatch(typeof(Character), "UpdateFlying")]
    public static class DirectedFlightPatch
    {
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

        /// <summary>True while the local player's flying form flies in reverse.
        /// Cleared whenever no form is flying.</summary>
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

            IDirectedFlyer flyer = DirectedFlight.Flying;
            if (flyer == null)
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
            // W or S is powered flight: a form that may not power, or cannot pay for it, glides.
            if ((forward || backward) && !(flyer.CanPower && TrySpendStamina(flyer.PoweredStaminaPerSecond * dt)))
                forward = backward = false;
            bool sprint = allowed && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || ZInput.GetButton("JoyRun"));
            bool onGround = __instance.IsOnGround();
            bool swimming = __instance.IsSwimming();
            Reversing = backward;
            self.Field("m_run").SetValue(false);
            self.Field("m_flyTurnSpeed").SetValue(flyer.TurnSpeed);

            if (forward || backward || onGround || swimming)
                flyer.LastPoweredTime = Time.time;

            Vector3 dir = lookDir; // no held key at all: aim wherever the camera points
            float speed;
            if (swimming)
            {
                dir = (Vector3.up + FlatHeading(__instance, lookDir) * LIFTOFF_HEADING_BLEND).normalized; // mostly straight up, so looking down does not aim the exit back into the water
                speed = flyer.LiftoffSpeed;
            }
            else if (backward)
            {
                dir = -lookDir;
                speed = flyer.ReverseSpeed;
            }
            else if (forward)
            {
                speed = flyer.BoostSpeed;
                if (sprint && TrySpendStamina(flyer.SprintStaminaPerSecond * dt))
                    speed = flyer.SprintSpeed;
            }
            else if (onGround || Time.time - flyer.LastPoweredTime < flyer.HoverSeconds)
            {
                speed = 0f; // hover
            }
            else
            {
                dir = (FlatHeading(__instance, lookDir) + Vector3.down * DESCENT_SLOPE).normalized;
                speed = flyer.GlideSpeed;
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

        private static bool TrySpendStamina(float cost)
        {
            if (cost <= 0f) return true; // a cost of 0 is free
            var player = Player.m_localPlayer;
            if (player == null) return false;
            if (!player.HaveStamina(cost)) return false;
            player.UseStamina(cost);
            return true;
        }

    }


    // =====================================================================
    //  WATER-SURFACE FLIGHT
    //  While the local player's flying form is flying, the swimming update
    //  is replaced by the flying update, so directed flight keeps working
    //  at the water surface.
    // =====================================================================
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    public static class DirectedWaterFlightPatch
    {
        private static readonly System.Reflection.MethodInfo UpdateFlyingMethod =
            AccessTools.Method(typeof(Character), "UpdateFlying");

        public static bool Prefix(Character __instance, float dt)
        {
            if (__instance != Player.m_localPlayer)
                return true;

            IDirectedFlyer flyer = DirectedFlight.Flying;
            if (flyer == null)
                return true; // vanilla's own surface swim stays untouched

            if (UpdateFlyingMethod == null)
                return true; // can't resolve it at all: fall back to vanilla

            UpdateFlyingMethod.Invoke(__instance, new object[] { dt });
            return false; // skip vanilla's own swim entirely
        }
    }
}
