// Stand-in for the Unity engine: Material (a store of named colour/float/texture/vector properties and keywords).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        private HashSet<string> m_keywords = new HashSet<string>();
        private Dictionary<string, string> m_tags = new Dictionary<string, string>();
        private Shader m_shader;

        public Material(Shader shader)
        {
            m_shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            name = source.name;
            m_shader = source.m_shader;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get => m_shader;
            set => m_shader = value;
        }

        public int renderQueue { get; set; } = -1;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        // True if the property has a value on this material or its shader declares it.
        public bool HasProperty(string name)
        {
            // Also true for a name that was only set on this material, whereas Unity's HasProperty
            // asks the shader alone.
            return m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_textures.ContainsKey(name) || m_vectors.ContainsKey(name)
                || (m_shader != null && m_shader.m_properties.Contains(name));
        }

        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => m_colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : (m_vectors.TryGetValue(name, out Vector4 v) ? (Color)v : new Color(0f, 0f, 0f, 0f));
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));

        public void SetFloat(string name, float value) => m_floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));

        public void SetInt(string name, int value) => m_floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);

        public void SetVector(string name, Vector4 value) => m_vectors[name] = value;
        public Vector4 GetVector(string name) => m_vectors.TryGetValue(name, out Vector4 v) ? v : (m_colors.TryGetValue(name, out Color c) ? (Vector4)c : Vector4.zero);

        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>(m_textures.Keys);
            if (m_shader != null)
            {
                foreach (string p in m_shader.m_textureProperties)
                {
                    if (!names.Contains(p))
                    {
                        names.Add(p);
                    }
                }
            }
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => m_tags[tag] = val;
        /// <summary>
        /// Only tags set with SetOverrideTag are found, and searchFallbacks is ignored, whereas
        /// Unity's GetTag also reads the shader's own tags and, if asked, those of its fallback
        /// shaders.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => m_tags.TryGetValue(tag, out string val) ? val : "";
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_colors = new Dictionary<string, Color>(mat.m_colors);
            m_floats = new Dictionary<string, float>(mat.m_floats);
            m_textures = new Dictionary<string, Texture>(mat.m_textures);
            m_vectors = new Dictionary<string, Vector4>(mat.m_vectors);
            m_keywords = new HashSet<string>(mat.m_keywords);
            m_tags = new Dictionary<string, string>(mat.m_tags);
        }

        internal override void AfterShallowClone()
        {
            CopyPropertiesFromMaterial(this);
        }
    }
}
