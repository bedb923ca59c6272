// Stand-in for the game's own assembly: StaticTarget.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StaticTarget : MonoBehaviour
{
}
