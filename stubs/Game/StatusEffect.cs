// Stand-in for the game's own assembly: StatusEffect.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
}
