// Stand-in for the game's own assembly: IRadialConfig, a page of the radial menu.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial interface IRadialConfig
    {
        string LocalizedName { get; }

        Sprite Sprite { get; }

        // Builds the page's elements and hands them to the radial (RadialBase.ConstructRadial).
        void InitRadialConfig(RadialBase radial);
    }
}
