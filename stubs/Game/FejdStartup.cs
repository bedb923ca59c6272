// Stand-in for the game's own assembly: FejdStartup.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
}
