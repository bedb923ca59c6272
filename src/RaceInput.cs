/*
 * Acts as the central input gate for race abilities and attacks. Allowed defers to the game's own
 * TakeInput through reflection and refuses while piece selection is shown. Key checks read raw
 * Unity input and also accept a latched press, which Press sets for a short window and which is
 * consumed only once. Mouse-bound attacks are blocked while the radial menu is open or in build
 * mode, and mouse buttons 0 to 2 also accept matching gamepad buttons. A separate one-shot timer
 * lets callers suppress the next guardian power activation, which the patch at the end enforces.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Shared input checks for race abilities. They hold off while the radial
    /// menu or build mode owns the mouse, and fold in gamepad buttons.
    /// </summary>
    public static class RaceInput
    {
        /// <summary>
        /// Seconds a latched press stays claimable: a press at 10.0 can be consumed until 10.5.
        /// </summary>
        private const float PressWindow = 0.5f;

        // Player.TakeInput is the game's own guard: no gameplay input while a
        // menu, inventory or other Hud window is open. Where that method cannot
        // be reached, input is allowed.
        private static readonly MethodInfo TakeInputMethod =
            AccessTools.Method(typeof(Player), "TakeInput");

        public static bool Allowed
        {
            get
            {
                Player player = Player.m_localPlayer;
                // With no local player there is no input, even before menus are checked.
                if (player == null) return false;
                if (Hud.IsPieceSelectionVisible()) return false;
                if (TakeInputMethod == null) return true;
                // TakeInput is called by reflection on every read, with no arguments.
                return (bool)TakeInputMethod.Invoke(player, null);
            }
        }

        private static bool InBuildMode =>
            Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode();

        /// <summary>
        /// Until this time, the local player's guardian power activation is
        /// suppressed once.
        /// </summary>
        public static float SuppressGuardianPowerUntil = -1f;

        public static void SuppressGuardianPowerBriefly(float seconds = 2f)
        {
            // Replaces any earlier deadline instead of extending it: the default 2 s at time 5
            // gives 7.
            SuppressGuardianPowerUntil = Time.time + seconds;
        }

        /// <summary>
        /// True on the frame the shortcut goes down, or when a latched press
        /// for it is still waiting.
        /// </summary>
        public static bool IsDownIgnoringHeldKeys(this KeyboardShortcut shortcut)
        {
            // A latched press is checked before any key state, so it fires even when the key is
            // not down or the radial is open.
            if (ConsumePress(shortcut)) return true;

            if (shortcut.MainKey == KeyCode.None) return false;
            // A mouse click while the radial is open belongs to the radial.
            if (RadialOpen && IsMouseButton(shortcut.MainKey)) return false;
            if (!Input.GetKeyDown(shortcut.MainKey)) return false;
            // Every listed modifier must be held; other held keys do not block the press.
            foreach (var modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// True while the shortcut and all its modifiers are held.
        /// </summary>
        public static bool IsPressedIgnoringHeldKeys(this KeyboardShortcut shortcut)
        {
            // Unlike the down check, this consults neither latched presses nor the radial state.
            if (shortcut.MainKey == KeyCode.None) return false;
            if (!Input.GetKey(shortcut.MainKey)) return false;
            foreach (var modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// Only one press is latched at a time; a new Press overwrites the one before it.
        /// </summary>
        private static KeyboardShortcut pressed = KeyboardShortcut.Empty;
        private static float pressedUntil = -1f;

        public static void Press(KeyboardShortcut shortcut)
        {
            pressed = shortcut;
            pressedUntil = Time.time + PressWindow;
        }

        public static bool ConsumePress(KeyboardShortcut shortcut)
        {
            // Expired presses, and consumed presses whose deadline was reset to -1, fail here.
            if (Time.time > pressedUntil) return false;
            if (shortcut.MainKey == KeyCode.None || shortcut.MainKey != pressed.MainKey) return false;
            // Modifier lists must match in the same order.
            if (!shortcut.Modifiers.SequenceEqual(pressed.Modifiers)) return false;

            // Single use: the first matching check takes the press.
            pressedUntil = -1f;
            return true;
        }

        /// <summary>
        /// Mouse buttons of the three form attacks, as AttackDown and AttackHeld take them.
        /// </summary>
        public const int PrimaryAttack = 0;
        public const int SecondaryAttack = 1;
        public const int ThirdAttack = 2;

        public static bool AttackDown(int mouseButton)
        {
            // No attacks while the radial or build mode owns the mouse.
            if (RadialOpen || InBuildMode) return false;
            // Example: button 1 also accepts JoyBlock going down this frame.
            return Input.GetMouseButtonDown(mouseButton) || PadAttackDown(mouseButton);
        }

        /// <summary>
        /// True when neither hand holds an item, outside build mode.
        /// </summary>
        public static bool EmptyHanded(Player player)
        {
            // Build mode counts as not empty-handed.
            if (player == null || player.InPlaceMode()) return false;
            Traverse vanilla = Traverse.Create(player);
            return vanilla.Field<ItemDrop.ItemData>("m_rightItem").Value == null
                && vanilla.Field<ItemDrop.ItemData>("m_leftItem").Value == null;
        }

        /// <summary>
        /// Continuous mouse bind, made for the claw's channel: the grip behind
        /// <see cref="AttackDown"/>, GetMouseButton in place of GetMouseButtonDown.
        /// </summary>
        public static bool AttackHeld(int mouseButton)
        {
            if (RadialOpen || InBuildMode) return false;
            return Input.GetMouseButton(mouseButton) || PadAttackHeld(mouseButton);
        }

        /// <summary>
        /// Mouse0 to Mouse6 are consecutive KeyCode values, so a range check covers them.
        /// </summary>
        private static bool IsMouseButton(KeyCode key) =>
            key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;

        // Whether the radial menu is open; the first open and the first closed
        // state are logged once each.
        internal static bool RadialOpen
        {
            get
            {
                try
                {
                    // Any exception from Hud.InRadial reads as closed.
                    bool open = Hud.InRadial();
                    // Each message is logged once per process, not once per change, because the
                    // flags are static and never reset.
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
                catch
                {
                    return false;
                }
            }
        }

        private static bool loggedOpen;
        private static bool loggedClosed;

        /// <summary>
        /// Index matches the mouse button: 0 attack, 1 block, 2 secondary attack.
        /// </summary>
        private static readonly string[] PadAttackButtons = { "JoyAttack", "JoyBlock", "JoySecondaryAttack" };

        public static bool PadAttackDown(int mouseButton)
        {
            string button = PadButton(mouseButton);
            return button != null && ZInput.GetButtonDown(button);
        }

        public static bool PadAttackHeld(int mouseButton)
        {
            string button = PadButton(mouseButton);
            return button != null && ZInput.GetButton(button);
        }

        private static string PadButton(int mouseButton)
        {
            // Buttons outside 0 to 2 have no pad counterpart and return null.
            if (mouseButton < 0 || mouseButton >= PadAttackButtons.Length) return null;
            return PadAttackButtons[mouseButton];
        }
    }

    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    public static class Player_ActivateGuardianPower_SuppressBorrowed_Patch
    {
        public static bool Prefix(Player __instance)
        {
            // Players other than the local one are never suppressed.
            if (__instance != Player.m_localPlayer) return true;
            if (Time.time > RaceInput.SuppressGuardianPowerUntil) return true;
            // Reset so that only this one activation is blocked; the next one goes through even
            // inside the window.
            RaceInput.SuppressGuardianPowerUntil = -1f;
            return false; // suppressed once
        }
    }
}
