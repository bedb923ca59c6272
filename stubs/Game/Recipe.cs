// Stand-in for the game's own assembly: Recipe.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Recipe : ScriptableObject
{
}
