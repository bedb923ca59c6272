/*
 * Maps a progression state from 1 to 8 onto boss name tokens and plain names, and works out the
 * current state from a debug override, the local player's saved values, or the world's global
 * keys. The personal mode flag and the personal state are strings in the local player's
 * m_customData. Without a local player, reads return defaults and writes are dropped.
 * GetCurrentProgressionState is the one place that picks the source.
 */
using UnityEngine;

namespace RacesOfValheim
{
    public static class BossProgressionManager
    {
        // Boss global key constants
        public const string Eikthyr    = "defeated_eikthyr";
        public const string TheElder   = "defeated_gdking";
        public const string Bonemass   = "defeated_bonemass";
        public const string Moder      = "defeated_dragon";
        public const string Yagluth    = "defeated_goblinking";
        public const string TheQueen   = "defeated_queen";
        public const string Fader      = "defeated_fader";

        /// <summary>
        /// State 1 means no boss beaten; each later boss adds one, up to 8.
        /// </summary>
        public const int MinState = 1;
        public const int MaxState = 8;
        /// <summary>Named progression states.</summary>
        public static class ProgressionState
        {
            public const int Queen = 7;
        }

        private const string PersonalStateKey  = "RacesOfValheim_PersonalState";
        private const string PersonalModeKey   = "RacesOfValheim_PersonalMode";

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
                // States outside 2 to 8, including 1, fall through to the plain name, so state 1
                // gives "No bosses" and not a token.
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
        
        // Personal vs World toggle
        public static bool UsePersonalProgression
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null || player.m_customData == null)
                    return false;
                
                string val;
                // Only the exact string "true" turns personal mode on; a missing key, "True" or
                // any other value leaves it off.
                return player.m_customData.TryGetValue(PersonalModeKey, out val) && val == "true";
            }
            set
            {
                var player = Player.m_localPlayer;
                if (player == null || player.m_customData == null)
                    return;
                
                // Written as a string because m_customData maps strings to strings.
                player.m_customData[PersonalModeKey] = value ? "true" : "false";
            }
        }
        
        // Personal state (stored on player)
        public static int PersonalState
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null || player.m_customData == null)
                    return MinState;
                
                string val;
                if (player.m_customData.TryGetValue(PersonalStateKey, out val))
                {
                    int state;
                    // For example a stored "12" reads as 8 and "0" as 1; a value that does not
                    // parse reads as 1.
                    if (int.TryParse(val, out state))
                        return Mathf.Clamp(state, MinState, MaxState);
                }
                return MinState;
            }
            set
            {
                var player = Player.m_localPlayer;
                if (player == null || player.m_customData == null)
                    return;
                
                // Clamped on write as well, so a value of 0 is stored as "1".
                player.m_customData[PersonalStateKey] = Mathf.Clamp(value, MinState, MaxState).ToString();
            }
        }
        
        public static bool HasPersonalState
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null || player.m_customData == null)
                    return false;
                // True even when the stored value does not parse, so a state that was set apart
                // from one that never was.
                return player.m_customData.ContainsKey(PersonalStateKey);
            }
        }
        
        public static void ClearPersonalState()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
                return;
            // Only the state is removed; the mode flag stays.
            player.m_customData.Remove(PersonalStateKey);
        }
        
        // World progression (derived from global keys)
        public static int GetWorldProgressionState()
        {
            if (ZoneSystem.instance == null)
                return MinState;
            
            // Checked from the last boss down, so the highest one beaten wins: with only the
            // Bonemass and Eikthyr keys set the result is 4, whatever order they were earned in.
            if (ZoneSystem.instance.GetGlobalKey(Fader))      return 8;
            if (ZoneSystem.instance.GetGlobalKey(TheQueen))   return 7;
            if (ZoneSystem.instance.GetGlobalKey(Yagluth))    return 6;
            if (ZoneSystem.instance.GetGlobalKey(Moder))      return 5;
            if (ZoneSystem.instance.GetGlobalKey(Bonemass))   return 4;
            if (ZoneSystem.instance.GetGlobalKey(TheElder))   return 3;
            if (ZoneSystem.instance.GetGlobalKey(Eikthyr))    return 2;
            
            return MinState;
        }
        
        public static int GetCurrentProgressionState()
        {
            // Any value other than -1 is returned unclamped, so 0 or 20 would pass straight
            // through.
            if (DebugState != -1) return DebugState;
            return UsePersonalProgression ? PersonalState : GetWorldProgressionState();
        }

        /// <summary>
        /// -1 means no override.
        /// </summary>
        public static int DebugState = -1;        

        // Boss drop item to the progression state it stands for
        public static readonly System.Collections.Generic.Dictionary<string, int> BossDropStates = new System.Collections.Generic.Dictionary<string, int>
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
}
