// Stand-in for the game's own assembly: SpawnSystem (its spawn entries; nothing spawns by itself here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
    }
}
