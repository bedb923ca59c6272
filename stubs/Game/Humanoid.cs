// Stand-in for the game's own assembly: Humanoid.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
}
