/*
 * Adds two extra food slots to the HUD health panel for the Trol and keeps them in step with
 * TrolFoodManager. Hud.Awake clones the vanilla second food slot twice, places the clones one and
 * two rows past it, caches each clone's icon Image and time object in static fields, and hides
 * both. Hud.UpdateFood then shows the first slot for any Trol and the second only from progression
 * state 6, filling each from its own dictionary keyed by player.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    [HarmonyPatch]
    public static class TrolExtraFoodUI
    {
        private static GameObject TrolFoodUIBase;
        private static Image TrolFoodIcon;
        private static GameObject TrolFoodTimeObj;

        // Extra slot 5, Yagluth's. Its UI exists all game, but only shows
        // while the Trol is in Yagluth state.
        private static GameObject TrolFoodUIBase5;
        private static Image TrolFoodIcon5;
        private static GameObject TrolFoodTimeObj5;

        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(Hud __instance)
        {
            Transform healthPanel = __instance.transform.Find("hudroot/healthpanel");
            if (healthPanel == null) return;

            Transform food1 = healthPanel.Find("food1");
            Transform food2 = healthPanel.Find("food2");

            if (food1 == null || food2 == null) return;

            GameObject newFoodUI = UnityEngine.Object.Instantiate(food2.gameObject, healthPanel);
            newFoodUI.name = "TrolExtraFoodSlot";

            // The row spacing comes from the two vanilla slots. If food2 sits 30 units below
            // food1, yDiff is -30 and the clone lands 30 below food2, so the direction follows the
            // layout instead of being assumed.
            float yDiff = food2.localPosition.y - food1.localPosition.y;
            newFoodUI.transform.localPosition = food2.localPosition + new Vector3(0, yDiff, 0);

            TrolFoodUIBase = newFoodUI;

            // The icon is looked for as foodicon2 first and then as icon. If neither has an Image
            // the field stays null, and UpdateSlotUI then leaves the icon alone.
            Transform trolIconTransform = newFoodUI.transform.Find("foodicon2");
            TrolFoodIcon = trolIconTransform != null ? trolIconTransform.GetComponent<Image>() : null;
            if (TrolFoodIcon == null)
            {
                Transform standardIcon = newFoodUI.transform.Find("icon");
                if (standardIcon != null) TrolFoodIcon = standardIcon.GetComponent<Image>();
            }

            Transform timeTransform = newFoodUI.transform.Find("time");
            TrolFoodTimeObj = timeTransform != null ? timeTransform.gameObject : null;

            TrolFoodUIBase.SetActive(false);

            // The second spare slot, a copy of the first sitting one level
            // below it.
            GameObject newFoodUI5 = UnityEngine.Object.Instantiate(newFoodUI, healthPanel);
            newFoodUI5.name = "TrolExtraFoodSlot5";
            // Cloning the first clone means the same child names are found below. Offsetting by
            // yDiff again places this slot two rows past food2.
            newFoodUI5.transform.localPosition = newFoodUI.transform.localPosition + new Vector3(0, yDiff, 0);

            TrolFoodUIBase5 = newFoodUI5;

            Transform trolIconTransform5 = newFoodUI5.transform.Find("foodicon2");
            TrolFoodIcon5 = trolIconTransform5 != null ? trolIconTransform5.GetComponent<Image>() : null;
            if (TrolFoodIcon5 == null)
            {
                Transform standardIcon5 = newFoodUI5.transform.Find("icon");
                if (standardIcon5 != null) TrolFoodIcon5 = standardIcon5.GetComponent<Image>();
            }

            Transform timeTransform5 = newFoodUI5.transform.Find("time");
            TrolFoodTimeObj5 = timeTransform5 != null ? timeTransform5.gameObject : null;

            TrolFoodUIBase5.SetActive(false);
        }

        [HarmonyPatch(typeof(Hud), "UpdateFood")]
        [HarmonyPostfix]
        public static void UpdateFood_Postfix(Hud __instance)
        {
            // Returns when Awake found no health panel or food slots, because then nothing was
            // cloned.
            if (TrolFoodUIBase == null) return;

            // Both slots are hidden on every update when there is no local player or the player is
            // not a Trol, so a change of race clears them on the next update.
            if (Player.m_localPlayer == null || !TrolRace.IsTrol())
            {
                TrolFoodUIBase.SetActive(false);
                if (TrolFoodUIBase5 != null) TrolFoodUIBase5.SetActive(false);
                return;
            }

            TrolFoodUIBase.SetActive(true);

            // Slot 5 is shown, and its contents refreshed, only from progression state 6.
            bool yagluthState = BossProgressionManager.GetCurrentProgressionState() >= 6;
            if (TrolFoodUIBase5 != null) TrolFoodUIBase5.SetActive(yagluthState);

            UpdateSlotUI(Player.m_localPlayer, TrolFoodManager.ExtraFoods, TrolFoodIcon, TrolFoodTimeObj);
            if (yagluthState) UpdateSlotUI(Player.m_localPlayer, TrolFoodManager.ExtraFoods5, TrolFoodIcon5, TrolFoodTimeObj5);
        }

        private static void UpdateSlotUI(Player player, Dictionary<Player, Player.Food> dict, Image icon, GameObject timeObj)
        {
            // A missing or null entry hides both the icon and the timer. Once the food has burned
            // for half its burn time, the icon's alpha pulses between 0 and 1 following a sine of
            // time at 10 radians per second.
            if (dict.TryGetValue(player, out var food) && food != null)
            {
                if (icon != null)
                {
                    icon.sprite = food.m_item.GetIcon();
                    icon.gameObject.SetActive(true);

                    if (food.m_time >= food.m_item.m_shared.m_foodBurnTime * 0.5f)
                        icon.color = new Color(1f, 1f, 1f, Mathf.Sin(Time.time * 10f) * 0.5f + 0.5f);
                    else
                        icon.color = Color.white;
                }

                if (timeObj != null)
                {
                    timeObj.SetActive(true);
                    // Remaining time is clamped at 0. Under a minute it shows as rounded-up
                    // seconds, otherwise as rounded-up minutes: 45.2 left shows 46s, 61 shows 2m
                    // and 600 shows 10m.
                    float remainingTime = food.m_item.m_shared.m_foodBurnTime - food.m_time;
                    if (remainingTime < 0) remainingTime = 0f;

                    string timeText = remainingTime < 60f
                        ? Mathf.CeilToInt(remainingTime) + "s"
                        : Mathf.CeilToInt(remainingTime / 60f) + "m";

                    Color timeColor = food.m_time >= food.m_item.m_shared.m_foodBurnTime * 0.5f
                        ? new Color(1f, 0.5f, 0.5f, Mathf.Sin(Time.time * 10f) * 0.5f + 0.5f)
                        : Color.white;

                    UpdateTextComponent(timeObj, timeText, timeColor);
                }
            }
            else
            {
                if (icon != null) icon.gameObject.SetActive(false);
                if (timeObj != null) timeObj.SetActive(false);
            }
        }

        private static void UpdateTextComponent(GameObject obj, string text, Color color)
        {
            // Writes to a legacy UI Text and to a TextMeshPro text, whichever is present. TMP_Text
            // is looked up by type name and set through reflection, so no compile-time TextMeshPro
            // reference is needed; a missing component or property is skipped.
            var uiText = obj.GetComponent<Text>();
            if (uiText != null)
            {
                uiText.text = text;
                uiText.color = color;
            }

            var tmpComponent = obj.GetComponent("TMPro.TMP_Text");
            if (tmpComponent != null)
            {
                var textProp = tmpComponent.GetType().GetProperty("text");
                if (textProp != null) textProp.SetValue(tmpComponent, text, null);

                var colorProp = tmpComponent.GetType().GetProperty("color");
                if (colorProp != null) colorProp.SetValue(tmpComponent, color, null);
            }
        }
    }
}
