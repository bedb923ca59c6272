// Stand-in for the game's own assembly: MineRock.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock : MonoBehaviour, IDestructible, Hoverable
{
}
