// Stand-in for the BepInEx plugin loader: BaseUnityPlugin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public partial class BaseUnityPlugin : MonoBehaviour
    {
    }
}
