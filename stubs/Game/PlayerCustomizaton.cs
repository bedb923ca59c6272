// Stand-in for the game's own assembly: PlayerCustomizaton (the hair/beard picker, also the barber's).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerCustomizaton : MonoBehaviour
{
    private static bool s_barberGuiVisible;

    public TMPro.TMP_Text m_selectedHair;
    public TMPro.TMP_Text m_selectedBeard;
    public RectTransform m_beardPanel;
    public GameObject m_barberGui;

    public static bool IsBarberGuiVisible()
    {
        return s_barberGuiVisible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBarberGui()
    {
        s_barberGuiVisible = true;
    }

    public void HideBarberGui()
    {
        s_barberGuiVisible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    /// <summary>
    /// Empty here, as are OnHairRight and both beard handlers, so the look never changes; the
    /// game's buttons step through the styles.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHairLeft()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHairRight()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBeardLeft()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBeardRight()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCancel()
    {
        HideBarberGui();
    }
}
