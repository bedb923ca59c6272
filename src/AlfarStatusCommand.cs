/*
 * Adds four console commands for testing the local player's Alfar state: alfarstatus prints race,
 * progression, health, eitr, Heimkall and the passive effect; alfarreset clears Heimkall and power
 * cooldowns; alfareitr and alfarhp set current values. Each works only on Player.m_localPlayer and
 * stops when there is none.
 */
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace RacesOfValheim
{
    // [DEBUG] "alfarstatus" - prints the Alfar powers' live state.
    public class AlfarStatusCommand : ConsoleCommand
    {
        public override string Name { get { return "alfarstatus"; } }
        public override string Help { get { return "[DEBUG] Prints the Alfar's eitr, health, Heimkall timer and passive."; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No local player.");
                return;
            }
            string race = AlfarVisuals.GetPlayerRace(player);
            Print($"race={race}  progression state={BossProgressionManager.GetCurrentProgressionState()}");
            Print($"health={player.GetHealth():0}/{player.GetMaxHealth():0}  eitr={player.GetEitr():0.0}/{player.GetMaxEitr():0}");
            float cooldown = AlfarHeimkall.Remaining(player);
            // Remaining is in seconds; 450 s prints "7.5 min left", and zero or less prints READY
            // beside the current full cooldown in whole minutes.
            Print("Heimkall: " + (cooldown <= 0f ? "READY" : (cooldown / 60f).ToString("0.0") + " min left")
                + "  " + $"(cooldown now {AlfarHeimkall.CooldownSeconds() / 60f:0} min)");
            // The effect is looked up by the stable hash of its name, so this string must match
            // the name it is registered under.
            bool passive = player.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_AlfarStats"));
            Print("passive status effect: " + (passive ? "on" : "OFF"));
        }

        private static void Print(string text)
        {
            // Sent to both the console and the log, so output survives after the console closes.
            Console.instance.Print("[Alfar] " + text);
            Jotunn.Logger.LogInfo("[Alfar] " + text);
        }
    }

    // [DEBUG] "alfarreset" - clears the Heimkall cooldown and every active
    // power's cooldown, for repeat testing without relogging. Heimkall also
    // lifts its post-teleport invulnerability here, so a test kill can go
    // through.
    public class AlfarResetCommand : ConsoleCommand
    {
        public override string Name { get { return "alfarreset"; } }
        public override string Help { get { return "[DEBUG] Clears the Alfar's Heimkall timer and every power cooldown."; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            AlfarHeimkall.ResetTimer(player);
            // Zeroing this ends the post-arrival invulnerability at once.
            AlfarHeimkall.InvulnerableUntil = 0f;
            AlfarPowers.ResetCooldowns(player);
            Console.instance.Print("[Alfar] Heimkall timer and power cooldowns cleared.");
        }
    }

    // [DEBUG] "alfareitr <n>" - sets current eitr (capped to max).
    public class AlfarEitrCommand : ConsoleCommand
    {
        public override string Name { get { return "alfareitr"; } }
        public override string Help { get { return "[DEBUG] alfareitr <number|full|0> - sets the Alfr's current eitr."; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length == 0)
            {
                Console.instance.Print("alfareitr <number|full|0>");
                return;
            }
            float value;
            // "full" matches in any letter case; "0" goes through the number path.
            if (args[0].ToLower() == "full")
            {
                value = player.GetMaxEitr();
            }
            else if (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                Console.instance.Print("alfareitr <number|full|0>");
                return;
            }
            // Example: max 80 and current 50; "120" clamps to 80 and adds 30, "20" spends 30, and
            // a negative number clamps to 0.
            value = Mathf.Clamp(value, 0f, player.GetMaxEitr());
            float delta = value - player.GetEitr();
            // Raising uses AddEitr and lowering uses AlfarEitr.Spend; equal values change nothing.
            if (delta > 0f)
            {
                player.AddEitr(delta);
            }
            else if (delta < 0f)
            {
                AlfarEitr.Spend(player, -delta);
            }
            Console.instance.Print($"[Alfar] eitr = {player.GetEitr():0.0}/{player.GetMaxEitr():0}");
        }
    }

    // [DEBUG] "alfarhp <n>" - sets current health (lethal-blow testing).
    public class AlfarHpCommand : ConsoleCommand
    {
        public override string Name { get { return "alfarhp"; } }
        public override string Help { get { return "[DEBUG] alfarhp <number> - sets the current health, to test the lethal-blow case."; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || args.Length == 0)
            {
                Console.instance.Print("alfarhp <number>");
                return;
            }
            float value;
            if (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                Console.instance.Print("alfarhp <number>");
                return;
            }
            // The floor of 1 keeps this from killing: "0" sets 1 health, leaving the next blow
            // lethal.
            player.SetHealth(Mathf.Clamp(value, 1f, player.GetMaxHealth()));
            Console.instance.Print($"[Alfar] health = {player.GetHealth():0}/{player.GetMaxHealth():0}");
        }
    }
}
