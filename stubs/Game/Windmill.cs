// Stand-in for the game's own assembly: Windmill.
using System;
using UnityEngine;

public partial class Windmill : MonoBehaviour
{
}
