// Stand-in for the game's own assembly: KeyHints.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class KeyHints : MonoBehaviour
{
}
