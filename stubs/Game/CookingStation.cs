// Stand-in for the game's own assembly: CookingStation.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
}
