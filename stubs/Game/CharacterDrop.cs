// Stand-in for the game's own assembly: CharacterDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
}
