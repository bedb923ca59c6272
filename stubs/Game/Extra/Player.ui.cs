// Stand-in for the game's own assembly: Player.m_localPlayer, declared by the ui helper until the owner's version lands.
public partial class Player
{
    public static Player m_localPlayer;
}
