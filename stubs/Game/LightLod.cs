// Stand-in for the game's own assembly: LightLod.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LightLod : MonoBehaviour
{
}
