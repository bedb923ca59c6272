// Stand-in for the BepInEx plugin loader: KeyboardShortcut, a main key with optional modifier keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => (allKeys ?? new KeyCode[0]).Skip(1);

        // Down this frame with every modifier held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            // A key name that Enum.Parse does not know throws here. BepInEx instead catches the
            // parse error, logs it and returns Empty.
            KeyCode[] keys = (str ?? "").Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            if (keys.Length == 0 || keys[0] == KeyCode.None) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
