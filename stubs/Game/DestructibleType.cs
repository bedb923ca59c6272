// Stand-in for the game's own assembly: DestructibleType.
using System;

[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = Default | Tree | Character
}
