// Stand-in for the game's own assembly: SE_Wet.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Wet : SE_Stats
{
}
