// Stand-in for the game's own assembly: Game.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Game : MonoBehaviour
{
}
