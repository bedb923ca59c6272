// Stand-in for the game's own assembly: CharacterAnimEvent.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
}
