/*
 * Starts the plugin once for every in-process host test, and lets those tests type console lines
 * and read back what each line printed. HostStart makes a fresh folder, writes a config in which a
 * user has already changed two values, sends the console into a StringWriter and calls
 * PluginHost.Start. The "Host" collection hands that one fixture to each class that names the
 * collection, so they all share one world, one player and one plugin state. Become drives the race
 * menu and the progression commands to reach a race at a tier. Dispose gives the console back and
 * removes the folder, and RunHostProgram runs the host in a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using RacesOfValheim.Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RacesOfValheim.Tests
{
    // One start of the plugin by the host, for all the host tests, with a config file a user changed beforehand.
    public sealed class HostStart : IDisposable
    {
        /// <summary>
        /// A Guid in the name gives each fixture its own folder, so a config left by another run is
        /// never read back; the plugin's config is written under this folder, in BepInEx/config.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "rov-host-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects everything written to Console once the constructor has swapped it in; Run reads
        /// it back one line at a time.
        /// </summary>
        public readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// The console as it was before the swap, kept so Dispose can put it back.
        /// </summary>
        private readonly TextWriter console = System.Console.Out;

        public HostStart()
        {
            // The config is written before the plugin starts, so Awake binds over values that are
            // already there rather than creating the file; the section and key names must match
            // what the plugin binds for these values to be read.
            string config = Path.Combine(Dir, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, RacesOfValheim.PluginGUID + ".cfg"),
                "[Furling - Passive Combat]\nRun Speed Bonus = 0.5\n\n[Furling - Master of Shadows]\nNoise Range Threshold = 25\n");
            // The console is redirected before Start, so output printed while the plugin starts
            // also goes into Output rather than the real console.
            System.Console.SetOut(Output);
            PluginHost.Start(Dir);
        }

        // One typed line; answers what it printed.
        public string Run(string line)
        {
            // Clearing the writer's buffer, rather than making a new writer, leaves Console
            // pointing at the same Output, and each answer holds only what this line printed; for
            // example, Run("checkprogression") returns just the state report.
            Output.GetStringBuilder().Clear();
            PluginHost.RunLine(line);
            return Output.ToString();
        }

        // The race chosen in the menu, at the tier the progression commands raise it to. The menu has no Alfar button,
        // so an Alfar is set as the plugin stores the race.
        public void Become(string race, int tier)
        {
            // There is no menu button for an Alfar, so the race is written in the two places the
            // menu test reads after a choice: the player's custom data and the ZDO's
            // "RacesOfValheim_Race" key.
            if (race == "Alfar")
            {
                PluginHost.LocalPlayer.m_customData["Race"] = race;
                PluginHost.LocalPlayer.GetComponent<ZNetView>().GetZDO().Set("RacesOfValheim_Race", race);
            }
            else
            {
                // The menu is shown only while no race is set, and resetrace takes the race off
                // and brings the menu back; without this, the button clicks would find nothing
                // whenever an earlier test left a race on the shared player.
                if (GameObject.Find("RaceSelectionMenu") == null) Run("resetrace");
                Run("click " + race + "Button");
                Run("click OkButton");
            }
            // The tier is reached by counting up from state 1: Become("Skadi", 4) resets to 1,
            // then makes three increases. A tier of 1 or below makes no increase.
            Run("resetprogression");
            for (int i = 1; i < tier; i++) Run("increaseprogression");
        }

        // The shown rows of a list beside the store's own.
        public Transform[] StoreRows(string list) =>
            StoreGui.instance.m_listRoot.parent.Find(list).Cast<Transform>().Where(r => r.gameObject.activeSelf).ToArray();

        // The host program in a process of its own, started afresh in a new folder: the typed lines in, all it printed out.
        public static string RunHostProgram(string lines)
        {
            // A folder separate from Dir, so the child process never writes over the in-process
            // fixture's config.
            string dir = Path.Combine(Path.GetTempPath(), "rov-program-" + Guid.NewGuid().ToString("N"));
            // Runs Host.dll from beside the test assembly through dotnet, with the quoted folder
            // as its only argument.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" \"{dir}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            string printed;
            using (Process host = Process.Start(start))
            {
                // All input is written and then the stream is closed, so the host reaches the end
                // of its input; ReadToEnd then returns once the child closes its output.
                host.StandardInput.Write(lines);
                host.StandardInput.Close();
                printed = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
            }
            // The folder is removed only after the child has exited, and it is deleted with
            // everything in it.
            Directory.Delete(dir, true);
            return printed;
        }

        public void Dispose()
        {
            // The console is restored first, so anything the tests' process prints after this goes
            // to the real console again.
            System.Console.SetOut(console);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }

    // The host starts the plugin once in this process, as the game does: every in-process host test shares that start.
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostStart>
    {
    }

    // The plugin as the host starts it: Awake, content, the race menu and the console commands.
    [Collection("Host")]
    public class StartTests
    {
        private readonly HostStart host;
        private readonly string dir;

        /// <summary>
        /// Every test in this class gets the same shared fixture; the folder path is copied so the
        /// config can be read from disk.
        /// </summary>
        public StartTests(HostStart host)
        {
            this.host = host;
            dir = host.Dir;
        }

        private string Run(string line) => host.Run(line);

        [Fact]
        public void AwakeBindsConfigPatchesAndAddsTheRaces()
        {
            // Besides the two sections the fixture wrote, the file now holds sections that only
            // the plugin's own binding could have added.
            string cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", RacesOfValheim.PluginGUID + ".cfg"));
            Assert.Contains("[Factions]", cfg);
            Assert.Contains("[Debug]", cfg);

            // Takes every method Harmony has patched, collects its prefixes, postfixes,
            // transpilers and finalizers, and keeps only the classes declared in the plugin's
            // assembly; Distinct makes a class that patches several methods count once.
            var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Select(p => p.PatchMethod.DeclaringType).Where(t => t.Assembly == typeof(RacesOfValheim).Assembly).Distinct().Count();
            Assert.True(patched > 300, "patch classes applied: " + patched);

            // The race behaviours are components on the plugin's own GameObject, so checking for
            // them proves that Awake added them.
            GameObject plugin = PluginHost.Plugin.gameObject;
            Assert.NotNull(plugin.GetComponent<FenrirRace>());
            Assert.NotNull(plugin.GetComponent<SvermRace>());
            Assert.NotNull(plugin.GetComponent<RaceCaveBuilding>());
        }

        [Fact]
        public void ContentLandsInTheGamesRegistries()
        {
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("FenrirCursedClaws"));
            // Status effects are looked up by the stable hash of their name, not by the name
            // itself.
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("SE_FenrirCurse".GetStableHashCode()));
            Assert.NotNull(ZNetScene.instance.GetPrefab("FenrirPackTrough"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("FenrirPack_Wolf"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("AlfarNexus"));
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("SE_AlfarStats".GetStableHashCode()));
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>();
            // The trough must be listed among the plain Hammer's build pieces, not just registered
            // as a prefab.
            Assert.Contains(hammer.m_itemData.m_shared.m_buildPieces.m_pieces, p => p.name == "FenrirPackTrough");
        }

        [Fact]
        public void TheShrinkHammerIsBoundAndCraftedAtTheWorkbench()
        {
            string cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", RacesOfValheim.PluginGUID + ".cfg"));
            Assert.Contains("[Shrink Hammer]", cfg);
            // Single fails the test if no recipe makes the shrink hammer, and also if more than
            // one does.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == ShrinkHammerItem.PrefabName);
            // Each requirement is written as "amount name", and the order of the requirements must
            // match as well as their contents.
            Assert.Equal(new[] { "2 FineWood", "2 Resin" }, recipe.m_resources.Select(q => q.m_amount + " " + q.m_resItem.name));
            Assert.Equal(Jotunn.Configs.CraftingStations.Workbench, recipe.m_craftingStation.name);
            ItemDrop.ItemData.SharedData shrink = recipe.m_item.m_itemData.m_shared;
            Assert.NotNull(shrink.m_buildPieces);
            // The shrink hammer's first icon must be a different object from the plain Hammer's
            // first icon.
            Assert.NotSame(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], shrink.m_icons[0]);
        }

        [Fact]
        public void ChoosingARaceInTheMenuSetsItAndResetRaceTakesItOff()
        {
            Player player = PluginHost.LocalPlayer;
            // Tests share the one player, so the menu is brought back first in case an earlier
            // test left a race set.
            if (GameObject.Find("RaceSelectionMenu") == null) Run("resetrace");
            Assert.NotNull(GameObject.Find("RaceSelectionMenu"));

            Run("click FenrirButton");
            Run("click OkButton");
            // The choice is stored both in custom data and in the ZDO, and the Fenrir curse is
            // applied at the same moment.
            Assert.Equal("Fenrir", player.m_customData["Race"]);
            Assert.Equal("Fenrir", player.GetComponent<ZNetView>().GetZDO().GetString("RacesOfValheim_Race"));
            Assert.True(player.GetSEMan().HaveStatusEffect("SE_FenrirCurse".GetStableHashCode()));
            Assert.Null(GameObject.Find("RaceSelectionMenu"));

            // resetrace undoes all three: the custom-data key is removed, the curse comes off and
            // the menu returns.
            Run("resetrace");
            Assert.False(player.m_customData.ContainsKey("Race"));
            Assert.False(player.GetSEMan().HaveStatusEffect("SE_FenrirCurse".GetStableHashCode()));
            Assert.NotNull(GameObject.Find("RaceSelectionMenu"));
        }

        [Fact]
        public void ProgressionCommandsReportAndChangeTheState()
        {
            // After a reset the state reads 1, and each increase adds 1 to it.
            Run("resetprogression");
            Assert.Contains("State: 1", Run("checkprogression"));
            Run("increaseprogression");
            Assert.Equal(2, BossProgressionManager.GetCurrentProgressionState());
            Run("resetprogression");
            Assert.Equal(1, BossProgressionManager.GetCurrentProgressionState());
        }

        [Fact]
        public void MenuAndMessagesReadAsEnglishWithTheirArgumentsInPlace()
        {
            if (GameObject.Find("RaceSelectionMenu") == null) Run("resetrace");
            Assert.Equal("Choose your race", GameObject.Find("RaceSelectionMenu/SelectionPanel/Title").GetComponent<Text>().text);
            Assert.Equal("Fenrir", GameObject.Find("RaceSelectionMenu/SelectionPanel/FenrirButton").GetComponentInChildren<Text>().text);
            // The first reset clears any state left by earlier tests, so the second reset has
            // nothing to undo and prints the message with each argument filled in.
            Run("resetprogression");
            Assert.Contains("[hud] Nothing to reset. Last boss defeated: No bosses. Progression: 1/8.", Run("resetprogression"));
        }

        [Fact]
        public void EveryCommandRunsFromTheConsole()
        {
            // These commands run in turn against the shared state, so one that changes the player
            // (alfarhp, alfareitr) affects the commands run after it.
            foreach (string line in new[] { "dumpdverger", "dumpelder", "dumpgammel", "fenrirpack fill", "dumppotions",
                "listprefabs Wolf", "dumpanim Wolf", "evillaugh", "trolpose", "alfarstatus", "alfarreset",
                "alfareitr full", "alfarhp 20", "alfarprobe" })
            {
                string printed = Run(line);
                Assert.DoesNotContain("Unknown command", printed);
                Assert.DoesNotContain("Exception", printed);
                // Each command must print at least one character that is not whitespace, beyond
                // being recognised and not printing an exception.
                Assert.True(printed.Trim() != "", line + " printed nothing");
            }
        }

        [Fact]
        public void CommandsThatCheckTheirArgumentsSayHowToUseThem()
        {
            // Called with no argument, or with a prefab that does not exist, each command prints
            // its usage or a not-found message instead.
            Assert.Contains("Usage: listprefabs <substring>", Run("listprefabs"));
            Assert.Contains("dumpanim <prefab>", Run("dumpanim"));
            Assert.Contains("not found", Run("dumpdverger NoSuchPrefab"));
            Assert.Contains("alfareitr <number|full|0>", Run("alfareitr"));
            Assert.Contains("alfarhp <number>", Run("alfarhp"));
        }
    }
}
