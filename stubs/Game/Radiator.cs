// Stand-in for the game's own assembly: Radiator.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Radiator : MonoBehaviour
{
}
