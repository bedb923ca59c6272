// Stand-in for the game's own assembly: ZNetScene members the Jotunn stand-in needs (until the owner's are on main).
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}
