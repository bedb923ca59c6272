// Stand-in for the Unity engine: the frame loop the host drives (Step), key presses and clicks from the host.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float FrameSeconds = 0.02f;

        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        private static readonly List<KeyValuePair<Object, double>> s_pendingDestroys = new List<KeyValuePair<Object, double>>();
        private static double s_time;
        private static double s_unscaledTime;

        // How many exceptions the lifecycle methods, coroutines and invokes threw (they are logged, not rethrown).
        public static int ExceptionCount { get; internal set; }

        private enum Phase
        {
            Fixed,
            Update,
            EndOfFrame
        }

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public float Repeat;
            public bool Cancelled;
        }

        internal static void Register(MonoBehaviour mb)
        {
            s_behaviours.Add(mb);
        }

        // One frame: time advances by 0.02 s, then Start (pending), FixedUpdate, Update, invokes, coroutines,
        // LateUpdate, end-of-frame coroutines, then the objects destroyed this frame and the timed destroys that are due.
        public static void Step()
        {
            double dt = FrameSeconds;
            s_time += dt;
            s_unscaledTime += FrameSeconds;
            Time.frameCount++;
            // Every frame lasts exactly 0.02 s here, so deltaTime is fixed; in Unity it is the
            // measured time of the last frame, scaled by Time.timeScale.
            Time.deltaTime = (float)dt;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.time = (float)s_time;
            Time.fixedTime = (float)s_time;
            Time.unscaledTime = (float)s_unscaledTime;
            Input.BeginFrame();

            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] snapshot = s_behaviours.ToArray();
            foreach (MonoBehaviour b in snapshot)
            {
                if (!b.m_started && Runs(b))
                {
                    b.m_started = true;
                    Lifecycle.Call(b, "Start");
                }
            }
            // FixedUpdate runs exactly once per frame here; Unity runs it once for each whole
            // fixed step that has passed, which can be zero or several in one frame.
            RunAll(snapshot, "FixedUpdate");
            RunCoroutines(Phase.Fixed);
            RunAll(snapshot, "Update");
            RunInvokes();
            RunCoroutines(Phase.Update);
            RunAll(snapshot, "LateUpdate");
            RunCoroutines(Phase.EndOfFrame);
            RunPendingDestroys();
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        // The key is down from the next frame on: GetKeyDown is true in that frame, GetKey while held.
        public static void PressKey(KeyCode key) => Input.Press(key);

        // The key goes up in the next frame (GetKeyUp true in that frame).
        public static void ReleaseKey(KeyCode key) => Input.Release(key);

        // The mouse wheel turns by the amount in the next frame (Input.mouseScrollDelta.y).
        public static void Scroll(float amount) => Input.Scroll(amount);

        // Invokes onClick of the active, interactable Button on a GameObject of that name.
        public static bool Click(string buttonName)
        {
            foreach (UI.Button b in Object.FindLive<UI.Button>(typeof(UI.Button), false))
            {
                if (b.gameObject.name == buttonName && b.isActiveAndEnabled && b.interactable)
                {
                    b.onClick.Invoke();
                    return true;
                }
            }
            return false;
        }

        // Marks the holder the host keeps prefabs under: a component search on a prefab there finds what an asset's
        // search finds, while the holder stays inactive so nothing under it runs.
        public static void MarkAssetHolder(GameObject holder) => holder.m_assetHolder = true;

        // Destroys every object and resets time, input and the loop (for tests).
        public static void Reset()
        {
            foreach (Object o in Object.s_live.ToArray())
            {
                if (o is GameObject go && !go.m_destroyed && (go.m_transform == null || go.m_transform.m_parent == null))
                {
                    Object.DestroyImmediate(go);
                }
            }
            foreach (Object o in Object.s_live.ToArray())
            {
                o.MarkDestroyed();
            }
            Object.ClearRegistry();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_pendingDestroys.Clear();
            s_time = 0;
            s_unscaledTime = 0;
            Time.time = 0f;
            Time.fixedTime = 0f;
            Time.unscaledTime = 0f;
            Time.frameCount = 0;
            Time.deltaTime = FrameSeconds;
            Time.unscaledDeltaTime = FrameSeconds;
            Input.ResetState();
            ExceptionCount = 0;
        }

        private static bool Runs(MonoBehaviour b)
        {
            return !b.m_destroyed && b.m_enabled && b.m_awoken && b.gameObject.activeInHierarchy;
        }

        private static void RunAll(MonoBehaviour[] snapshot, string method)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                if (b.m_started && Runs(b))
                {
                    Lifecycle.Call(b, method);
                }
            }
        }

        // ---- invokes ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_invokes.Add(new InvokeEntry { Owner = owner, Method = method, Due = s_time + Math.Max(0f, time), Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in s_invokes)
            {
                if (ReferenceEquals(e.Owner, owner) && (method == null || e.Method == method))
                {
                    e.Cancelled = true;
                }
            }
            s_invokes.RemoveAll(e => e.Cancelled);
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return s_invokes.Exists(e => !e.Cancelled && ReferenceEquals(e.Owner, owner) && (method == null || e.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (e.Cancelled || e.Owner.m_destroyed)
                {
                    e.Cancelled = true;
                    continue;
                }
                if (s_time + 1e-6 < e.Due || !e.Owner.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (e.Repeat > 0f)
                {
                    e.Due += e.Repeat;
                }
                else
                {
                    e.Cancelled = true;
                }
                Lifecycle.Call(e.Owner, e.Method);
            }
            s_invokes.RemoveAll(e => e.Cancelled);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_root = routine };
            c.m_stack.Push(routine);
            s_coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (ReferenceEquals(c.m_owner, owner) && match(c))
                {
                    c.m_done = true;
                }
            }
        }

        internal static void StopCoroutinesOn(GameObject go)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (ReferenceEquals(c.m_owner.m_gameObject, go))
                {
                    c.m_done = true;
                }
            }
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done || c.m_owner.m_destroyed)
                {
                    c.m_done = true;
                    continue;
                }
                if (Ready(c, phase))
                {
                    Advance(c);
                }
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        private static bool Ready(Coroutine c, Phase phase)
        {
            object w = c.m_wait;
            if (w is WaitForFixedUpdate)
            {
                return phase == Phase.Fixed && Time.frameCount > c.m_waitFrame;
            }
            if (w is WaitForEndOfFrame)
            {
                return phase == Phase.EndOfFrame;
            }
            if (phase != Phase.Update || Time.frameCount <= c.m_waitFrame)
            {
                return false;
            }
            if (w is WaitForSeconds)
            {
                return s_time + 1e-6 >= c.m_waitUntil;
            }
            if (w is Coroutine other)
            {
                return other.m_done;
            }
            return true;
        }

        // Runs the coroutine to its next yield; a yielded IEnumerator runs nested in place.
        private static void Advance(Coroutine c)
        {
            while (!c.m_done)
            {
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Lifecycle.LogException(e);
                    c.m_done = true;
                    return;
                }
                if (c.m_done)
                {
                    return;
                }
                if (!more)
                {
                    c.m_stack.Pop();
                    if (c.m_stack.Count == 0)
                    {
                        c.m_done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.m_stack.Push(nested);
                    continue;
                }
                c.m_wait = y;
                c.m_waitFrame = Time.frameCount;
                if (y is WaitForSeconds ws)
                {
                    c.m_waitUntil = s_time + ws.m_seconds;
                }
                return;
            }
        }

        // ---- timed destroys ----

        internal static void ScheduleDestroy(Object obj, double when)
        {
            s_pendingDestroys.Add(new KeyValuePair<Object, double>(obj, when));
        }

        private static void RunPendingDestroys()
        {
            if (s_pendingDestroys.Count == 0)
            {
                return;
            }
            foreach (var p in s_pendingDestroys.ToArray())
            {
                if (s_time + 1e-6 >= p.Value)
                {
                    s_pendingDestroys.Remove(p);
                    Object.DestroyImmediate(p.Key);
                }
            }
        }
    }
}
