// Stand-in for the game's own assembly: HoverText.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HoverText : MonoBehaviour, Hoverable
{
}
