using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    public static class TrolsHammerZNetViewPatch
    {
        private static void Postfix(ZNetView __instance)
        {
            if (__instance == null || !__instance.IsValid()) return;

            ZDO zdo = __instance.GetZDO();
            if (zdo == null) return;

            // A newly placed piece: remember the size the hammer asked for.
            if (TrolsHammerScaling.Placing && __instance.GetComponent<Piece>() != null)
            {
                float factor = TrolsHammerScaling.PlacingFactor;

                if (zdo.IsOwner()) zdo.Set(TrolsHammerScaling.ScaleKey, factor);
                TrolsHammerScaling.Apply(__instance.transform, factor);

                TrolsHammerScaling.Placing = false;
                return;
            }

            // Existing piece: restore its size. Covers joining the world
            // after the piece was resized by somebody else.
            float saved = zdo.GetFloat(TrolsHammerScaling.ScaleKey, 0f);
            if (saved > 0f)
            {
                TrolsHammerScaling.Apply(__instance.transform, saved);
            }
        }
    }
}
