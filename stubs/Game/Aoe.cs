// Stand-in for the game's own assembly: Aoe.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Aoe : MonoBehaviour
{
}
