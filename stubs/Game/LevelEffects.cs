// Stand-in for the game's own assembly: LevelEffects.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LevelEffects : MonoBehaviour
{
}
