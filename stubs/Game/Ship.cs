// Stand-in for the game's own assembly: Ship.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ship : MonoBehaviour
{
}
