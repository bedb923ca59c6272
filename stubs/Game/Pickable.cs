// Stand-in for the game's own assembly: Pickable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
}
