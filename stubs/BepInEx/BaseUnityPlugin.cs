// Stand-in for the BepInEx plugin loader: BaseUnityPlugin, the component a plugin derives from.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public partial class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;

        // The plugin's settings, in <config folder>/<plugin GUID>.cfg, as the loader names them.
        public ConfigFile Config
        {
            get
            {
                if (config == null)
                {
                    var info = GetType().GetCustomAttribute<BepInPlugin>();
                    config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
                }
                return config;
            }
        }
    }
}
