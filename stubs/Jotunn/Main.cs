// Stand-in for the Jotunn mod library: Main.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public partial class Main
    {
    }
}
