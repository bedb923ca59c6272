// Stand-in for the game's own assembly: InventoryGrid, the grid of slots showing an inventory. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    private void UpdateGui()
    {
    }
}
