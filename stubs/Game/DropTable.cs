// Stand-in for the game's own assembly: DropTable (weighted random drops).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        if (UnityEngine.Random.value > m_dropChance)
        {
            return new List<GameObject>();
        }
        return GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    }

    // Draws that many drops by weight; each drop adds its stack of the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> result = new List<GameObject>();
        List<DropData> pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData data in pool)
            {
                total += Mathf.Max(0f, data.m_weight);
            }
            float pick = UnityEngine.Random.Range(0f, total);
            int index = pool.Count - 1;
            for (int j = 0; j < pool.Count; j++)
            {
                pick -= Mathf.Max(0f, pool[j].m_weight);
                if (pick <= 0f)
                {
                    index = j;
                    break;
                }
            }
            DropData chosen = pool[index];
            int stack = Mathf.Max(1, UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1));
            for (int k = 0; k < stack; k++)
            {
                if (chosen.m_item != null)
                {
                    result.Add(chosen.m_item);
                }
            }
            if (m_oneOfEach)
            {
                pool.RemoveAt(index);
            }
        }
        return result;
    }

    // Places the drops around a point.
    internal static void Spawn(List<GameObject> drops, Vector3 position)
    {
        foreach (GameObject prefab in drops)
        {
            Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.5f;
            offset.y = Mathf.Abs(offset.y) + 0.5f;
            UnityEngine.Object.Instantiate(prefab, position + offset, Quaternion.identity);
        }
    }
}
