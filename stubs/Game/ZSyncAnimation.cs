// Stand-in for the game's own assembly: ZSyncAnimation.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
}
