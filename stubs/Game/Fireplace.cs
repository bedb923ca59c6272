// Stand-in for the game's own assembly: Fireplace.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fireplace : MonoBehaviour
{
}
