// Stand-in for the Unity engine: Shader (found by name; declares the usual colour/texture properties).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, string> s_propertyNames = new Dictionary<int, string>();

        // The properties a material with this shader has (HasProperty answers from these and from set values).
        public readonly HashSet<string> m_properties = new HashSet<string>
        {
            "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic", "_BumpMap", "_Cutoff"
        };

        public readonly List<string> m_textureProperties = new List<string> { "_MainTex", "_BumpMap" };

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!s_byName.TryGetValue(name, out Shader s) || s == null)
            {
                s = new Shader { name = name };
                s_byName[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id = Animator.StringToHash(name);
            s_propertyNames[id] = name;
            return id;
        }

        internal static string NameOf(int id) => s_propertyNames.TryGetValue(id, out string n) ? n : id.ToString();
    }
}
