// Stand-in for the game's own assembly: InventoryGui.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
}
