/*
 * Adds an extra food slot to the HUD health panel and keeps it in step with the extra food stored
 * for the local player. The Hud Awake postfix clones the food2 slot once. It places the clone one
 * step past food2, using the spacing between food1 and food2, caches the clone's icon and timer
 * objects in static fields and hides it. The UpdateFood postfix shows the slot only for an Aswid
 * local player whose progression state is at least 8. It then fills the slot from
 * AswidFoodManager.ExtraFoods through UpdateSlotUI and UpdateTextComponent.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    [HarmonyPatch]
    public static class AswidExtraFoodUI
    {
        /// <summary>
        /// Root of the cloned slot; stays null when Awake_Postfix exits early, which turns
        /// UpdateFood_Postfix into a no-op.
        /// </summary>
        private static GameObject AswidFoodUIBase;
        /// <summary>
        /// Icon image inside the clone; if neither child name is found it stays null and only the
        /// timer is updated.
        /// </summary>
        private static Image AswidFoodIcon;
        /// <summary>
        /// Timer child of the clone, whose Text or TMP component receives the remaining-time
        /// string.
        /// </summary>
        private static GameObject AswidFoodTimeObj;

        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(Hud __instance)
        {
            var healthPanel = __instance.transform.Find("hudroot/healthpanel");
            // Without the health panel nothing is cloned, so the extra slot never appears.
            if (healthPanel == null) return;

            var food1 = healthPanel.Find("food1");
            var food2 = healthPanel.Find("food2");
            if (food1 == null || food2 == null) return;

            // Clone food2 (last food) for our Extra Food
            GameObject extraFood = Object.Instantiate(food2.gameObject, healthPanel);
            extraFood.name = "AswidExtraFoodSlot";
            
            // Calculate offset based on food1 and food2
            float offset = food2.localPosition.y - food1.localPosition.y;
            extraFood.transform.localPosition = food2.localPosition + new Vector3(0, offset, 0);
            
            AswidFoodUIBase = extraFood;
            // The clone keeps food2's child names, so "foodicon2" is tried first and "icon" as a
            // fallback.
            AswidFoodIcon = extraFood.transform.Find("foodicon2")?.GetComponent<Image>();
            if (AswidFoodIcon == null) AswidFoodIcon = extraFood.transform.Find("icon")?.GetComponent<Image>();
            
            AswidFoodTimeObj = extraFood.transform.Find("time")?.gameObject;

            // Hidden until UpdateFood_Postfix confirms an Aswid player with progression state 8 or
            // more.
            AswidFoodUIBase.SetActive(false);
        }

        [HarmonyPatch(typeof(Hud), "UpdateFood")]
        [HarmonyPostfix]
        public static void UpdateFood_Postfix(Hud __instance)
        {
            if (AswidFoodUIBase == null) return;
            
            // The same state-8 threshold gates the feast slot in the CanConsumeItem and EatFood
            // patches.
            bool hasFeast = BossProgressionManager.GetCurrentProgressionState() >= 8;
            bool isAswid = Player.m_localPlayer != null && AswidRace.IsAswid() && hasFeast;

            if (!isAswid)
            {
                AswidFoodUIBase.SetActive(false);
                return;
            }

            AswidFoodUIBase.SetActive(true);
            UpdateSlotUI(Player.m_localPlayer, AswidFoodManager.ExtraFoods, AswidFoodIcon, AswidFoodTimeObj);
        }
        
        private static void UpdateSlotUI(Player player, System.Collections.Generic.Dictionary<Player, Player.Food> dict, Image icon, GameObject timeObj)
        {
            // With no entry for this player, the icon and timer are hidden but the slot frame
            // stays visible.
            if (dict.TryGetValue(player, out Player.Food food) && food != null)
            {
                if (icon != null)
                {
                    icon.sprite = food.m_item.GetIcon();
                    icon.gameObject.SetActive(true);
                    
                    // Once at least half the burn time has elapsed, alpha pulses between 0 and 1
                    // via sin(Time.time·10); e.g. with a burn time of 1800, pulsing starts at
                    // m_time 900, the same point at which the feast slot accepts a new meal.
                    if (food.m_time >= food.m_item.m_shared.m_foodBurnTime * 0.5f)
                    {
                        icon.color = new Color(1f, 1f, 1f, Mathf.Sin(Time.time * 10f) * 0.5f + 0.5f);
                    }
                    else
                    {
                        icon.color = Color.white;
                    }
                }

                if (timeObj != null)
                {
                    timeObj.SetActive(true);
                    float timeLeft = food.m_item.m_shared.m_foodBurnTime - food.m_time;
                    // Clamps overdue food so the label shows 0s instead of a negative value.
                    if (timeLeft < 0f) timeLeft = 0f;
                    // Seconds under a minute, else minutes rounded up: 45.2 left shows "46s", 125
                    // left shows "3m".
                    string timeStr = timeLeft < 60f ? Mathf.CeilToInt(timeLeft).ToString() + "s" : Mathf.CeilToInt(timeLeft / 60f).ToString() + "m";
                    
                    Color textColor = food.m_time >= food.m_item.m_shared.m_foodBurnTime * 0.5f
                        ? new Color(1f, 0.5f, 0.5f, Mathf.Sin(Time.time * 10f) * 0.5f + 0.5f)
                        : Color.white;

                    UpdateTextComponent(timeObj, timeStr, textColor);
                }
            }
            else
            {
                if (icon != null) icon.gameObject.SetActive(false);
                if (timeObj != null) timeObj.SetActive(false);
            }
        }

        /// <summary>
        /// Sets the text and color on whichever UI Text and TextMeshPro components are present,
        /// updating both if both exist. TMP is located by type name and written through reflection,
        /// so no direct TMPro type reference is needed.
        /// </summary>
        private static void UpdateTextComponent(GameObject obj, string text, Color color)
        {
            // Check for UI.Text
            var textComp = obj.GetComponent<Text>();
            if (textComp != null)
            {
                textComp.text = text;
                textComp.color = color;
            }

            // Check for TextMeshPro
            var tmpComp = obj.GetComponent("TMPro.TMP_Text");
            if (tmpComp != null)
            {
                var textProp = tmpComp.GetType().GetProperty("text");
                if (textProp != null) textProp.SetValue(tmpComp, text, null);

                var colorProp = tmpComp.GetType().GetProperty("color");
                if (colorProp != null) colorProp.SetValue(tmpComp, color, null);
            }
        }
    }
}
