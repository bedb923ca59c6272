// Stand-in for the game's own assembly: Piece.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
}
