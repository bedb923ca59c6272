// Stand-in for the game's own assembly: TreeBase.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TreeBase : MonoBehaviour, IDestructible
{
}
