// Stand-in for the game's own assembly: CraftingStation.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
}
