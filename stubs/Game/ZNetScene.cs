// Stand-in for the game's own assembly: ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
}
