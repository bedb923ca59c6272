// Stand-in for the game's own assembly: SEMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SEMan
{
}
