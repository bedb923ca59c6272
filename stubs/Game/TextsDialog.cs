// Stand-in for the game's own assembly: TextsDialog, the window of texts the player has learnt. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TextsDialog : MonoBehaviour
{
    public void Setup(Player player)
    {
    }
}
