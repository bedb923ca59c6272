using System.Reflection;
using HarmonyLib;

namespace RacesOfValheim
{
    // The main menu handles its character preview separately from the 
    // active in-game Player Manager. We must explicitly call the UpdateVisuals 
    // method on the dummy player instance to make it render your changes!
    [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
    public static class FejdStartup_SetupCharacterPreview_Patch
    {
        public static void Postfix(FejdStartup __instance)
        {
            ForcePreviewRefresh(__instance);
        }

        internal static void ForcePreviewRefresh(FejdStartup instance)
        {
            // 1. Get the dummy preview character using Valheim's native private method
            var getPreviewPlayerMethod = instance.GetType().GetMethod("GetPreviewPlayer", 
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Player previewPlayer = getPreviewPlayerMethod?.Invoke(instance, null) as Player;

            if (previewPlayer == null) return;

            // 2. Get the equipment component attached to the dummy character
            VisEquipment visEquipment = previewPlayer.GetComponent<VisEquipment>();
            if (visEquipment == null) return;

            // 3. Explicitly call UpdateVisuals() to trigger hair/beard visual refresh
            var updateVisualsMethod = visEquipment.GetType().GetMethod("UpdateVisuals", 
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            updateVisualsMethod?.Invoke(visEquipment, null);

            // 4. Explicitly call UpdateColors() to trigger your race-based HSV and color shifts on the main menu
            var updateColorsMethod = visEquipment.GetType().GetMethod("UpdateColors", 
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            updateColorsMethod?.Invoke(visEquipment, null);
        }
    }

    // 💡 Fallback: Ensures the preview model updates immediately when switching between characters 
    // in the character list before hitting "Start Game".
    [HarmonyPatch(typeof(FejdStartup), "SetSelectedProfile")]
    public static class FejdStartup_SetSelectedProfile_Patch
    {
        public static void Postfix(FejdStartup __instance)
        {
            FejdStartup_SetupCharacterPreview_Patch.ForcePreviewRefresh(__instance);
        }
    }
}
