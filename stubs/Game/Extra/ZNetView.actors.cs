// Stand-in for the game's own assembly: ZNetView members the actor stand-ins need (until the owner's are on main).
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public ZDO GetZDO()
    {
        return null;
    }

    public bool IsValid()
    {
        return false;
    }

    public bool IsOwner()
    {
        return true;
    }
}
