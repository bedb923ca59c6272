// Stand-in for the BepInEx plugin loader: BepInPlugin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public sealed partial class BepInPlugin : System.Attribute
    {
    }
}
