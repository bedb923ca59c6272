// Stand-in for the game's own assembly: ZInput, the game's named buttons. The buttons the plugin reads are read
// from UnityEngine.Input (Jump: Space, Crouch: LeftControl, Attack: left mouse button); pad buttons and any
// other name answer false, and the pad stick answers 0; the scroll wheel is the engine's.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_keys = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Attack", KeyCode.Mouse0 },
    };

    public static bool GetButton(string name)
    {
        KeyCode key;
        return name != null && s_keys.TryGetValue(name, out key) && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key;
        return name != null && s_keys.TryGetValue(name, out key) && Input.GetKeyDown(key);
    }

    public static float GetMouseScrollWheel()
    {
        return Input.mouseScrollDelta.y;
    }

    public static float GetJoyLeftStickY()
    {
        return 0f;
    }
}
