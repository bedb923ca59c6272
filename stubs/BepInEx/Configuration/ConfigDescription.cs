// Stand-in for the BepInEx plugin loader: ConfigDescription.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigDescription
    {
    }
}
