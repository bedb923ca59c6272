/*
 * Decides whether a player has the female body and, if so, nudges eye placement values passed by
 * reference. Example: a height of 0.1 becomes 0.086, a separation of 0.04 becomes 0.03, and a size
 * of 0.02 becomes 0.018.
 */
using UnityEngine;

namespace RacesOfValheim
{
    public static class PlayerFace
    {
        public const float MetresToHeadLocal = 0.01f;
        private const float FemaleHeightShift = -0.014f;
        private const float FemaleSeparationScale = 0.75f;
        private const float FemaleSizeScale = 0.9f;

        public static bool IsFemale(Player player)
        {
            VisEquipment visual = player != null
                ? player.GetComponent<VisEquipment>()
                : null;
            // A missing player, visuals, body or second model all count as not female, so the
            // values are left alone.
            if (visual == null || visual.m_bodyModel == null || visual.m_models == null
                || visual.m_models.Length < 2) return false;

            //Index 0 is the male model, index 1 the female
            return visual.m_bodyModel.sharedMesh == visual.m_models[1].m_mesh;
        }

        public static void AdjustEyes(Player player, ref float height, ref float separation,
            ref float size)
        {
            // Male and undetermined players keep their values unchanged.
            if (!IsFemale(player)) return;

            height += FemaleHeightShift;
            separation *= FemaleSeparationScale;
            size *= FemaleSizeScale;
        }
    }
}
