// Stand-in for the game's own assembly: Procreation (tamed creatures breeding offspring; nothing breeds here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
}
