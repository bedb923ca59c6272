using Xunit;

namespace RacesOfValheim.Tests
{
    // A form taken by key on the player the host spawns, as a user gets it: typed lines in, printed lines out. The host
    // runs in a process of its own, so its start shares no plugin statics with the other host tests' start.
    public class FormTests
    {
        [Fact]
        public void AFenrirAtTheDayWolfsStateTakesTheWolfFormByKey()
        {
            string printed = HostStart.RunHostProgram("click FenrirButton\nclick OkButton\nincreaseprogression\nincreaseprogression\n" +
                "increaseprogression\nkey G\nframes 100\n");
            Assert.Contains("[hud] You are a wolf.", printed);
        }
    }
}
