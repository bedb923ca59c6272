// Stand-in for the game's own assembly: Hud. Nothing is drawn; the bars are the fields the plugin reads.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public RectTransform m_staminaBar2Root;
    public RectTransform m_foodBarRoot;
    public GameObject[] m_requirementItems = new GameObject[0];

    private GuiBar m_mountStaminaBar;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            UpdateFood(player);
            UpdateStamina(player);
        }
    }

    private void UpdateFood(Player player)
    {
    }

    private void UpdateStamina(Player player)
    {
    }

    // Fills the requirement rows of the build menu for a piece; the stand-in has no rows to fill.
    public void SetupPieceInfo(Piece piece)
    {
    }

    public void StaminaBarEmptyFlash()
    {
    }

    // No radial menu is ever open in the stand-in.
    public static bool InRadial()
    {
        return false;
    }

    public static bool IsPieceSelectionVisible()
    {
        return false;
    }
}
