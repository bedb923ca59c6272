/*
 * After Hud.Awake, logs the type name of every component on the time object of the HUD's second
 * food slot, showing what kind of text component that timer uses.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn;

namespace RacesOfValheim
{
    [HarmonyPatch]
    public static class TMPDebug
    {
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(Hud __instance)
        {
            // If either the food2 slot or its time child is missing, nothing is logged.
            Transform food2 = __instance.transform.Find("hudroot/healthpanel/food2");
            if (food2 != null)
            {
                Transform timeTransform = food2.Find("time");
                if (timeTransform != null)
                {
                    var components = timeTransform.GetComponents<Component>();
                    foreach (var comp in components)
                    {
                        Jotunn.Logger.LogInfo($"Time component: {comp.GetType().Name}");
                    }
                }
            }
        }
    }
}
