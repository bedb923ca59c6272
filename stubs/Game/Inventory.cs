// Stand-in for the game's own assembly: Inventory.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
}
