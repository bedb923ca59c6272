// Stand-in for the game's own assembly: GroupElement, a radial menu element that opens a page of its own.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class GroupElement : RadialMenuElement
    {
        private IRadialConfig m_config;
        private IRadialConfig m_backConfig;

        // Shows the page's name and icon; choosing the element builds the page on the radial.
        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            m_config = config;
            m_backConfig = backConfig;
            Name = config != null ? config.LocalizedName : "";
            if (Icon != null && config != null)
            {
                Icon.sprite = config.Sprite;
            }
            Interact = () =>
            {
                if (m_config != null && radial != null)
                {
                    m_config.InitRadialConfig(radial);
                }
                return true;
            };
            CloseOnInteract = () => false;
        }
    }
}
