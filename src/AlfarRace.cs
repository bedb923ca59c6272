/*
 * Registers every Alfar asset group in a fixed sequence, status effects first, and tells whether
 * the local player's custom data has Race set to "Alfar"; with no local player or no Race entry
 * the answer is false.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AlfarRace
    {
        public static void CreateModAssets()
        {
            AlfarStatusEffects.Register();
            AlfarDrones.Register();
            AlfarConstructs.Register();
            AlfarSigil.Register();
            AlfarNexus.Register();
            AlfarChests.Register();
            AlfarLjosgard.Register();
            AlfarTowers.Register();
        }

        public static bool IsLocalAlfar()
        {
            var player = Player.m_localPlayer;
            return player != null && player.m_customData.TryGetValue("Race", out var race) && race == "Alfar";
        }
    }
}
