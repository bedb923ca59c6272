// Stand-in for the game's own assembly: ZSFX (a sound effect; nothing is heard).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSFX : MonoBehaviour
{
    public bool m_fadeOutOnAwake;
}
