/*
 * Cancels the Freezing status effect for an Aswid local player once progression state reaches 5.
 * It prefixes the SEMan.AddStatusEffect overload that takes a name hash. The owning character is
 * read from SEMan's m_character through Traverse. Returning false skips the original call, and
 * every other effect or character passes through.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Intercepta qualquer aplicação do status de Freezing aos Aswid a partir do State 5
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class AswidSEManPatch
    {
        public static bool Prefix(SEMan __instance, ref int nameHash)
        {
            Traverse traverse = Traverse.Create(__instance);
            Character character = traverse.Field<Character>("m_character").Value;

            if (character == Player.m_localPlayer && AswidRace.IsAswid())
            {
                int state = BossProgressionManager.GetCurrentProgressionState();
                var freezingHash = "Freezing".GetStableHashCode();

                if (state >= 5 && nameHash == freezingHash)
                {
                    return false; // Cancela a aplicação
                }
            }
            return true;
        }
    }
}
