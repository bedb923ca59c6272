/*
 * Input helpers for race abilities and form attacks, plus a short-lived block on the guardian
 * power. Shortcut checks first accept a synthetic press queued by Press, which ConsumePress spends
 * once within half a second, before reading the keyboard. Attack checks read mouse buttons or
 * their mapped gamepad buttons. Mouse-bound shortcuts and attacks are withheld while the radial
 * menu is open, and attacks also in build mode. SuppressGuardianPowerBriefly sets a deadline that
 * a prefix on Player.ActivateGuardianPower reads to cancel one activation by the local player.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceInput
    {
        private static readonly MethodInfo TakeInputMethod =
            AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// A Time.time deadline; -1 means no suppression is pending.
        /// </summary>
        public static float SuppressGuardianPowerUntil = -1f;

        private static bool InBuildMode =>
            Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode();

        public static bool Allowed
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null) return false;
                if (Hud.IsPieceSelectionVisible()) return false;
                // If the private TakeInput method was not found, input is allowed rather than
                // blocked; otherwise its result decides.
                if (TakeInputMethod == null) return true;
                return (bool)TakeInputMethod.Invoke(player, null);
            }
        }

        public static void SuppressGuardianPowerBriefly(float seconds = 2f)
        {
            SuppressGuardianPowerUntil = Time.time + seconds;
        }

        private const float PressWindow = 0.5f;
        private static KeyboardShortcut pressed = KeyboardShortcut.Empty;
        private static float pressedUntil = -1f;

        /// <summary>
        /// Only the listed modifiers must be held; other keys held at the same time do not stop the
        /// press from counting.
        /// </summary>
        public static bool IsDownIgnoringHeldKeys(this KeyboardShortcut shortcut)
        {
            if (ConsumePress(shortcut)) return true;

            if (shortcut.MainKey == KeyCode.None) return false;
            if (RadialOpen && IsMouseButton(shortcut.MainKey)) return false;
            if (!Input.GetKeyDown(shortcut.MainKey)) return false;

            foreach (var modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;

            return true;
        }

        /// <summary>
        /// The held-state counterpart; it has no queued press and no radial-menu check.
        /// </summary>
        public static bool IsPressedIgnoringHeldKeys(this KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!Input.GetKey(shortcut.MainKey)) return false;

            foreach (var modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;

            return true;
        }

        /// <summary>
        /// Only the most recent queued shortcut is kept, and a new call replaces any unconsumed
        /// one.
        /// </summary>
        public static void Press(KeyboardShortcut shortcut)
        {
            pressed = shortcut;
            pressedUntil = Time.time + PressWindow;
        }

        /// <summary>
        /// Matches on the same main key and the same modifiers in the same order, then clears the
        /// deadline so one Press satisfies one check.
        /// </summary>
        public static bool ConsumePress(KeyboardShortcut shortcut)
        {
            if (Time.time > pressedUntil) return false;
            if (shortcut.MainKey == KeyCode.None || shortcut.MainKey != pressed.MainKey) return false;
            if (!shortcut.Modifiers.SequenceEqual(pressed.Modifiers)) return false;

            pressedUntil = -1f;
            return true;
        }

        public static bool AttackDown(int mouseButton)
        {
            if (RadialOpen || InBuildMode) return false;
            return Input.GetMouseButtonDown(mouseButton) || PadAttackDown(mouseButton);
        }

        public static bool AttackHeld(int mouseButton)
        {
            if (RadialOpen || InBuildMode) return false;
            return Input.GetMouseButton(mouseButton) || PadAttackHeld(mouseButton);
        }

        private static bool IsMouseButton(KeyCode key)
        {
            return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;
        }

        /// <summary>
        /// Each flag is set once and never cleared, so the first open and the first close are each
        /// logged only once per session.
        /// </summary>
        private static bool loggedOpen, loggedClosed;

        private static bool RadialOpen
        {
            get
            {
                // Any exception from Hud.InRadial is treated as the menu being closed.
                try
                {
                    bool open = Hud.InRadial();
                    if (open && !loggedOpen)
                    {
                        loggedOpen = true;
                        Jotunn.Logger.LogInfo("[RaceInput] Radial menu open: form attacks and mouse-bound abilities are held.");
                    }
                    else if (!open && !loggedClosed)
                    {
                        loggedClosed = true;
                        Jotunn.Logger.LogInfo("[RaceInput] Radial menu closed: form attacks and mouse-bound abilities are live.");
                    }
                    return open;
                }
                catch { return false; }
            }
        }

        public static bool PadAttackDown(int mouseButton)
        {
            var name = PadButton(mouseButton);
            return name != null && ZInput.GetButtonDown(name);
        }

        public static bool PadAttackHeld(int mouseButton)
        {
            var name = PadButton(mouseButton);
            return name != null && ZInput.GetButton(name);
        }

        /// <summary>
        /// Indexed by mouse button: 0 maps to JoyAttack, 1 to JoyBlock and 2 to JoySecondaryAttack.
        /// Any other index has no pad equivalent and reads as not pressed.
        /// </summary>
        private static readonly string[] PadAttackButtons =
        {
            "JoyAttack", "JoyBlock", "JoySecondaryAttack",
        };

        private static string PadButton(int mouseButton)
        {
            if (mouseButton < 0 || mouseButton >= PadAttackButtons.Length) return null;
            return PadAttackButtons[mouseButton];
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
    public static class Player_ActivateGuardianPower_SuppressBorrowed_Patch
    {
        public static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            // At exactly the deadline the activation is still blocked; after it, activations pass.
            if (Time.time > RaceInput.SuppressGuardianPowerUntil) return true;

            // Resetting the deadline means only one activation is cancelled per suppression.
            RaceInput.SuppressGuardianPowerUntil = -1f;
            return false;
        }
    }
}
