// Stand-in for the game's own assembly: Attack.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Attack
{
}
