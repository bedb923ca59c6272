// Stand-in for the game's own assembly: WearNTear.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
}
