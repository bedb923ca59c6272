// Stand-in for the game's own assembly: Procreation (a tame creature's breeding; nothing breeds here).
using System;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
}
