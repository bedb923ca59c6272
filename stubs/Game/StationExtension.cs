// Stand-in for the game's own assembly: StationExtension.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StationExtension : MonoBehaviour
{
}
