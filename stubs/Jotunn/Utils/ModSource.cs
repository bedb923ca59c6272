// Stand-in for the Jotunn mod library: finds the plugin (BepInPlugin) whose code is adding content.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;

namespace Jotunn.Utils
{
    internal static class ModSource
    {
        private static readonly Dictionary<Assembly, BepInPlugin> Known = new Dictionary<Assembly, BepInPlugin>();

        // The first assembly up the call stack, other than this library's, that holds a BepInPlugin.
        public static BepInPlugin FromCaller()
        {
            Assembly own = typeof(ModSource).Assembly;
            foreach (StackFrame frame in new StackTrace().GetFrames() ?? new StackFrame[0])
            {
                Assembly assembly = frame.GetMethod()?.DeclaringType?.Assembly;
                if (assembly == null || assembly == own)
                {
                    continue;
                }
                BepInPlugin plugin = Find(assembly);
                if (plugin != null)
                {
                    return plugin;
                }
            }
            // When no plugin is found this stub gives null, while Jotunn falls back to its own
            // plugin's metadata and matches assemblies against BepInEx's loaded plugins.
            return null;
        }

        private static BepInPlugin Find(Assembly assembly)
        {
            lock (Known)
            {
                if (Known.TryGetValue(assembly, out BepInPlugin known))
                {
                    return known;
                }
                BepInPlugin found = null;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    if (type == null)
                    {
                        continue;
                    }
                    found = type.GetCustomAttribute<BepInPlugin>(false);
                    if (found != null)
                    {
                        break;
                    }
                }
                Known[assembly] = found;
                return found;
            }
        }
    }
}
