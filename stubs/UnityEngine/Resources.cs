// Stand-in for the Unity engine: Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        // Every live object of the type, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindLive<T>(typeof(T), true).ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindLive<Object>(type, true).ToArray();

        // A built-in resource by path, made once (a plain object of that type with that name).
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_builtin.TryGetValue(path, out Object o) || o == null || !(o is T))
            {
                o = (T)Activator.CreateInstance(typeof(T), true);
                o.name = path;
                s_builtin[path] = o;
            }
            return (T)o;
        }
    }
}
