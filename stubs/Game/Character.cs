// Stand-in for the game's own assembly: Character.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
}
