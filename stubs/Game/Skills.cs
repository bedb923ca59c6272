// Stand-in for the game's own assembly: Skills.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
}
