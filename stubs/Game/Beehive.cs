// Stand-in for the game's own assembly: Beehive.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
}
