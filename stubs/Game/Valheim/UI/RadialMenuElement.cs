// Stand-in for the game's own assembly: RadialMenuElement.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class RadialMenuElement : MonoBehaviour
    {
    }
}
