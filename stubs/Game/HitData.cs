// Stand-in for the game's own assembly: HitData.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
}
