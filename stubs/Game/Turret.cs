// Stand-in for the game's own assembly: Turret (its targeting flags and ammunition; it does not aim or shoot here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Turret : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public struct AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public string m_name = "Turret";
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public bool m_targetEnemies = true;
    public bool m_returnAmmoOnDestroy = true;
    public ItemDrop m_defaultAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    public string GetHoverText()
    {
        return m_name;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
