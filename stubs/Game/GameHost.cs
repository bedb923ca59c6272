// Stand-in for the game's own assembly: GameHost, the host's entry to start and stop the stand-in world.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameHost
{
    private static GameObject s_main;

    // Creates the world's singletons on one GameObject: ZNet (with ZDOMan and ZRoutedRpc), ZNetScene, ObjectDB, ZoneSystem, EnvMan, Game.
    public static void StartWorld()
    {
        if (s_main != null)
        {
            return;
        }
        WorldGenerator.instance = new WorldGenerator();
        s_main = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(s_main);
        s_main.AddComponent<ZNet>();
        s_main.AddComponent<ZNetScene>();
        s_main.AddComponent<ObjectDB>();
        s_main.AddComponent<ZoneSystem>();
        s_main.AddComponent<EnvMan>();
        s_main.AddComponent<RandEventSystem>();
        s_main.AddComponent<Game>();
        ZoneSystem.instance.AddLocation("StartTemple", PlayerProfile.m_originalSpawnPoint);
    }

    // Destroys the singletons and forgets every ZDO and the lists of live pieces, stations and locations.
    public static void StopWorld()
    {
        if (s_main != null)
        {
            UnityEngine.Object.DestroyImmediate(s_main);
            s_main = null;
        }
        ZNet.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        RandEventSystem.instance = null;
        Game.instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        WorldGenerator.instance = null;
        Piece.ForgetAll();
        CraftingStation.ForgetAll();
        Location.ForgetAll();
    }
}
