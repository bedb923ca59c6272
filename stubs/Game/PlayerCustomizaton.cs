// Stand-in for the game's own assembly: PlayerCustomizaton.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerCustomizaton : MonoBehaviour
{
}
