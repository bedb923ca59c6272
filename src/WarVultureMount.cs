/*
 * Turns the local player into a rider on a visual bird for as long as a WarVultureMount component
 * sits on that player. The cast patch calls Toggle, which checks the rider's race, the visual
 * template and the network view before adding the component; Begin then sets the static Active,
 * spawns the rig, seats the player and raises both the local debug-fly field and the ZDO flags.
 * Each frame, Update keeps those flags raised and handles dismount presses and the landing
 * descent. The Harmony postfix on UpdateDebugFly calls ApplyFlight to rescale velocity, while the
 * SetControls prefix removes combat and jump input. Dismount undoes all of this and clears Active;
 * OnDestroy covers destruction without a dismount.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RacesOfValheim
{
    // Rides a visual bird. Flight reuses Character.UpdateDebugFly(): speed is scaled
    // around the game's own debug-fly velocity, and sprint drains a wind bar instead
    // of stamina.
    public class WarVultureMount : MonoBehaviour
    {
        /// <summary>
        /// Written to the rider's ZDO so that other clients' WarVultureRemoteVisual can show the
        /// bird on that player.
        /// </summary>
        public const string MountedKey = "WarVulture_Mounted";
        private const string Label = "WarVulture";
        private const string HolderName = "WarVultureMountModel";
        // Keeps the press that summoned the bird from also counting as a dismount.
        private const float ClickGuardSeconds = 0.6f;
        // Height above the ground or water, in metres, at which the descent lets the rider go.
        private const float LandingHeight = 0.6f;

        private Player player;
        private WarVultureRig rig;
        private Transform seat;
        private WarVultureHud hud;
        /// <summary>
        /// Seconds of sprint left, between zero and SprintSeconds; it starts full on each summon.
        /// </summary>
        private float wind;
        /// <summary>
        /// Once set, it stays true until Dismount, and ApplyFlight then only descends.
        /// </summary>
        private bool landing;
        private float landingStartedAt;
        private float summonedAt;

        /// <summary>
        /// Only one mount is tracked: Begin overwrites it and Dismount or OnDestroy clears it, and
        /// only when it still points at that instance.
        /// </summary>
        public static WarVultureMount Active { get; private set; }

        public static bool IsRiding(Player candidate)
        {
            return Active != null && candidate != null && Active.player == candidate;
        }

        public float WindFraction
        {
            get
            {
                // The 0.01 floor keeps a zero SprintSeconds from dividing by zero; for example,
                // with SprintSeconds 5 and wind 2.5 the fraction is 0.5.
                float total = Mathf.Max(0.01f, WarVultureConfig.SprintSeconds.Value);
                return Mathf.Clamp01(wind / total);
            }
        }

        // A cast mounts. A second cast while mounted is ignored; the attack
        // press handled in Update() is the way back down.
        public static void Toggle(Player caster)
        {
            // Only the local player can mount, since flight and the seat are driven from this
            // machine.
            if (caster == null || caster != Player.m_localPlayer)
            {
                return;
            }
            // Because of this early return, Toggle never dismounts; landing goes through the
            // attack press in Update.
            if (Active != null && Active.player == caster)
            {
                return;
            }
            Summon(caster);
        }

        // The attack button, on keyboard or joypad.
        private static bool DismountPressed()
        {
            // Blocked whenever RaceInput reports that input is not allowed, so a press there never
            // starts a landing.
            if (!RaceInput.Allowed)
            {
                return false;
            }
            return ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack");
        }

        private static void Summon(Player rider)
        {
            // The race check comes first, so a disallowed rider gets the message even when the
            // template is also missing.
            if (!WarVultureConfig.RaceAllowed(WarVultureConfig.RaceOf(rider)))
            {
                rider.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_warvulture_bird_does_not_know"), 0, null);
                return;
            }
            if (!WarVultureVisual.Ready)
            {
                rider.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_warvulture_vulture_does_not_answer"), 0, null);
                Jotunn.Logger.LogWarning("[" + Label + "] Call refused: the stripped model template was never built, so there is no bird to show. The reason is logged at startup - and refusing is deliberate, because the alternative is putting an unstripped creature prefab in the world.");
                return;
            }
            ZNetView nview = rider.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                Jotunn.Logger.LogWarning("[" + Label + "] Call refused: the player has no valid ZNetView yet, so the flight state could not be published and no one else would see the bird.");
                return;
            }

            // The component lives on the rider's GameObject, and Dismount later removes it with
            // Object.Destroy(this).
            WarVultureMount mount = rider.gameObject.AddComponent<WarVultureMount>();
            mount.player = rider;
            mount.Begin(nview);
        }

        private void Begin(ZNetView nview)
        {
            Active = this;
            summonedAt = Time.time;
            // A new summon always starts with a full wind bar, whatever was left from the last
            // ride.
            wind = WarVultureConfig.SprintSeconds.Value;

            rig = WarVultureVisual.Spawn(player.transform, HolderName);

            Seat();

            // The local field and the shared ZDO flag are both raised, so other clients also see
            // the player as debug-flying, and MountedKey drives their bird visual.
            SetFlying(nview, true);
            nview.GetZDO().Set(MountedKey, true);
            // The HUD exists only if the config allows it at summon time; Update and Dismount both
            // allow for it being null.
            if (WarVultureConfig.ShowStaminaBar.Value)
            {
                hud = WarVultureHud.Create(this);
            }
        }

        private void Seat()
        {
            // A child of the player, so it moves with the rider.
            seat = new GameObject("WarVultureSeat").transform;
            seat.SetParent(player.transform, false);
            seat.localPosition = Vector3.zero;
            seat.localRotation = Quaternion.identity;

            // The pose is the one the game's own lox saddle sits the rider in,
            // read from the Lox prefab.
            player.AttachStart(seat, null, false, false, false, ReadSaddlePose(), Vector3.zero, null);
        }

        private static string ReadSaddlePose()
        {
            GameObject lox = PrefabManager.Cache.GetPrefab<GameObject>("Lox");
            Sadle sadle = lox != null ? lox.GetComponentInChildren<Sadle>(true) : null;
            // An empty animation name counts as missing, as does a missing Lox prefab or saddle,
            // and each of these falls back to 'attach_chair'.
            if (sadle != null && !string.IsNullOrEmpty(sadle.m_attachAnimation))
            {
                return sadle.m_attachAnimation;
            }
            Jotunn.Logger.LogWarning("[" + Label + "] Could not read the lox saddle's attach animation; falling back to 'attach_chair'. The rider may sit oddly.");
            return "attach_chair";
        }

        private void Update()
        {
            // Losing the local player, through a respawn or a change of local player, ends the
            // ride.
            if (player == null || player != Player.m_localPlayer)
            {
                Dismount();
                return;
            }
            if (player.IsDead())
            {
                Dismount();
                return;
            }
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                Jotunn.Logger.LogWarning("[" + Label + "] The rider's ZNetView went away mid-flight; dismounting.");
                Dismount();
                return;
            }
            // The flag is set again every frame, so both the field and the ZDO stay true
            // throughout the ride.
            SetFlying(nview, true);

            DriveAnimator();

            // Presses within 0.6 s of the summon are ignored; for example, a press at 0.4 s does
            // nothing and a press at 0.7 s starts the landing.
            if (Time.time - summonedAt > ClickGuardSeconds && DismountPressed())
            {
                // A second press during the descent drops the rider at once instead of waiting to
                // reach the ground.
                if (landing)
                {
                    Dismount();
                    return;
                }
                BeginLanding();
                return;
            }
            if (landing)
            {
                UpdateLanding();
            }

            if (hud != null)
            {
                hud.Refresh();
            }
        }

        // Only the horizontal part of the velocity drives the rig.
        private void DriveAnimator()
        {
            // The rig can be null if WarVultureVisual.Spawn returned none; the flight goes on
            // without animation.
            if (rig == null)
            {
                return;
            }
            Vector3 velocity = player.GetVelocity();
            rig.Drive(new Vector3(velocity.x, 0f, velocity.z).magnitude);
        }

        private void BeginLanding()
        {
            landing = true;
            landingStartedAt = Time.time;
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_warvulture_vulture_spirals_down"), 0, null);
        }

        // Lets the rider go once close to the ground or the water level,
        // with a hard timeout as a backstop.
        private void UpdateLanding()
        {
            Vector3 position = player.transform.position;
            // With no ZoneSystem the ground stays at -10000, so the height test cannot pass and
            // only the 20 s timeout ends the descent.
            float ground = -10000f;
            if (ZoneSystem.instance != null)
            {
                // The higher of terrain and water counts as ground, so over the sea the rider is
                // let go at the water's surface.
                ground = Mathf.Max(ZoneSystem.instance.GetSolidHeight(position), ZoneSystem.instance.m_waterLevel);
            }
            // For example, a rider at y 30.5 over ground at 30 is 0.5 m up, within the 0.6 m
            // limit, and is dismounted.
            if (position.y - ground <= LandingHeight)
            {
                Dismount();
                return;
            }
            if (Time.time - landingStartedAt > 20f)
            {
                Jotunn.Logger.LogWarning("[" + Label + "] The descent found no ground in 20s; letting go anyway.");
                Dismount();
            }
        }

        // Rescales the debug-fly velocity that UpdateDebugFly just wrote: cruise,
        // or sprint draining the wind bar. While landing the bird only descends.
        public void ApplyFlight(bool runHeld, ref Vector3 currentVelocity, Rigidbody body)
        {
            // Uses the fixed time step because UpdateDebugFly runs on the physics tick, so wind
            // drains and refills in real seconds.
            float delta = Time.fixedDeltaTime;

            if (landing)
            {
                // Landing replaces all steering with a straight fall at LandingSpeed, and no wind
                // is spent or refilled meanwhile.
                currentVelocity = Vector3.down * WarVultureConfig.LandingSpeed.Value;
                if (body != null)
                {
                    body.linearVelocity = currentVelocity;
                }
                return;
            }

            // Sprinting needs a heading; held while standing still it does not
            // spend the bar.
            bool sprint = runHeld && wind > 0f && currentVelocity.sqrMagnitude > 0.01f;

            // Each physics step of sprinting takes its duration off the bar; with SprintSeconds 5
            // a full bar lasts five seconds of sprint.
            if (sprint)
            {
                wind = Mathf.Max(0f, wind - delta);
                // The message fires on the step where the bar reaches zero; after that, sprint is
                // false because wind is no longer above zero.
                if (wind <= 0f)
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_warvulture_vulture_settles_into_glide"), 0, null);
                }
            }
            else if (wind < WarVultureConfig.SprintSeconds.Value)
            {
                // The refill rate fills an empty bar in RechargeSeconds; for example,
                // SprintSeconds 5 and RechargeSeconds 10 give 0.5 per second, or 0.01 per 0.02 s
                // step.
                float refill = WarVultureConfig.SprintSeconds.Value / Mathf.Max(0.01f, WarVultureConfig.RechargeSeconds.Value);
                wind = Mathf.Min(WarVultureConfig.SprintSeconds.Value, wind + refill * delta);
            }

            float targetSpeed = sprint ? WarVultureConfig.SprintSpeed.Value : WarVultureConfig.CruiseSpeed.Value;
            // The factor of 2.5 mirrors the run speed-up applied to debug fly; for example, a base
            // of 10 with run held gives 25.
            float gameSpeed = WarVultureFlightPatch.DebugFlySpeed * (runHeld ? 2.5f : 1f);
            // A game speed at or near zero would blow up the ratio, so the velocity is then left
            // as UpdateDebugFly wrote it.
            if (gameSpeed <= 0.01f)
            {
                return;
            }
            // Scaling keeps the heading and changes only the speed; for example, SprintSpeed 30
            // against a game speed of 25 multiplies the velocity by 1.2.
            currentVelocity = currentVelocity * (targetSpeed / gameSpeed);

            // The Rigidbody is updated too, so the change applies on this physics step rather than
            // only in the stored velocity.
            if (body != null)
            {
                body.linearVelocity = currentVelocity;
            }
        }

        private void Dismount()
        {
            Player dying = player;
            if (dying != null)
            {
                ZNetView nview = dying.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    SetFlying(nview, false);
                    nview.GetZDO().Set(MountedKey, false);
                }
                else
                {
                    // Without a valid ZNetView, only the local flag can be cleared; the ZDO keeps
                    // whatever was last written to it.
                    Traverse.Create(dying).Field("m_debugFly").SetValue(false);
                }
                // AttachStop frees the rider from the seat before the seat object is destroyed
                // below.
                dying.AttachStop();
            }

            if (hud != null)
            {
                hud.Dispose();
                hud = null;
            }
            if (rig != null)
            {
                Object.Destroy(rig.gameObject);
                rig = null;
            }
            if (seat != null)
            {
                Object.Destroy(seat.gameObject);
                seat = null;
            }
            // Active is cleared here, so the OnDestroy that Destroy(this) later triggers returns
            // early and does not repeat this work.
            if (Active == this)
            {
                Active = null;
            }
            Object.Destroy(this);
        }

        private void OnDestroy()
        {
            // After a Dismount, Active is already null or points at a newer mount, so this
            // returns.
            if (Active != this)
            {
                return;
            }
            Active = null;

            // Destroyed without a dismount: turn the flight flag back off.
            if (player == null)
            {
                return;
            }
            // Only the local field is reset on this path; the ZDO flags, rig, seat and HUD are not
            // touched.
            Traverse.Create(player).Field("m_debugFly").SetValue(false);
        }

        private void SetFlying(ZNetView nview, bool flying)
        {
            // The field is private to the game, so it is written through Traverse; the ZDO entry
            // shares the same state with other clients.
            Traverse.Create(player).Field("m_debugFly").SetValue(flying);
            nview.GetZDO().Set(ZDOVars.s_debugFly, flying);
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class WarVultureControlsPatch
    {
        /// <summary>
        /// __state records whether m_attached was cleared, so Postfix restores only what this
        /// prefix changed.
        /// </summary>
        public static void Prefix(Player __instance, ref bool ___m_attached, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool crouch, ref bool dodge, out bool __state)
        {
            __state = false;
            if (!WarVultureMount.IsRiding(__instance))
            {
                return;
            }
            // While riding, attack, block-style secondary, jump, crouch and dodge input are all
            // dropped; the dismount press is read directly from ZInput in Update.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            jump = false;
            crouch = false;
            dodge = false;
            if (!___m_attached)
            {
                return;
            }
            // SetControls runs with the rider treated as unattached, and Postfix sets the flag
            // back afterwards.
            ___m_attached = false;
            __state = true;
        }

        public static void Postfix(ref bool ___m_attached, bool __state)
        {
            if (__state)
            {
                ___m_attached = true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateDebugFly")]
    public static class WarVultureFlightPatch
    {
        // Read reflectively and cached, so a missing field degrades to a logged
        // fallback rather than a crash.
        private static readonly FieldInfo DebugFlySpeedField = AccessTools.Field(typeof(Character), "m_debugFlySpeed");
        private static bool warnedAboutSpeedField;

        public static float DebugFlySpeed
        {
            get
            {
                if (DebugFlySpeedField != null)
                {
                    // Convert.ToSingle copes with a boxed numeric value of any type.
                    return Convert.ToSingle(DebugFlySpeedField.GetValue(null));
                }
                if (!warnedAboutSpeedField)
                {
                    // The warning is logged once per session, and later calls fall back silently
                    // to 10.
                    warnedAboutSpeedField = true;
                    Jotunn.Logger.LogWarning("[WarVulture] Character.m_debugFlySpeed could not be found, so the mount's speeds are being scaled against an assumed 10 m/s. If the bird flies wrong, this line is why.");
                }
                return 10f;
            }
        }

        public static void Postfix(Character __instance, ref Vector3 ___m_currentVel, Rigidbody ___m_body, bool ___m_run)
        {
            // The Active check comes first and cheaply skips every character while no one is
            // riding.
            WarVultureMount mount = WarVultureMount.Active;
            if (mount == null)
            {
                return;
            }
            Player player = __instance as Player;
            // Other characters in debug fly are left alone; only the tracked rider is rescaled.
            if (player == null || !WarVultureMount.IsRiding(player))
            {
                return;
            }
            mount.ApplyFlight(___m_run, ref ___m_currentVel, ___m_body);
        }
    }
}
