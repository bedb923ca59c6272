// The host's part, as the game and BepInEx do it: loads the plugin, starts the stand-in game and its UI, brings the
// game's content up, spawns the local player, and turns typed lines into console commands, keys and clicks.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim.Host
{
    public static class PluginHost
    {
        public static BaseUnityPlugin Plugin { get; private set; }

        public static Player LocalPlayer { get; private set; }

        // Starts everything from scratch; the config folder is made under dataFolder.
        public static void Start(string dataFolder)
        {
            EngineHost.Reset();
            GameHost.StopWorld();
            Paths.ConfigPath = Path.Combine(dataFolder, "BepInEx", "config");

            // As BepInEx does: the [BepInPlugin] class of the plugin's DLL on a GameObject of its own.
            string pluginDll = Path.Combine(AppContext.BaseDirectory, "RacesOfValheim.dll");
            Assembly assembly = Assembly.LoadFrom(pluginDll);
            Type pluginType = assembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // A start in the same process begins without the patches of an earlier one.
            string guid = pluginType.GetCustomAttribute<BepInPlugin>().GUID;
            new Harmony(guid).UnpatchAll(guid);
            LocalizationManager.LoadTranslationsFrom(Path.GetDirectoryName(pluginDll));
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);

            // Then the world and its UI, so the plugin's patches on their Awake/Start run.
            GameHost.StartWorld();
            var ui = new GameObject("_GameUI");
            ui.AddComponent<Console>();
            ui.AddComponent<Chat>();
            ui.AddComponent<MessageHud>();
            ui.AddComponent<Hud>();
            ui.AddComponent<StoreGui>();
            ui.AddComponent<InventoryGui>();
            ui.AddComponent<KeyHints>();
            ui.AddComponent<GameCamera>();

            // The game's content is ready: the vanilla prefabs, then Jotunn's event.
            GameHost.LoadVanillaContent();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            EngineHost.Step();

            LocalPlayer = SpawnLocalPlayer();
            EngineHost.Step();
        }

        // As the game does: a copy of its player prefab, spawned as the local player on the ground at the start point.
        public static Player SpawnLocalPlayer()
        {
            return Game.instance.SpawnPlayer(PlayerProfile.m_originalSpawnPoint);
        }

        // One typed line: `key <KeyCode>`, `click <name>`, `frames <n>`, or a console command.
        public static void RunLine(string line)
        {
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            switch (words[0])
            {
                case "key" when words.Length == 2:
                    EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    EngineHost.Step();
                    EngineHost.ReleaseKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    break;
                case "click" when words.Length == 2:
                    if (!EngineHost.Click(words[1])) System.Console.WriteLine("[host] No active button named " + words[1]);
                    break;
                case "frames" when words.Length == 2:
                    EngineHost.Step(int.Parse(words[1]));
                    break;
                default:
                    Terminal.RunLine(line);
                    break;
            }
            EngineHost.Step();
        }
    }
}
