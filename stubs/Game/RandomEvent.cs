// Stand-in for the game's own assembly: RandomEvent.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RandomEvent
{
}
