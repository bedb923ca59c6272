// Stand-in for the game's own assembly: StoreGui.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StoreGui : MonoBehaviour
{
}
