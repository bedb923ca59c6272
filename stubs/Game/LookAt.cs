// Stand-in for the game's own assembly: LookAt.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LookAt : MonoBehaviour
{
}
