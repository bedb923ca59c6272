// Stand-in for the game's own assembly: VisEquipment.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
}
