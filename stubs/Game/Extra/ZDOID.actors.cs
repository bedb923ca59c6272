// Stand-in for the game's own assembly: ZDOID members the actor stand-ins need (until the owner's are on main).
public partial struct ZDOID
{
    public static readonly ZDOID None = default(ZDOID);
}
