// Stand-in for the game's own assembly: BuildUiPieceButton, one button of the build menu. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BuildUiPieceButton : MonoBehaviour
{
    private Piece m_piece;

    public void Setup(Piece pieceInfo)
    {
        m_piece = pieceInfo;
    }
}
