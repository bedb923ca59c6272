// Stand-in for the game's own assembly: Talker.Type, the kind of a chat line (Chat.AddString).
// Added by the ui helper until the owner's version lands.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}
