// Stand-in for the game's own assembly: Hoverable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface Hoverable
{
}
