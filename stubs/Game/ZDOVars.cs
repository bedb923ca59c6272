// Stand-in for the game's own assembly: ZDOVars (hashed ZDO keys).
using System;

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_debugFly = "DebugFly".GetStableHashCode();
}
