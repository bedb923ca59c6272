// Stand-in for the game's own assembly: ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
}
