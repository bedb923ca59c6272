// Stand-in for the game's own assembly: Fermenter.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
}
