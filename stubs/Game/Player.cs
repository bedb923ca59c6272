// Stand-in for the game's own assembly: Player.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
}
