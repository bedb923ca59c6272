// Stand-in for the game's own assembly: BaseAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
}
