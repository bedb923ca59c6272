// Stand-in for the game's own assembly: InventoryGrid.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
}
