// Stand-in for the game's own assembly: Smelter.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
}
