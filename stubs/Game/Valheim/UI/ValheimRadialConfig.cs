// Stand-in for the game's own assembly: ValheimRadialConfig, the radial menu's main page. The stand-in has no
// emotes, so AddEmoteGroup adds nothing of its own.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => "";

        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            AddEmoteGroup(radial, elements);
            if (radial != null)
            {
                radial.ConstructRadial(elements);
            }
        }

        private void AddEmoteGroup(RadialBase radial, List<RadialMenuElement> elements)
        {
        }
    }
}
