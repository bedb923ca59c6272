/*
 * After MaterialMan wakes, gives it a new MaterialPropertyBlock if its private property-block
 * field was left null.
 */
using System.Reflection;
using HarmonyLib;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(MaterialMan), "Awake")]
    internal static class MaterialManPropertyBlockFix
    {
        private static readonly FieldInfo PropertyBlock = AccessTools.Field(typeof(MaterialMan), "m_propertyBlock");

        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch, so Postfix never uses a field that
            // could not be found.
            return PropertyBlock != null;
        }

        private static void Postfix(MaterialMan __instance)
        {
            if (PropertyBlock.GetValue(__instance) == null) PropertyBlock.SetValue(__instance, new UnityEngine.MaterialPropertyBlock());
        }
    }
}
