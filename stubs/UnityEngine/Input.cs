// Stand-in for the Unity engine: Input (key state set by the host through EngineHost).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingPress = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingRelease = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// Gives 0 for any axis name in this stub, whereas Unity reads the configured axis and
        /// throws for a name that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) => 0f;

        // The wheel movement of this frame (y), set by the host for one frame.
        public static Vector2 mouseScrollDelta { get; private set; }
        private static float s_pendingScroll;

        internal static void Scroll(float amount)
        {
            s_pendingScroll += amount;
        }
        internal static void Press(KeyCode key)
        {
            s_pendingRelease.Remove(key);
            s_pendingPress.Add(key);
        }

        internal static void Release(KeyCode key)
        {
            s_pendingPress.Remove(key);
            s_pendingRelease.Add(key);
        }

        // Called at the start of each frame: applies what the host pressed/released since the last frame.
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            // The x component is always 0 here, while Unity also reports horizontal wheel movement
            // in x.
            mouseScrollDelta = new Vector2(0f, s_pendingScroll);
            s_pendingScroll = 0f;
            foreach (KeyCode k in s_pendingPress)
            {
                if (s_held.Add(k))
                {
                    s_down.Add(k);
                }
            }
            foreach (KeyCode k in s_pendingRelease)
            {
                if (s_held.Remove(k))
                {
                    s_up.Add(k);
                }
            }
            s_pendingPress.Clear();
            s_pendingRelease.Clear();
        }

        internal static void ResetState()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_pendingPress.Clear();
            s_pendingRelease.Clear();
            mouseScrollDelta = Vector2.zero;
            s_pendingScroll = 0f;
        }
    }
}
