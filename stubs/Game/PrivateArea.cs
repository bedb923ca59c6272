// Stand-in for the game's own assembly: PrivateArea (wards). The one local player may build everywhere.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return true;
    }
}
