// Stand-in for the game's own assembly: MineRock5.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
}
