// Stand-in for the game's own assembly: EffectArea (a zone such as heat or fire).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        Burning = 4
    }

    public Type m_type;
}
