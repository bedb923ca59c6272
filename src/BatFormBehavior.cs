/*
 * Keeps the local player airborne for as long as the bat form component exists and feeds the
 * directed-flight system through IDirectedFlyer. In paid mode it registers with DirectedFlight,
 * which takes its speeds and stamina rates from config, and encumbrance can block powered flight
 * or make it cost more. A duration timer that grows with progression forces a single revert, and
 * the animator receives the horizontal speed and a flying flag. Destroying the component
 * unregisters it and clears both flight flags.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // The airborne state of the bat form. It sets Character.m_flying directly, or the player's debug
    // flight when flight is free.
    public class BatFormBehavior : MonoBehaviour, IDirectedFlyer
    {
        /// <summary>
        /// AccessTools returns null when a field is missing, and every write below checks for that.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FlyingField =
            AccessTools.Field(typeof(Character), "m_flying");
        private static readonly System.Reflection.FieldInfo DebugFlyField =
            AccessTools.Field(typeof(Player), "m_debugFly");

        private Animator anim;
        private AswidProgression.FormRules formRules;
        private float startTime;
        private bool warnedTooHeavy;
        private bool expired;
        private bool free;               // flight is free stamina-wise right now

        public void Initialize(AswidProgression.FormRules rules)
        {
            formRules = rules;
        }

        public bool IsFlying => true;

        public float LastPoweredTime { get; set; }

        public float TurnSpeed => AswidConfig.BatTurnSpeed.Value;
        public float GlideSpeed => AswidConfig.BatGlideSpeed.Value;
        public float BoostSpeed => AswidConfig.BatBoostSpeed.Value;
        public float SprintSpeed => AswidConfig.BatSprintSpeed.Value;
        public float ReverseSpeed => AswidConfig.BatReverseSpeed.Value;
        public float LiftoffSpeed => AswidConfig.BatLiftoffSpeed.Value;
        public float HoverSeconds => AswidConfig.BatHoverSeconds.Value;
        /// <summary>
        /// For example, with an extra cost of 0.5 the factor is 1.5, so a powered rate of 10 per
        /// second becomes 15.
        /// </summary>
        public float PoweredStaminaPerSecond => AswidConfig.BatPoweredStaminaPerSecond.Value * EncumberedCostFactor();
        public float SprintStaminaPerSecond => AswidConfig.BatSprintStaminaPerSecond.Value * EncumberedCostFactor();

        /// <summary>
        /// This is false only when the player is encumbered and the mode is Blocked.
        /// </summary>
        public bool CanPower => !IsEncumbered() || AswidConfig.BatEncumbered.Value != AswidConfig.EncumberedMode.Blocked;

        private static bool IsEncumbered() => Player.m_localPlayer != null && Player.m_localPlayer.IsEncumbered();

        private static float EncumberedCostFactor()
        {
            if (!IsEncumbered()) return 1f;
            return 1f + AswidConfig.BatEncumberedExtraCost.Value;
        }

        // A non-positive base duration disables the timer; otherwise each progression state adds to it.
        public static float MaxDuration()
        {
            // For example, a base of 60 with 15 per state at state 2 gives 90 seconds.
            float baseValue = AswidConfig.BatMaxDuration.Value;
            if (baseValue <= 0f) return 0f;
            return baseValue + AswidConfig.BatDurationPerState.Value * BossProgressionManager.GetCurrentProgressionState();
        }

        private void Start()
        {
            anim = GetComponentInChildren<Animator>();
            startTime = Time.time;
            LastPoweredTime = Time.time;
            // Read once here, so changing config in mid-flight does not switch between the two
            // modes.
            free = AswidConfig.UsesFreeBatFlight();
            if (!free)
                DirectedFlight.Register(this);
            Hold();
        }

        private void Update()
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return;

            // Held every frame so the game's grounding code never takes the flight away.
            Hold();

            if (!free)
            {
                // The too-heavy message appears once per encumbered stretch and is re-armed when
                // powering is allowed again.
                if (!CanPower && !warnedTooHeavy)
                {
                    warnedTooHeavy = true;
                    me.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_bat_too_heavy_to_beat"));
                }
                else if (CanPower)
                {
                    warnedTooHeavy = false;
                }
            }

            // The duration timer: once.
            float max = MaxDuration();
            // The expired flag makes the revert fire only once, and only when the race instance
            // exists.
            if (max > 0f && !expired && Time.time - startTime >= max && AswidRace.Instance != null)
            {
                expired = true;
                me.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_bat_form_fades"));
                AswidRace.Instance.ForceRevert();
            }

            if (anim != null)
            {
                Vector3 velocity = me.GetVelocity();
                velocity.y = 0f;
                anim.SetFloat("forward_speed", velocity.magnitude);
                anim.SetBool("flying", true);
            }
        }

        private void OnDestroy()
        {
            // This is called even in free mode, where the component was never registered.
            DirectedFlight.Unregister(this);
            SetFlying(false);
        }

        private void Hold()
        {
            if (free)
            {
                SetDebugFly(true);
                return;
            }
            SetFlying(true);
        }

        public static void SetFlying(bool flying)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (FlyingField != null) FlyingField.SetValue(me, flying);
            // Turning flight off also clears debug flight, so leaving the form clears both modes.
            if (!flying) SetDebugFly(false);
        }

        // Sets the player's debug flight and mirrors it into the ZDO when this client owns it.
        private static void SetDebugFly(bool flying)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (DebugFlyField != null) DebugFlyField.SetValue(me, flying);
            ZNetView nv = me.GetComponent<ZNetView>();
            // Only the owning client writes the ZDO.
            if (nv != null && nv.IsValid() && nv.IsOwner())
                nv.GetZDO().Set(ZDOVars.s_debugFly, flying);
        }
    }
}
