// Stand-in for the Unity engine: calling lifecycle methods by name (private ones too), activation and destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        // The most derived parameterless instance method of that name, public or not.
        public static MethodInfo Find(Type type, string name)
        {
            var key = (type, name);
            if (s_methods.TryGetValue(key, out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            s_methods[key] = found;
            return found;
        }

        // Calls the method if the object has it; exceptions are logged, as the engine does.
        public static void Call(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(target, null);
                // Any method called this way that returns an IEnumerator is started as a
                // coroutine, although Unity never runs Awake or OnEnable as coroutines.
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb)
                {
                    EngineHost.StartCoroutine(mb, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
            }
        }

        public static void LogException(Exception e)
        {
            EngineHost.ExceptionCount++;
            Debug.LogException(e);
        }

        // Awake (once) then OnEnable, for a component on an active GameObject.
        public static void Awaken(Component c)
        {
            if (c is MonoBehaviour mb && !mb.m_destroyed)
            {
                if (!mb.m_awoken)
                {
                    mb.m_awoken = true;
                    Call(mb, "Awake");
                }
                if (!mb.m_destroyed && mb.m_enabled && mb.gameObject.activeInHierarchy)
                {
                    Call(mb, "OnEnable");
                }
            }
        }

        // Runs Awake/OnEnable over a freshly made tree (clone) if it is active.
        public static void ActivateTree(GameObject root)
        {
            if (root.activeInHierarchy)
            {
                PropagateActive(root, true);
            }
        }

        // The GameObject's activeInHierarchy changed: enable or disable everything under it that follows it.
        public static void PropagateActive(GameObject go, bool active)
        {
            if (go.m_destroyed)
            {
                return;
            }
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed)
                {
                    continue;
                }
                if (active)
                {
                    if (go.activeInHierarchy)
                    {
                        Awaken(mb);
                    }
                }
                else if (mb.m_awoken && mb.m_enabled)
                {
                    Call(mb, "OnDisable");
                }
            }
            if (!active)
            {
                EngineHost.StopCoroutinesOn(go);
            }
            if (go.m_transform == null)
            {
                return;
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                {
                    PropagateActive(child.gameObject, active);
                }
            }
        }

        public static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed)
            {
                return;
            }
            if (go.activeInHierarchy)
            {
                PropagateActive(go, false);
            }
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed)
                    {
                        Call(mb, "OnDestroy");
                    }
                }
            }
            Transform t = go.m_transform;
            if (t != null && t.m_parent != null)
            {
                t.m_parent.m_children.Remove(t);
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components)
                {
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
        }

        public static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.m_awoken)
            {
                if (mb.m_enabled && mb.gameObject.activeInHierarchy)
                {
                    Call(mb, "OnDisable");
                }
                Call(mb, "OnDestroy");
            }
            c.gameObject?.m_components.Remove(c);
            c.MarkDestroyed();
        }

        public static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            if (go.m_transform == null)
            {
                return;
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                Collect(child.gameObject, into);
            }
        }
    }
}
