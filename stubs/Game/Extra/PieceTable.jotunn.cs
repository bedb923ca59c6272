// Stand-in for the game's own assembly: PieceTable members the Jotunn stand-in needs (until the owner's are on main).
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
