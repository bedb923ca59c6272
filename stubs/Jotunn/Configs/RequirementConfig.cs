// Stand-in for the Jotunn mod library: RequirementConfig.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
    }
}
