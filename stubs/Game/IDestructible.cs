// Stand-in for the game's own assembly: IDestructible.
using System;
using UnityEngine;

public partial interface IDestructible
{
    void Damage(HitData hit)
    {
    }
}
