/*
 * Equips a War Vulture on a tier-1 Trol player and captures console output while the attack runs
 * for 50 steps. The refusal message must appear exactly once, and the attack must have ended by
 * then.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;
using Xunit;

namespace RacesOfValheim.Tests
{
    // Jobs whose result passes through the game's stand-ins: an attack that ends when its animation has run.
    public class EngineJobTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rov-engine-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Console output goes into this writer for the message check; the original writer is kept
        /// so Dispose can restore it even when an assertion fails.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter stdout = System.Console.Out;

        public void Dispose()
        {
            System.Console.SetOut(stdout);
            BossProgressionManager.DebugState = -1;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void ARefusedWarVultureCastSaysSoOnceAndTheAttackEnds()
        {
            Player player = TrolTests.Trol(dir, 1);
            GameHost.LoadVanillaContent();
            WarVultureItem.Register();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            player.EquipItem(player.GetInventory().AddItem(WarVultureItem.PrefabName, 1, 1, 0, 0L, ""));
            System.Console.SetOut(output);

            Assert.True(player.StartAttack(null, false));
            EngineHost.Step(50);
            // The pattern matches either the message key or its English text, so one match is
            // counted whichever form is printed.
            Assert.Single(Regex.Matches(output.ToString(), "rov_msg_warvulture_bird_does_not_know|The bird does not know you"));
            Assert.False(player.InAttack());
        }
    }
}
