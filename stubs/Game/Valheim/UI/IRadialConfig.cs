// Stand-in for the game's own assembly: IRadialConfig.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial interface IRadialConfig
    {
    }
}
