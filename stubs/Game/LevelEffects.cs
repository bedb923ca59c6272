// Stand-in for the game's own assembly: LevelEffects (the look of each creature star level; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LevelEffects : MonoBehaviour
{
    [Serializable]
    public partial class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
}
