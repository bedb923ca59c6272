// Stand-in for the game's own assembly: RadialBase.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public partial class RadialBase : MonoBehaviour
    {
    }
}
