// Stand-in for the game's own assembly: ValheimRadialConfig.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
    }
}
