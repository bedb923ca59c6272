// Stand-in for the BepInEx plugin loader: ConfigEntry<T>.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
    }
}
