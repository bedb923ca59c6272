/*
 * Reads and changes the True Form pose settings kept on TrolTrueFormModel (guard state and time,
 * dodge state and speed), and can cross-fade the local True Form animator into one of a fixed list
 * of states. Run splits its arguments into a verb, an optional trailing number and a state name
 * that may be several words long. It matches that name against the list without regard to case,
 * then applies it according to the verb. Every reply goes through Print, which writes to both the
 * log and the in-game console.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Plays a humanoid state directly on the troll, so the body can be chosen by name.
    /// Also sets the state True Form holds while blocking and the one it plays when rolling.
    ///
    /// Playing a state needs True Form on, since that is the body with the animator.
    /// </summary>
    public class TrolPoseCommand : ConsoleCommand
    {
        /// <summary>
        /// Only these names are accepted. Match returns the list's own spelling, so typing
        /// "STAGGER" stores and plays "Stagger". Several names contain spaces, which is why Run
        /// joins the split arguments back together.
        /// </summary>
        private static readonly string[] States =
        {
            "Movement", "attack", "jump", "punch", "throw",
            "swing log V", "swing log H", "Stagger",
            "Summon", "Sleeping", "Wakeup", "In Water",
        };

        public override string Name => "trolpose";

        public override string Help =>
            "[DEBUG] trolpose guard <state> [0-1] - the frame True Form holds while blocking. " +
            "trolpose play <state> - plays a state whole on your troll. " +
            "trolpose dodge <state|off> [speed] - the state played when you roll, and how fast. " +
            "trolpose - lists states and current values.";

        public override void Run(string[] args)
        {
            // With no arguments the command only prints the current values and the state list;
            // nothing is changed.
            if (args.Length == 0)
            {
                Print($"guard: '{TrolTrueFormModel.GuardState}' at {TrolTrueFormModel.GuardTime:0.00}, " +
                      $"dodge: '{TrolTrueFormModel.DodgeState ?? "off"}' at speed {TrolTrueFormModel.DodgeSpeed:0.00}");
                Print("states: " + string.Join(", ", States));
                return;
            }

            string verb = args[0].ToLowerInvariant();
            // -1 means no number was given; the guard and dodge branches test for it before
            // overwriting a value.
            float value = -1f;
            int stateEnd = args.Length;

            // A trailing number is split off only for guard and dodge, and only when at least one
            // word comes before it. So in "guard 0.5", "0.5" is treated as the state name and
            // fails to match. InvariantCulture means the decimal point is always read as a dot,
            // whatever the system locale.
            if ((verb == "guard" || verb == "dodge") &&
                args.Length > 2 &&
                float.TryParse(args[args.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                value = parsed;
                stateEnd--;
            }

            // Joins the words between the verb and stateEnd. Example: "dodge swing log H 2" gives
            // value 2, stateEnd 5 and typed "swing log H". Max keeps the count at zero when only
            // the verb was given; typed is then empty and fails to match.
            string typed = string.Join(" ", args, 1, Mathf.Max(0, stateEnd - 1));

            // "off" is checked before Match because it is not a listed state. The null stored here
            // is what the no-argument listing prints as "off".
            if (verb == "dodge" && typed.ToLowerInvariant() == "off")
            {
                TrolTrueFormModel.DodgeState = null;
                Print("dodge: off");
                return;
            }

            string name = Match(typed);
            if (name == null)
            {
                Print($"unknown state '{typed}'. states: {string.Join(", ", States)}");
                return;
            }

            switch (verb)
            {
                case "guard":
                    TrolTrueFormModel.GuardState = name;
                    // Guard accepts 0 and clamps the time to 0–1, so 1.7 is stored as 1. With no
                    // number given, the old time is kept.
                    if (value >= 0f) TrolTrueFormModel.GuardTime = Mathf.Clamp01(value);
                    Print($"guard: '{name}' at {TrolTrueFormModel.GuardTime:0.00}. Hold right click in True Form to see it.");
                    break;

                case "dodge":
                    TrolTrueFormModel.DodgeState = name;
                    // Dodge needs a positive number and clamps it to 0.25–5, so 0 keeps the old
                    // speed and 10 becomes 5.
                    if (value > 0f) TrolTrueFormModel.DodgeSpeed = Mathf.Clamp(value, 0.25f, 5f);
                    Print($"dodge: '{name}' at speed {TrolTrueFormModel.DodgeSpeed:0.00}. Block and jump in True Form to roll.");
                    break;

                case "play":
                    var animator = TrolTrueFormModel.LocalAnimator;
                    if (animator == null)
                    {
                        Print("play needs True Form on (not Legacy).");
                        break;
                    }
                    // Speed is reset to 1 in case something else changed it. The cross-fade then
                    // starts the state from its beginning on layer 0, blending over 0.1 seconds.
                    animator.speed = 1f;
                    animator.CrossFadeInFixedTime("Base Layer." + name, 0.1f, 0, 0f);
                    Print($"playing '{name}'.");
                    break;

                // This is reached only when the state name matched, so an unknown verb followed by
                // a valid state prints the help. An unknown verb with an unknown name prints the
                // unknown-state message instead.
                default:
                    Print(Help);
                    break;
            }
        }

        /// <summary>
        /// Finds the listed state whose name equals the typed one, ignoring case.
        /// </summary>
        private static string Match(string typed)
        {
            // Scans the list in order and returns the first match; null means the name is not
            // listed.
            foreach (string state in States)
            {
                if (string.Equals(state, typed, StringComparison.OrdinalIgnoreCase))
                    return state;
            }
            return null;
        }

        /// <summary>
        /// Always writes to the log; the console line is printed only while the console exists.
        /// </summary>
        private static void Print(string line)
        {
            Jotunn.Logger.LogInfo("[Trol] trolpose " + line);
            if (Console.instance != null) Console.instance.Print(line);
        }
    }
}
