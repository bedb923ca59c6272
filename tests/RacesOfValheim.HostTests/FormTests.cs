using System;
using System.Diagnostics;
using System.IO;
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
            string dir = Path.Combine(Path.GetTempPath(), "rov-form-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" \"{dir}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            string printed;
            using (Process host = Process.Start(start))
            {
                host.StandardInput.Write("click FenrirButton\nclick OkButton\nincreaseprogression\nincreaseprogression\n" +
                    "increaseprogression\nkey G\nframes 100\n");
                host.StandardInput.Close();
                printed = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
            }
            Directory.Delete(dir, true);
            Assert.Contains("[hud] You are a wolf.", printed);
        }
    }
}
