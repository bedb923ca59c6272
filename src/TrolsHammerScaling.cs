/*
 * Scales the placement ghost and flags piece placement when the player's right-hand item calls for
 * a build scale. Harmony postfixes on ghost setup and ghost update keep the ghost's scale at its
 * base scale times BuildScale.For for the held item. A prefix on PlacePiece sets Placing and
 * PlacingFactor for that call, and a finalizer clears the flag. Apply multiplies a transform's
 * scale in place.
 */
using HarmonyLib;
using UnityEngine;


namespace RacesOfValheim
{
    public static class TrolsHammerScaling
    {
        public static readonly int ScaleKey = "RoV_TrolHammerScale".GetStableHashCode();

        /// <summary>
        /// True only during a local player's PlacePiece call whose factor is not 1. PlacingFactor
        /// keeps its last value after the flag is cleared.
        /// </summary>
        public static bool Placing;
        public static float PlacingFactor = 1f;

        /// <summary>
        /// Multiplies on top of the current scale, so calling it twice on the same transform
        /// applies the factor twice. For example, a factor of 1.2 turns scale 1 into 1.2, then
        /// 1.44.
        /// </summary>
        public static void Apply(Transform t, float factor)
        {
            if (t == null || factor <= 0f || Mathf.Approximately(factor, 1f))
            {
                return;
            }

            Vector3 s = t.localScale;
            t.localScale = new Vector3(s.x * factor, s.y * factor, s.z * factor);
        }
    }

    public static class TrolsHammerGhost
    {
        private static GameObject m_tracked;
        /// <summary>
        /// The tracked ghost's scale at the time it was adopted. Every resize starts from this
        /// value, so factors never compound.
        /// </summary>
        private static Vector3 m_baseScale = Vector3.one;
        private static float m_applied = 1f;

        public static void Adopt(GameObject ghost)
        {
            m_tracked = ghost;
            m_baseScale = ghost != null ? ghost.transform.localScale : Vector3.one;
            m_applied = 1f;
        }

        /// <summary>
        /// A missing player or ghost drops tracking, so the next ghost is adopted afresh. The scale
        /// is written only when the wanted factor changes, for example from 1 to 1.2 when switching
        /// to a scaled item and back to 1 when switching away.
        /// </summary>
        public static void Sync(Player player, GameObject ghost)
        {
            if (player == null || ghost == null)
            {
                m_tracked = null;
                return;
            }

            if (ghost != m_tracked)
            {
                Adopt(ghost);
            }

            float want = BuildScale.For(player.RightItem);

            if (Mathf.Approximately(want, m_applied))
            {
                return;
            }

            ghost.transform.localScale = m_baseScale * want;
            m_applied = want;
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    public static class TrolsHammerGhostSetupPatch
    {
        private static void Postfix(Player __instance, GameObject ___m_placementGhost)
        {
            // Adopt runs unconditionally here, so a newly set-up ghost takes its current scale as
            // the base even when it is the same object reference as before.
            TrolsHammerGhost.Adopt(___m_placementGhost);
            TrolsHammerGhost.Sync(__instance, ___m_placementGhost);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class TrolsHammerGhostUpdatePatch
    {
        private static void Postfix(Player __instance, GameObject ___m_placementGhost)
        {
            TrolsHammerGhost.Sync(__instance, ___m_placementGhost);
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class TrolsHammerPlacePatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            // Items without a BuildScale entry leave the flags untouched.
            if (BuildScale.EntryFor(__instance.RightItem) == null)
            {
                return;
            }

            float factor = BuildScale.For(__instance.RightItem);
            if (Mathf.Approximately(factor, 1f))
            {
                return;
            }

            TrolsHammerScaling.Placing = true;
            TrolsHammerScaling.PlacingFactor = factor;
        }

        /// <summary>
        /// A finalizer runs even if PlacePiece throws, so Placing does not stay true after the
        /// call.
        /// </summary>
        private static void Finalizer()
        {
            TrolsHammerScaling.Placing = false;
        }
    }
}
