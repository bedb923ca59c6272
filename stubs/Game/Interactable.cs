// Stand-in for the game's own assembly: Interactable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface Interactable
{
}
