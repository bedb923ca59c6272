// Stand-in for the game's own assembly: CharacterDrop (what a creature drops when it dies).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (drop.m_onePerPlayer)
            {
                // One-per-player drops always give exactly 1 in this stub, unlike the game, which
                // gives one per player in the world.
                amount = 1;
            }
            if (amount > 0)
            {
                result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return result;
    }
}
