// Stand-in for the game's own assembly: Destructible.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Destructible : MonoBehaviour, IDestructible
{
}
