// Stand-in for the BepInEx plugin loader: ConfigDefinition.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition
    {
    }
}
