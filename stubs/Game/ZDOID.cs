// Stand-in for the game's own assembly: ZDOID.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct ZDOID
{
}
