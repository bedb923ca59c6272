// Stand-in for the game's own assembly: Projectile.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
}
