// Stand-in for the BepInEx plugin loader: BepInDependency.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public sealed partial class BepInDependency : System.Attribute
    {
    }
}
