/*
 * Drives an Alfar's hovering from a postfix on the local player's physics step. While the archon
 * is active she flies freely: her vertical speed is eased toward a climb, a rise or a sink, and no
 * eitr is spent. Otherwise, holding Jump after a short time airborne eases her upward and builds
 * an eitr debt that FlushSpend pays through AlfarEitr.Spend. In both modes the recorded top of the
 * fall is pinned to her current height so hovering never adds fall damage. Reset clears the state
 * whenever she is not an Alfar or is dead.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Levitation: holding Jump while in the air holds her up, spending eitr at the configured rate,
    /// and ends the moment the button is released or the eitr is gone.
    ///
    /// Spending is collected and sent every quarter second rather than for every physics step.
    ///
    /// While <see cref="AlfarArchon"/> is active she flies instead: Jump rises, Crouch sinks, and no
    /// eitr is spent.
    /// </summary>
    public static class AlfarLevitation
    {
        private const float AirDelay = 0.20f;          // seconds in the air before the hold counts
        private const float SpendInterval = 0.25f;     // seconds between eitr writes

        /// <summary>
        /// Time spent airborne, counted in physics steps and set back to zero on touching ground,
        /// swimming, being attached or flying.
        /// </summary>
        private static float airTime;
        /// <summary>
        /// Eitr used since the last flush and not yet spent.
        /// </summary>
        private static float owed;
        /// <summary>
        /// Time.time at or after which the next flush may run.
        /// </summary>
        private static float nextSpend;

        /// <summary>True while she is being held up.</summary>
        public static bool Rising
        {
            get; private set;
        }

        private static bool JumpHeld()
        {
            return ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") && !Hud.InRadial();
        }

        private static bool CrouchHeld()
        {
            return ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") && !Hud.InRadial();
        }

        private static void FlushSpend(Player player)
        {
            // The next flush is rescheduled even when nothing is owed, so a hold that starts right
            // after a stop waits a full quarter second before its first spend.
            nextSpend = Time.time + SpendInterval;
            if (owed <= 0f)
            {
                return;
            }
            AlfarEitr.Spend(player, owed);
            owed = 0f;
        }

        /// <summary>
        /// nextSpend is kept, so a pending schedule carries over a reset.
        /// </summary>
        private static void Reset()
        {
            airTime = 0f;
            owed = 0f;
            Rising = false;
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        public static class Alfar_Levitation_Patch
        {
            public static void Postfix(Player __instance)
            {
                // Runs only for the local player, so the input read here and the static state
                // belong to her alone.
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                // Leaving the Alfar race or dying drops any debt still owed without spending it.
                if (!AlfarVisuals.IsAlfarPlayer(__instance) || __instance.IsDead())
                {
                    Reset();
                    return;
                }

                if (AlfarArchon.Active)
                {
                    // A short climb right after the archon begins, then Jump rises and Crouch sinks,
                    // with no eitr paid for any of it.
                    Rigidbody flightBody = Traverse.Create(__instance).Field("m_body").GetValue<Rigidbody>();
                    if (flightBody != null)
                    {
                        // Flight moves at twice the configured rise speed, with Jump taking
                        // priority over Crouch.
                        float cruise = AlfarPowerConfig.LevitationRise.Value * 2f;
                        float target = 0f;
                        // For the first 0.6 s after the archon begins she climbs toward 4 m/s
                        // whatever is held; after that, with neither button held, her vertical
                        // speed eases to zero and she hovers.
                        bool climbing = Time.time - AlfarArchon.StartedAt < 0.6f;
                        if (climbing)
                        {
                            target = 4f;
                        }
                        else if (RaceInput.Allowed && JumpHeld())
                        {
                            target = cruise;
                        }
                        else if (RaceInput.Allowed && CrouchHeld())
                        {
                            target = -cruise;
                        }
                        Vector3 v = flightBody.linearVelocity;
                        // Each physics step moves her vertical speed a quarter of the way toward
                        // the target. Example: −8 m/s toward 4 m/s becomes −8 + 0.25 × 12 = −5.
                        v.y = Mathf.Lerp(v.y, target, 0.25f);
                        flightBody.linearVelocity = v;
                    }
                    // So a landing counts its fall from here, not from the top of the climb.
                    Traverse.Create(__instance).Field("m_maxAirAltitude").SetValue(__instance.transform.position.y);
                    Rising = true;
                    return;
                }

                bool wantsUp = RaceInput.Allowed && JumpHeld();
                // Being on the ground, in water, attached or flying counts as not falling, and
                // each of these resets airTime.
                bool falling = !__instance.IsOnGround() && !__instance.IsSwimming() && !__instance.IsAttached() && !__instance.IsFlying();

                // The hold only counts after 0.2 s airborne, so an ordinary jump with Jump held
                // does not start hovering.
                airTime = falling ? airTime + Time.fixedDeltaTime : 0f;
                float cost = AlfarPowerConfig.LevitationCostPerSecond.Value;
                // With no eitr there is nothing to pay with, so the hold ends at once.
                bool hasEitr = AlfarArchon.Active || __instance.GetEitr() > 0f;
                // Any failed condition ends the hold and pays off what is owed at once, rather
                // than waiting for the next quarter second.
                if (!wantsUp || !falling || airTime < AirDelay || !hasEitr)
                {
                    Rising = false;
                    FlushSpend(__instance);
                    return;
                }

                Rising = true;

                // Ease her vertical speed toward the rise speed.
                Rigidbody body = Traverse.Create(__instance).Field("m_body").GetValue<Rigidbody>();
                if (body != null)
                {
                    Vector3 v = body.linearVelocity;
                    // This is the same quarter-way easing toward LevitationRise, so a fast fall is
                    // slowed over several steps rather than stopped at once.
                    v.y = Mathf.Lerp(v.y, AlfarPowerConfig.LevitationRise.Value, 0.25f);
                    body.linearVelocity = v;
                }
                // The game measures fall damage from the highest point in the air; keeping that at her
                // current height means a hold leaves no fall height behind.
                Traverse.Create(__instance).Field("m_maxAirAltitude").SetValue(__instance.transform.position.y);

                // The archon's flight costs nothing.
                if (!AlfarArchon.Active)
                {
                    // Example: 10 eitr per second at a 0.02 s physics step adds 0.2 per step, or
                    // about 2.5 per quarter-second flush.
                    owed += cost * Time.fixedDeltaTime;
                }
                // The eitr check above only asks whether any eitr is left, so the last flush of a
                // hold can ask for more than remains.
                if (Time.time >= nextSpend)
                {
                    FlushSpend(__instance);
                }
            }
        }
    }
}
