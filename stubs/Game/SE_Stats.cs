// Stand-in for the game's own assembly: SE_Stats.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Stats : StatusEffect
{
}
