// Stand-in for the game's own assembly: SE_Wet (the "Wet" status effect).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Wet : SE_Stats
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
    }
}
