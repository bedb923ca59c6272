// Stand-in for the game's own assembly: MonsterAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
}
