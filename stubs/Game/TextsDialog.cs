// Stand-in for the game's own assembly: TextsDialog.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TextsDialog : MonoBehaviour
{
}
