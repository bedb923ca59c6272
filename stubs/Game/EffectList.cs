// Stand-in for the game's own assembly: EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectList
{
}
