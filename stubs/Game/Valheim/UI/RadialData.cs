// Stand-in for the game's own assembly: RadialData, the radial menu's templates (null until something loads them).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class RadialData : ScriptableObject
    {
        public static RadialData SO;

        public GroupElement GroupElement;
        public EmoteElement EmoteElement;
    }
}
