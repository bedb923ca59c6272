// Stand-in for the game's own assembly: Interactable.
using System;
using UnityEngine;

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
