// Stand-in for the game's own assembly: DropTable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DropTable
{
}
