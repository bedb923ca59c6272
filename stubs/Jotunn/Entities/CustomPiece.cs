// Stand-in for the Jotunn mod library: CustomPiece.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPiece
    {
    }
}
