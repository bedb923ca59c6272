// Stand-in for the game's own assembly: IProjectile (anything an attack launches and sets up).
using System;
using UnityEngine;

public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}
