// Stand-in for the game's own assembly: GameCamera.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
}
