// Stand-in for the Unity engine: Object (identity, name, == null for destroyed objects, Instantiate, Destroy, Find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        // Every live object in creation order (destroyed ones are swept out now and then).
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;
        private static int s_destroyedSinceSweep;

        internal bool m_destroyed;
        private int m_instanceId;
        private string m_objectName = "";

        public Object()
        {
            Register();
        }

        private void Register()
        {
            m_instanceId = ++s_nextId;
            m_destroyed = false;
            s_live.Add(this);
        }

        public virtual string name
        {
            get => m_objectName;
            set => m_objectName = value ?? "";
        }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other)
        {
            if (other is null)
            {
                return m_destroyed;
            }
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() => m_instanceId;

        private static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        internal void MarkDestroyed()
        {
            if (m_destroyed)
            {
                return;
            }
            m_destroyed = true;
            s_destroyedSinceSweep++;
            if (s_destroyedSinceSweep > 1024 && s_destroyedSinceSweep > s_live.Count / 2)
            {
                s_live.RemoveAll(o => o.m_destroyed);
                s_destroyedSinceSweep = 0;
            }
        }

        internal static void ClearRegistry()
        {
            s_live.Clear();
            s_destroyedSinceSweep = 0;
        }

        // ---- Instantiate ----

        public static Object Instantiate(Object original)
        {
            return CloneObject(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return CloneObject(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return CloneObject(original, parent, instantiateInWorldSpace, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return CloneObject(original, null, false, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return CloneObject(original, parent, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneObject(original, parent, worldPositionStays, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, true, position, rotation);
        }

        // Called on a shallow copy of a non-GameObject object right after it is made.
        internal virtual void AfterShallowClone()
        {
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceRoot = null;
            if (original is GameObject g)
            {
                sourceRoot = g;
            }
            else if (original is Component c)
            {
                sourceRoot = c.gameObject;
            }
            if (sourceRoot is null)
            {
                // MemberwiseClone shares every reference-type field, such as a list or array, with
                // the original unless AfterShallowClone replaces it. Unity gives the clone its own
                // copies of serialized data.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.m_objectName = original.name + "(Clone)";
                copy.AfterShallowClone();
                if (copy is ScriptableObject so)
                {
                    Lifecycle.Call(so, "Awake");
                    Lifecycle.Call(so, "OnEnable");
                }
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            GameObject root = Cloning.CloneTree(sourceRoot, map);
            root.name = sourceRoot.name + "(Clone)";
            Transform rt = root.transform;
            Transform st = sourceRoot.transform;
            rt.m_localPosition = st.position;
            rt.m_localRotation = st.rotation;
            rt.m_localScale = st.localScale;
            if (setPose)
            {
                if (parent != null)
                {
                    rt.SetParentInternal(parent, false, false);
                }
                rt.position = position;
                rt.rotation = rotation;
            }
            else if (parent != null)
            {
                if (!worldPositionStays)
                {
                    rt.m_localPosition = st.localPosition;
                    rt.m_localRotation = st.localRotation;
                }
                rt.SetParentInternal(parent, worldPositionStays, false);
            }
            Lifecycle.ActivateTree(root);
            return map[original];
        }

        // ---- Destroy ----

        // As in the engine, the object goes after the frame's updates; until then it is still there.
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            EngineHost.ScheduleDestroy(obj, t > 0f ? Time.time + t : 0.0);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                Lifecycle.DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component comp)
            {
                Lifecycle.DestroyComponent(comp);
            }
            else
            {
                if (obj is ScriptableObject)
                {
                    Lifecycle.Call(obj, "OnDisable");
                    Lifecycle.Call(obj, "OnDestroy");
                }
                obj.MarkDestroyed();
            }
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here. Unity refuses to destroy an asset unless it
            // is true.
            DestroyImmediate(obj);
        }

        /// <summary>
        /// The empty body means this stub does nothing. Unity moves the target's root object to a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // ---- Finding ----

        internal static List<T> FindLive<T>(Type type, bool includeInactive)
        {
            var result = new List<T>();
            foreach (Object o in s_live.ToArray())
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o))
                {
                    continue;
                }
                if (!includeInactive)
                {
                    if (o is GameObject go && !go.activeInHierarchy)
                    {
                        continue;
                    }
                    if (o is Component c && !c.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                }
                result.Add((T)(object)o);
            }
            return result;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindLive<T>(typeof(T), false).ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindLive<T>(typeof(T), includeInactive).ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindLive<Object>(type, false).ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindLive<Object>(type, includeInactive).ToArray();

        /// <summary>
        /// sortMode is ignored in this stub, so the objects always come in s_live's creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindLive<T>(typeof(T), false).ToArray();

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindLive<T>(typeof(T), false);
            return all.Count > 0 ? all[0] : null;
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            var all = FindLive<T>(typeof(T), includeInactive);
            return all.Count > 0 ? all[0] : null;
        }
    }

    internal sealed class ReferenceComparer : IEqualityComparer<Object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();

        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);

        public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}
