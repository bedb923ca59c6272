// Stand-in for the Unity engine: MaterialPropertyBlock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        /// <summary>
        /// Holds only colours and floats, whereas Unity's block also takes vectors, textures,
        /// matrices and arrays.
        /// </summary>
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

        public bool isEmpty => m_colors.Count == 0 && m_floats.Count == 0;

        public void SetColor(string name, Color value) => m_colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;

        public void Clear()
        {
            m_colors.Clear();
            m_floats.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null)
            {
                return;
            }
            foreach (var kv in other.m_colors)
            {
                m_colors[kv.Key] = kv.Value;
            }
            foreach (var kv in other.m_floats)
            {
                m_floats[kv.Key] = kv.Value;
            }
        }
    }
}
