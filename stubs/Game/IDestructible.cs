// Stand-in for the game's own assembly: IDestructible.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface IDestructible
{
}
