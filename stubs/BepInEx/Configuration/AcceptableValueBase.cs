// Stand-in for the BepInEx plugin loader: AcceptableValueBase.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract partial class AcceptableValueBase
    {
    }
}
