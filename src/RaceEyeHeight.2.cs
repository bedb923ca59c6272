/*
 * Scales each Player's eye point and interaction reach to its model size, running after every
 * Player.Update. The first time, a hidden EyeRest component on the eye transform records the
 * original local position and reach. Every later frame recomputes from those rest values, so the
 * scaling never compounds. Eye height comes from TrentaMuspell when it supplies one, otherwise
 * from the visual model's vertical scale, and reach then grows with the eye-height ratio.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceEyeHeight
    {
        /// <summary>
        /// Below this vertical model scale, both the eye and the reach are left untouched.
        /// </summary>
        private const float MinScale = 0.05f;

        public static void Apply(Player player)
        {
            if (player == null) return;

            var eye = Traverse.Create(player).Field("m_eye").GetValue<Transform>();
            if (eye == null) return;
            var visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            if (visual == null) return;
            // A child of the visual already inherits its scale through the transform hierarchy, so
            // scaling it here would apply the factor twice.
            if (eye.IsChildOf(visual.transform)) return;

            var rest = eye.GetComponent<EyeRest>();
            if (rest == null)
            {
                rest = eye.gameObject.AddComponent<EyeRest>();
                rest.LocalPosition = eye.localPosition;
                rest.InteractDistance = player.m_maxInteractDistance;
            }

            Vector3 wantedEye;
            float breathHeight;
            if (TrentaMuspell.TryGetEyeHeight(player, out breathHeight))
            {
                wantedEye = new Vector3(rest.LocalPosition.x, breathHeight, rest.LocalPosition.z);
            }
            else
            {
                float modelScale = visual.transform.localScale.y;
                if (modelScale < MinScale) return;
                // Example: a rest position of (0, 1.6, 0) with a model scale of 1.25 gives (0,
                // 2.0, 0).
                wantedEye = rest.LocalPosition * modelScale;
            }

            // Writes only when the change exceeds 0.001 units (0.000001 squared), so unchanged
            // frames leave the transform alone.
            if ((eye.localPosition - wantedEye).sqrMagnitude > 0.000001f)
                eye.localPosition = wantedEye;

            ApplyReach(player, rest, wantedEye);
        }

        private static void ApplyReach(Player player, EyeRest rest, Vector3 wantedEye)
        {
            if (rest.InteractDistance <= 0f || rest.LocalPosition.y <= 0.0001f) return;

            // The ratio is never below 1, so smaller models keep their rest reach. With an eye at
            // 2.0 over a rest of 1.6 and a rest reach of 5, reach becomes 6.25.
            float heightRatio = Mathf.Max(1f, wantedEye.y / rest.LocalPosition.y);
            float scaledReach = rest.InteractDistance * heightRatio;
            if (!Mathf.Approximately(player.m_maxInteractDistance, scaledReach))
                player.m_maxInteractDistance = scaledReach;
        }

        private class EyeRest : MonoBehaviour
        {
            public Vector3 LocalPosition;
            public float InteractDistance;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        public static class Player_Update_EyeHeight_Patch
        {
            public static void Postfix(Player __instance)
            {
                Apply(__instance);
            }
        }
    }
}
