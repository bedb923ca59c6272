// Stand-in for the game's own assembly: Vector2i (a pair of ints, used for inventory grid positions).
using System;

public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}
