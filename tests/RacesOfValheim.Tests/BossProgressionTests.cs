/*
 * Checks how BossProgressionManager picks the progression state. A debug override beats everything
 * else. Personal progression, when switched on, replaces the world's state and is clamped.
 * Otherwise the highest boss whose global key is set decides, and 1 means no boss beaten.
 */
using RacesOfValheim;
using Xunit;

namespace RacesOfValheim.Tests
{
    public class BossProgressionTests
    {
        [Fact]
        public void WorldStateIsTheLastBossBeaten()
        {
            TestWorld.Start();
            BossProgressionManager.DebugState = -1;
            // With no boss key set, the world reads as state 1.
            Assert.Equal(1, BossProgressionManager.GetCurrentProgressionState());

            ZoneSystem.instance.SetGlobalKey(BossProgressionManager.Bonemass);
            ZoneSystem.instance.SetGlobalKey(BossProgressionManager.Eikthyr);
            // Bonemass gives 4 even though Eikthyr's key was set after it, so the order in which
            // keys are set does not matter.
            Assert.Equal(4, BossProgressionManager.GetCurrentProgressionState());
        }

        [Fact]
        public void PersonalProgressionReplacesTheWorldsAndIsClamped()
        {
            TestWorld.Start();
            BossProgressionManager.DebugState = -1;
            ZoneSystem.instance.SetGlobalKey(BossProgressionManager.Fader);

            BossProgressionManager.UsePersonalProgression = true;
            BossProgressionManager.PersonalState = 12;
            // A personal state of 12 is clamped to 8.
            Assert.Equal(8, BossProgressionManager.GetCurrentProgressionState());
            BossProgressionManager.PersonalState = 3;
            Assert.Equal(3, BossProgressionManager.GetCurrentProgressionState());

            BossProgressionManager.ClearPersonalState();
            // Once cleared, the personal state reads as 1 while personal mode is still on.
            Assert.Equal(1, BossProgressionManager.GetCurrentProgressionState());
            BossProgressionManager.UsePersonalProgression = false;
            // Switching personal mode off returns to the world's state, which is 8 from the Fader
            // key.
            Assert.Equal(8, BossProgressionManager.GetCurrentProgressionState());
        }

        [Fact]
        public void DebugOverrideWinsUntilReset()
        {
            TestWorld.Start();
            BossProgressionManager.DebugState = 6;
            Assert.Equal(6, BossProgressionManager.GetCurrentProgressionState());
            BossProgressionManager.DebugState = -1;
            Assert.Equal(1, BossProgressionManager.GetCurrentProgressionState());
        }
    }
}
