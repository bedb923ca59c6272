using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Makes sure MaterialMan has a property block once Awake has run. The patch is skipped when the
    // field does not exist in this version of the game.
    [HarmonyPatch(typeof(MaterialMan), "Awake")]
    internal static class MaterialManPropertyBlockFix
    {
        private static readonly FieldInfo PropertyBlock = AccessTools.Field(typeof(MaterialMan), "m_propertyBlock");

        private static bool Prepare() => PropertyBlock != null;

        private static void Postfix(MaterialMan __instance)
        {
            if (PropertyBlock.GetValue(__instance) == null)
            {
                PropertyBlock.SetValue(__instance, new MaterialPropertyBlock());
            }
        }
    }
}
