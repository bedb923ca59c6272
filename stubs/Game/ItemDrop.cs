// Stand-in for the game's own assembly: ItemDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
}
