// Stand-in for the game's own assembly: WeakSpot (a body part with its own damage modifiers).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}
