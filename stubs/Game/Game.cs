// Stand-in for the game's own assembly: Game (the running session and its player profile).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;

    public static float m_localDamgeTakenRate = 1f;
    public static float m_skillReductionRate = 1f;

    private PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}
