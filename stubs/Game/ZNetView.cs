// Stand-in for the game's own assembly: ZNetView.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
}
