// Stand-in for the game's own assembly: Heightmap (its Biome flags).
using System;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 128,
        Mistlands = 256
    }
}
