// Stand-in for the game's own assembly: RadialBase, the radial menu. Holds the elements of the page shown.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class RadialBase : MonoBehaviour
    {
        private readonly List<RadialMenuElement> m_elements = new List<RadialMenuElement>();

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            m_elements.Clear();
            if (elements != null)
            {
                m_elements.AddRange(elements);
            }
        }
    }
}
