// Stand-in for the BepInEx plugin loader: Logger.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public static partial class Logger
    {
    }
}
