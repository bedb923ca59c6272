// Stand-in for the game's own assembly: LightFlicker.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LightFlicker : MonoBehaviour
{
}
