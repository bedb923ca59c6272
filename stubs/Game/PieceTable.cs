// Stand-in for the game's own assembly: PieceTable (the pieces a build tool offers).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
