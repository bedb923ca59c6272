// Stand-in for the BepInEx plugin loader: ConfigFile.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
    }
}
