// Stand-in for the game's own assembly: BuildUiPieceButton.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BuildUiPieceButton : MonoBehaviour
{
}
