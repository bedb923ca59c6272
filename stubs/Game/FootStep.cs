// Stand-in for the game's own assembly: FootStep (footstep sounds and marks; nothing is played).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FootStep : MonoBehaviour
{
}
