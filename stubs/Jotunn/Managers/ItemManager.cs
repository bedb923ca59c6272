// Stand-in for the Jotunn mod library: ItemManager.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
    }
}
