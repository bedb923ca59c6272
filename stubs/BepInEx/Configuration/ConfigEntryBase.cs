// Stand-in for the BepInEx plugin loader: ConfigEntryBase.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
    }
}
