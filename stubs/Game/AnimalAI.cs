// Stand-in for the game's own assembly: AnimalAI (the brain of a shy animal).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class AnimalAI : BaseAI
{
}
