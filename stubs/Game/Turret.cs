// Stand-in for the game's own assembly: Turret.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Turret : MonoBehaviour, Hoverable, Interactable
{
}
