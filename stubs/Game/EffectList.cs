// Stand-in for the game's own assembly: EffectList (visual/sound effects spawned together; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns a copy of each enabled prefab at the position (under the parent when one is given).
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerID = default(ZDOID))
    {
        List<GameObject> created = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return created.ToArray();
        }
        foreach (EffectData data in m_effectPrefabs)
        {
            if (!data.m_enabled || data.m_prefab == null || (data.m_variant >= 0 && variant >= 0 && data.m_variant != variant))
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent);
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}
