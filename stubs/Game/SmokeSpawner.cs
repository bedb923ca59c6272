// Stand-in for the game's own assembly: SmokeSpawner.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour
{
}
