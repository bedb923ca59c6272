// Stand-in for the Jotunn mod library: ConsoleCommand.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
    }
}
