// Stand-in for the Unity engine: deep copy of a GameObject tree for Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Copies every GameObject and component of a tree. Component fields are copied shallowly, except that
    // references to objects inside the copied tree are remapped to their copies; arrays and List<T> are copied
    // (with remapping), and events are made anew without their run-time listeners, while delegates, [NonSerialized]
    // and readonly fields and other collections keep the value the new component's constructor gave them. Nothing
    // runs here; the caller runs Awake afterwards.
    internal static class Cloning
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static GameObject CloneTree(GameObject sourceRoot, Dictionary<Object, Object> map)
        {
            var sources = new List<GameObject>();
            Lifecycle.Collect(sourceRoot, sources);
            var pairs = new List<KeyValuePair<Component, Component>>();
            foreach (GameObject src in sources)
            {
                var dst = new GameObject(src.name, true);
                dst.layer = src.layer;
                dst.tag = src.tag;
                dst.m_activeSelf = src.m_activeSelf;
                map[src] = dst;
                foreach (Component sc in src.m_components)
                {
                    if (sc.m_destroyed)
                    {
                        continue;
                    }
                    Component dc = Component.CreateFor(dst, sc.GetType());
                    map[sc] = dc;
                    pairs.Add(new KeyValuePair<Component, Component>(sc, dc));
                }
            }
            foreach (GameObject src in sources)
            {
                Transform st = src.m_transform;
                var dt = (Transform)map[st];
                dt.m_localPosition = st.m_localPosition;
                dt.m_localRotation = st.m_localRotation;
                dt.m_localScale = st.m_localScale;
                if (!ReferenceEquals(src, sourceRoot) && st.m_parent != null)
                {
                    var dp = (Transform)map[st.m_parent];
                    dt.m_parent = dp;
                    dp.m_children.Add(dt);
                }
            }
            foreach (var pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, map);
            }
            return (GameObject)map[sourceRoot];
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fields))
            {
                return fields;
            }
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(Transform) || t == typeof(MonoBehaviour))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_fields[type] = fields;
            return fields;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                object value = f.GetValue(src);
                if (TryCopyValue(value, f.FieldType, map, out object copy))
                {
                    f.SetValue(dst, copy);
                }
            }
        }

        private static bool TryCopyValue(object value, Type fieldType, Dictionary<Object, Object> map, out object copy, int depth = 0)
        {
            copy = value;
            if (value is null)
            {
                return true;
            }
            if (value is Object o)
            {
                if (map.TryGetValue(o, out Object mapped))
                {
                    copy = mapped;
                }
                return true;
            }
            if (value is Events.UnityEventBase)
            {
                // A copy gets its own event; listeners added at run time are not carried over.
                copy = Activator.CreateInstance(value.GetType());
                return true;
            }
            if (value is Array array)
            {
                var clone = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < clone.Length; i++)
                    {
                        clone.SetValue(CopyElement(clone.GetValue(i), map, depth), i);
                    }
                }
                copy = clone;
                return true;
            }
            Type vt = value.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object e in (IList)value)
                {
                    list.Add(CopyElement(e, map, depth));
                }
                copy = list;
                return true;
            }
            if (value is IEnumerable && !(value is string))
            {
                // Dictionaries, sets and the like: the new component keeps its own.
                return false;
            }
            if (vt.IsClass && vt.IsSerializable && !(value is string) && depth < MaxDepth)
            {
                // A serializable plain class is copied with its contents, as the engine does, so a
                // clone never shares it with its source.
                copy = s_memberwiseClone.Invoke(value, null);
                foreach (FieldInfo f in vt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (TryCopyValue(f.GetValue(value), f.FieldType, map, out object inner, depth + 1)) f.SetValue(copy, inner);
                }
            }
            return true;
        }

        private const int MaxDepth = 10;

        private static readonly MethodInfo s_memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object CopyElement(object element, Dictionary<Object, Object> map, int depth)
        {
            if (element is Object eo) return map.TryGetValue(eo, out Object me) ? me : eo;
            return TryCopyValue(element, element?.GetType() ?? typeof(object), map, out object copy, depth + 1) ? copy : element;
        }
    }
}
