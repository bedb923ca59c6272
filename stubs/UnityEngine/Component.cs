// Stand-in for the Unity engine: Component (lives on a GameObject; lookups go through it).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [ThreadStatic]
        private static GameObject s_constructingFor;

        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = s_constructingFor;
            s_constructingFor = null;
        }

        // Makes a component of the given type on the GameObject, without running any lifecycle method.
        internal static Component CreateFor(GameObject go, Type type)
        {
            // An abstract or non-Component type throws here; Unity's AddComponent instead logs an
            // error and returns null.
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot add component of type " + type.FullName);
            }
            s_constructingFor = go;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                s_constructingFor = null;
            }
            c.m_gameObject = go;
            if (c is Transform t)
            {
                go.m_transform = t;
                go.m_components.Insert(0, t);
            }
            else
            {
                go.m_components.Add(c);
            }
            if (c is MonoBehaviour mb)
            {
                EngineHost.Register(mb);
            }
            return c;
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject != null ? m_gameObject.transform : null;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public string tag
        {
            get => m_gameObject.tag;
            set => m_gameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_gameObject.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_gameObject.GetComponentInParent(type, false);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    // Component searches through the tree.
    internal static class Lookup
    {
        public static void Children<T>(GameObject go, Type type, bool includeInactive, List<T> results, bool firstOnly)
        {
            if (go is null || go.m_destroyed)
            {
                return;
            }
            if (!includeInactive && !ActiveInTree(go))
            {
                return;
            }
            Walk(go, type, includeInactive, results, firstOnly);
        }

        // Active in the hierarchy; a prefab under the asset holder is active within its own tree, as an asset is.
        private static bool ActiveInTree(GameObject go)
        {
            for (Transform t = go.m_transform; t != null; t = t.m_parent)
            {
                if (t.gameObject.m_assetHolder)
                {
                    return true;
                }
                if (!t.gameObject.m_activeSelf)
                {
                    return false;
                }
            }
            return go.m_transform != null || go.m_activeSelf;
        }

        private static bool Walk<T>(GameObject go, Type type, bool includeInactive, List<T> results, bool firstOnly)
        {
            if (!includeInactive && !go.m_activeSelf)
            {
                return false;
            }
            foreach (Component c in go.m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                {
                    results.Add((T)(object)c);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            if (go.m_transform == null)
            {
                return false;
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                if (Walk(child.gameObject, type, includeInactive, results, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }

        public static void Parents<T>(GameObject go, Type type, bool includeInactive, List<T> results, bool firstOnly)
        {
            for (Transform t = go.m_transform; t != null; t = t.m_parent)
            {
                GameObject g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in g.m_components)
                {
                    if (!c.m_destroyed && type.IsInstanceOfType(c))
                    {
                        results.Add((T)(object)c);
                        if (firstOnly)
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
}
