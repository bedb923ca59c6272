// Stand-in for the game's own assembly: SmokeSpawner (nothing blocks its smoke here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour
{
    public bool IsBlocked()
    {
        return false;
    }
}
