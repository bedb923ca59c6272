// Stand-in for the game's own assembly: RandomEvent (a raid and what it spawns).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}
