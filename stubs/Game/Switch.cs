// Stand-in for the game's own assembly: Switch.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
}
