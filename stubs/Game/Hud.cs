// Stand-in for the game's own assembly: Hud.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
}
