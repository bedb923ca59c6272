// Stand-in for the game's own assembly: WorldGenerator. The world is flat land a little above the water.
using System;
using UnityEngine;

public partial class WorldGenerator
{
    internal const float FlatHeight = 32f;

    public static WorldGenerator instance;

    public float GetHeight(float wx, float wy)
    {
        return FlatHeight;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return Heightmap.Biome.Meadows;
    }
}
