// Stand-in for the game's own assembly: RandEventSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RandEventSystem : MonoBehaviour
{
}
