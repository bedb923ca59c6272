// Stand-in for the game's own assembly: Location.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
}
