// Stand-in for the game's own assembly: Tameable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tameable : MonoBehaviour, Interactable
{
}
