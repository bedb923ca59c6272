// Stand-in for the game's own assembly: EmoteElement, the radial menu element of one emote.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class EmoteElement : RadialMenuElement
    {
    }
}
