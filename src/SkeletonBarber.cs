using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // A skeleton's "hair" is their skull. This joins the barber chair: as long as the wearer is
    // a skeleton, the gui's Hair buttons cycle their unlocked looks and its Beard buttons do
    // nothing; the beard row is hidden outright.
    public static class SkeletonBarber
    {
        // The gating, in one place. A skeleton only — anyone else keeps the vanilla buttons.
        private static bool Active =>
            Player.m_localPlayer != null && SkeletonRace.IsSkeleton();

        // The look the chair opened on, put back when the player backs out.
        private static string lookOnOpen = "";

        // --- Opening the gui: remember where the wearer stands ---

        [HarmonyPatch(typeof(PlayerCustomizaton), "ShowBarberGui")]
        public static class ShowBarberGui_Patch
        {
            public static void Postfix()
            {
                if (!Active) return;
                lookOnOpen = SkeletonVisuals.GetModel(Player.m_localPlayer, BossProgressionManager.GetCurrentProgressionState());
            }
        }

        // --- The two hair buttons become look pickers ---

        // Steps one place through the unlocked looks, wrapping around at either end.
        private static void Step(int direction)
        {
            var player = Player.m_localPlayer;
            int state = BossProgressionManager.GetCurrentProgressionState();
            var unlocked = SkeletonProgression.UnlockedModels(state);
            int index = (unlocked.IndexOf(SkeletonVisuals.GetModel(player, state)) + direction + unlocked.Count) % unlocked.Count;
            SetLook(player, unlocked[index]);
        }

        // Stores the chosen look on the player and refreshes the visuals so it shows at once.
        private static void SetLook(Player player, string look)
        {
            player.m_customData["SkeletonLook"] = look;
            var visEquipment = player.GetComponent<VisEquipment>();
            if (visEquipment != null)
                Traverse.Create(visEquipment).Method("UpdateVisuals").GetValue();
        }

        [HarmonyPatch(typeof(PlayerCustomizaton), "OnHairLeft")]
        public static class OnHairLeft_Patch
        {
            public static bool Prefix() { if (!Active) return true; Step(-1); return false; }
        }

        [HarmonyPatch(typeof(PlayerCustomizaton), "OnHairRight")]
        public static class OnHairRight_Patch
        {
            public static bool Prefix() { if (!Active) return true; Step(1); return false; }
        }

        // The beard buttons do nothing for a skeleton.
        [HarmonyPatch(typeof(PlayerCustomizaton), "OnBeardLeft")]
        public static class OnBeardLeft_Patch
        {
            public static bool Prefix() => !Active;
        }

        [HarmonyPatch(typeof(PlayerCustomizaton), "OnBeardRight")]
        public static class OnBeardRight_Patch
        {
            public static bool Prefix() => !Active;
        }

        // --- Backing out puts the look back ---

        [HarmonyPatch(typeof(PlayerCustomizaton), "OnCancel")]
        public static class OnCancel_Patch
        {
            public static void Prefix()
            {
                if (!Active) return;
                // Puts the look back on the one the chair opened on.
                SetLook(Player.m_localPlayer, lookOnOpen);
            }
        }

        // --- The strip, while a skeleton is in the chair ---

        // Labels the hair row by the name of the look instead of a number.
        private static string LabelFor(string model) =>
            ModText.Get(model == "Skeleton_Hildir" ? "rov_msg_skeleton_look_flames"
                      : model == "Skeleton_Poison" ? "rov_msg_skeleton_look_green"
                      : "rov_msg_skeleton_look_normal");

        // Relabels the hair row and hides the beard row every frame while the gui is up.
        [HarmonyPatch(typeof(PlayerCustomizaton), "Update")]
        public static class Update_Patch
        {
            public static void Postfix(PlayerCustomizaton __instance)
            {
                if (!Active || !PlayerCustomizaton.IsBarberGuiVisible()) return;
                if (__instance.m_selectedHair != null)
                    __instance.m_selectedHair.text = LabelFor(SkeletonVisuals.GetModel(Player.m_localPlayer, BossProgressionManager.GetCurrentProgressionState()));
                if (__instance.m_beardPanel != null && __instance.m_beardPanel.gameObject.activeSelf)
                    __instance.m_beardPanel.gameObject.SetActive(false);
            }
        }
    }
}
