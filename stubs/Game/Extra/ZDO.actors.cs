// Stand-in for the game's own assembly: ZDO members the actor stand-ins need (until the owner's are on main).
public partial class ZDO
{
    public ZDOID m_uid;
}
