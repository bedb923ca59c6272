// Stand-in for the game's own assembly: MaterialMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MaterialMan : MonoBehaviour
{
}
