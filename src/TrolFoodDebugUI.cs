/*
 * After each Player.Update, when the local player presses F8, it walks the HUD from Hud.instance
 * through hudroot/healthpanel to TrolExtraFoodSlot and its "time" child. There it logs every
 * attached component type, the value of a legacy UI Text, and a TextMeshPro text read through
 * reflection. It then logs the local player's ExtraFoods entry when one exists with a non-null
 * value. It patches the same method and key as TrolFoodDebug, so one F8 press produces both dumps.
 */
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;

namespace RacesOfValheim
{
    /// <summary>
    /// Temporary F8 debug helper to dump UI state of the injected Trol food slot.
    /// </summary>
    [HarmonyPatch]
    public static class TrolFoodDebugUI
    {
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void Update_Postfix(Player __instance)
        {
            // Without this guard, remote players' Update calls would repeat the dump once per
            // player.
            if (__instance != Player.m_localPlayer)
                return;

            if (UnityEngine.Input.GetKeyDown(KeyCode.F8))
            {
                Logger.LogInfo("=== F8 TROL FOOD UI DEBUG ===");

                var hud = Hud.instance;
                // A path containing slashes makes Find descend level by level, so hudroot and
                // healthpanel must both exist. If either is missing, the whole UI part logs
                // nothing.
                var healthPanelTransform = hud?.transform.Find("hudroot/healthpanel");
                if (healthPanelTransform != null)
                {
                    // This Find searches only the direct children of healthpanel, so the slot has
                    // to be parented there and named exactly this.
                    var slotTransform = healthPanelTransform.Find("TrolExtraFoodSlot");
                    if (slotTransform != null)
                    {
                        // Trace what is children named "time"
                        var timeTransform = slotTransform.Find("time");
                        Logger.LogInfo($"Found TrolExtraFoodSlot! time transform found: {timeTransform != null}");

                        if (timeTransform != null)
                        {
                            // Component covers everything attached, Transform or RectTransform
                            // included, which shows which text type the object really carries.
                            var components = timeTransform.GetComponents<Component>();
                            Logger.LogInfo("Components on 'time' object:");
                            foreach (var comp in components)
                            {
                                Logger.LogInfo(" - " + comp.GetType().FullName);
                            }

                            var uiText = timeTransform.GetComponent<Text>();
                            Logger.LogInfo($"UnityEngine.UI.Text component: {uiText != null}");
                            if (uiText != null)
                            {
                                Logger.LogInfo($"Text value: '{uiText.text}'");
                            }

                            // Looking the type up by its name string needs no compile-time
                            // reference to TextMeshPro, and the call returns null when no such
                            // component is attached.
                            var tmpText = timeTransform.GetComponent("TMPro.TMP_Text");
                            Logger.LogInfo($"TMPro.TMP_Text component: {tmpText != null}");
                            if (tmpText != null)
                            {
                                // The text is read by reflection for the same reason. A null
                                // PropertyInfo just skips the log line.
                                var textProp = tmpText.GetType().GetProperty("text");
                                if (textProp != null)
                                {
                                    Logger.LogInfo($"TMP value: '{textProp.GetValue(tmpText, null)}'");
                                }
                            }
                        }
                    }
                    else
                    {
                        // This appears only when healthpanel was found but the slot was not.
                        Logger.LogInfo("TrolExtraFoodSlot NOT FOUND! (Did Awake_Postfix run?)");
                    }
                }

                // A null value is filtered out here, so an entry holding null and a missing entry
                // both produce no output.
                if (TrolFoodManager.ExtraFoods.TryGetValue(__instance, out var trolExtra) && trolExtra != null)
                {
                    Logger.LogInfo("ExtraFoods Dictionary:");
                    Logger.LogInfo($"  Name: {trolExtra.m_item?.m_shared?.m_name}");
                    Logger.LogInfo($"  Time: {trolExtra.m_time} / {trolExtra.m_item?.m_shared?.m_foodBurnTime}");
                }

                Logger.LogInfo("=============================");
            }
        }
    }
}
