// Stand-in for the game's own assembly: Container.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
}
