// Stand-in for the game's own assembly: Trader.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
}
