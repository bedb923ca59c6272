// Stand-in for the game's own assembly: ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
}
