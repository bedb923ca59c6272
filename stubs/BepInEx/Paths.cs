// Stand-in for the BepInEx plugin loader: Paths.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public static partial class Paths
    {
    }
}
