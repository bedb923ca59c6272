// Stand-in for the game's own assembly: FejdStartup, the start menu with its character preview.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    // The character shown in the preview; none in the stand-in until one is set here.
    private GameObject m_playerInstance;
    private string m_selectedProfile;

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

    private void SetSelectedProfile(string name)
    {
        m_selectedProfile = name;
        SetupCharacterPreview();
    }

    private void SetupCharacterPreview()
    {
    }

    private Player GetPreviewPlayer()
    {
        return m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;
    }
}
