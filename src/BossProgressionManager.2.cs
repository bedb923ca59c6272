/*
 * Turns boss kills into a progression state from 1 to 8, and gives a display name and a
 * localization token for each state. The world state comes from the boss global keys. The personal
 * mode flag and the personal state are kept as strings in the local player's m_customData.
 * GetCurrentProgressionState chooses the source: first the debug override, then the personal state
 * if personal mode is on, and otherwise the world.
 */
namespace RacesOfValheim;

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

/// <summary>
/// Implements the Boss-Based Progression System. Works for both the host and
/// multiplayer clients. Personal-bosses mode stores the state on the Player
/// instance instead, without relying on server synchronization.
/// </summary>
public static class BossProgressionManager
{
    // Vanilla boss killed keys.
    public const string Eikthyr = "defeated_eikthyr";
    public const string TheElder = "defeated_gdking";
    public const string Bonemass = "defeated_bonemass";
    public const string Moder = "defeated_dragon";
    public const string Yagluth = "defeated_goblinking";
    public const string TheQueen = "defeated_queen";

    // Fader killed key.
    public const string Fader = "defeated_fader";

    // Boss state range: 1 (none) to 8 (Fader).
    public const int MinState = 1;
    public const int MaxState = 8;

    /// <summary>
    /// Keys in the local player's m_customData. Their values are stored as strings: "true" or
    /// "false", and a decimal number.
    /// </summary>
    private const string PersonalStateKey = "RacesOfValheim_PersonalState";
    private const string PersonalModeKey = "RacesOfValheim_PersonalMode";

    /// <summary>
    /// States 2 to 8 map to boss tokens. Any other value, including 1 and out-of-range numbers,
    /// falls back to GetBossNameForState, which returns "No bosses". For example, 7 gives
    /// "$enemy_seekerqueen".
    /// </summary>
    public static string GetBossTokenForState(int state)
    {
        switch (state)
        {
            case 2: return "$enemy_eikthyr";
            case 3: return "$enemy_gdking";
            case 4: return "$enemy_bonemass";
            case 5: return "$enemy_dragon";
            case 6: return "$enemy_goblinking";
            case 7: return "$enemy_seekerqueen";
            case 8: return "$enemy_fader";
            default: return GetBossNameForState(state);
        }
    }

    public static string GetBossNameForState(int state)
    {
        switch (state)
        {
            case 2: return "Eikthyr";
            case 3: return "The Elder";
            case 4: return "Bonemass";
            case 5: return "Moder";
            case 6: return "Yagluth";
            case 7: return "The Queen";
            case 8: return "Fader";
            default: return "No bosses";
        }
    }

    /// <summary>
    /// Only the exact string "true" turns personal mode on. Without a local player the getter
    /// returns false and the setter does nothing.
    /// </summary>
    public static bool UsePersonalProgression
    {
        get
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return false;

            return player.m_customData.TryGetValue(PersonalModeKey, out string value)
                && value == "true";
        }
        set
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return;

            player.m_customData[PersonalModeKey] = value ? "true" : "false";
        }
    }

    /// <summary>
    /// A missing or unparsable value reads as MinState, and stored numbers are clamped on both read
    /// and write: "12" reads as 8 and "0" reads as 1.
    /// </summary>
    public static int PersonalState
    {
        get
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return MinState;

            if (player.m_customData.TryGetValue(PersonalStateKey, out string value)
                && int.TryParse(value, out int state))
            {
                return Mathf.Clamp(state, MinState, MaxState);
            }

            return MinState;
        }
        set
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return;

            player.m_customData[PersonalStateKey] = Mathf.Clamp(value, MinState, MaxState).ToString();
        }
    }

    /// <summary>
    /// Tells a stored state apart from the default of MinState that PersonalState returns when
    /// nothing is stored.
    /// </summary>
    public static bool HasPersonalState
    {
        get
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return false;

            return player.m_customData.ContainsKey(PersonalStateKey);
        }
    }

    /// <summary>
    /// Only the state is removed; the personal mode flag is left as it is.
    /// </summary>
    public static void ClearPersonalState()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_customData == null)
            return;

        player.m_customData.Remove(PersonalStateKey);
    }

    /// <summary>
    /// Keys are checked from the last boss down, so the highest boss killed wins whatever the kill
    /// order. With the Moder and Eikthyr keys set, the result is 5.
    /// </summary>
    public static int GetWorldProgressionState()
    {
        if (ZoneSystem.instance == null)
            return MinState;

        if (ZoneSystem.instance.GetGlobalKey(Fader)) return 8;
        if (ZoneSystem.instance.GetGlobalKey(TheQueen)) return 7;
        if (ZoneSystem.instance.GetGlobalKey(Yagluth)) return 6;
        if (ZoneSystem.instance.GetGlobalKey(Moder)) return 5;
        if (ZoneSystem.instance.GetGlobalKey(Bonemass)) return 4;
        if (ZoneSystem.instance.GetGlobalKey(TheElder)) return 3;
        if (ZoneSystem.instance.GetGlobalKey(Eikthyr)) return 2;
        return MinState;
    }

    public static int GetCurrentProgressionState()
    {
        // Any value other than -1 is returned as it is, without clamping.
        if (DebugState != -1)
            return DebugState;

        if (UsePersonalProgression)
            return PersonalState;

        return GetWorldProgressionState();
    }

    public static int DebugState = -1; // -1 = off, otherwise 1..8.

    /// <summary>
    /// Maps item prefab names to the state of the boss they belong to. For example, Wishbone gives
    /// 4, which GetBossNameForState names Bonemass.
    /// </summary>
    public static readonly Dictionary<string, int> BossDropStates = new Dictionary<string, int>
    {
        { "HardAntler", 2 },
        { "CryptKey", 3 },
        { "Wishbone", 4 },
        { "DragonTear", 5 },
        { "YagluthDrop", 6 },
        { "QueenDrop", 7 },
        { "FaderDrop", 8 }
    };
}
