using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim.Tests
{
    // Starts the stand-in world afresh with one local player, spawned by the game from its player prefab, the plugin's
    // patches applied as in the game (under the plugin's own id, so a later host start replaces them).
    internal static class TestWorld
    {
        private static bool patched;

        public static Player Start()
        {
            if (!patched)
            {
                new Harmony(RacesOfValheim.PluginGUID).PatchAll(typeof(ModText).Assembly);
                patched = true;
            }
            EngineHost.Reset();
            GameHost.StopWorld();
            GameHost.StartWorld();
            return Game.instance.SpawnPlayer(Vector3.zero);
        }
    }
}
