// Stand-in for the game's own assembly: TreeLog.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TreeLog : MonoBehaviour, IDestructible
{
}
