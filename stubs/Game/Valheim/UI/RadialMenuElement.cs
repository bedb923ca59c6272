// Stand-in for the game's own assembly: RadialMenuElement, one element of the radial menu.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public partial class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; set; }

        // Runs when the element is chosen; answers whether the choice was handled.
        public Func<bool> Interact;

        // Answers whether the menu closes after the element is chosen.
        public Func<bool> CloseOnInteract;

        public Image Icon;
    }
}
