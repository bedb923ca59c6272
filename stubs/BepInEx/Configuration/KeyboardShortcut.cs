// Stand-in for the BepInEx plugin loader: KeyboardShortcut.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
    }
}
