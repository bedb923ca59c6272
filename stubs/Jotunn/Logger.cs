// Stand-in for the Jotunn mod library: Logger.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static partial class Logger
    {
    }
}
