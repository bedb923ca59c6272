// Stand-in for the game's own assembly: SpawnArea.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnArea : MonoBehaviour
{
}
