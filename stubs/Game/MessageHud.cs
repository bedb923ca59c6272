// Stand-in for the game's own assembly: MessageHud.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
}
