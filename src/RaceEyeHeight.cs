/*
 * Runs after every player update and moves the player's eye transform to follow the body's
 * vertical scale, then stretches interaction reach by the same ratio. The first time an eye is
 * seen, an EyeRest component is added to it. It records the unscaled local position and the
 * player's interaction distance, and every later frame computes from those rest values, so the
 * scaling never compounds. When TrentaMuspell.TryGetEyeHeight supplies a height, that height
 * replaces the scaled y and the rest x and z are kept. ApplyReach always runs last, using the eye
 * position that was chosen.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace RacesOfValheim
{
    public static class RaceEyeHeight
    {
        /// <summary>
        /// A visual y scale under this ends the scale path early and leaves both eye and reach as
        /// they are.
        /// </summary>
        private const float MinScale = 0.05f;

        public static void Apply(Player player)
        {
            if (player == null) return;

            Transform eye = Traverse.Create(player).Field("m_eye").GetValue<Transform>();
            if (eye == null) return;

            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            if (visual == null) return;

            // An eye inside the scaled visual already follows it.
            if (eye.IsChildOf(visual.transform)) return;

            EyeRest rest = eye.GetComponent<EyeRest>();
            // Rest values are captured only once, before any change, so later frames scale from
            // the original position and not from an already scaled one.
            if (rest == null)
            {
                rest = eye.gameObject.AddComponent<EyeRest>();
                rest.LocalPosition = eye.localPosition;
                rest.InteractDistance = player.m_maxInteractDistance;
            }

            Vector3 wanted;
            if (TrentaMuspell.TryGetEyeHeight(player, out float height))
            {
                wanted = new Vector3(rest.LocalPosition.x, height, rest.LocalPosition.z);
            }
            else
            {
                float scale = visual.transform.localScale.y;
                if (scale < MinScale) return;
                // Example: rest (0, 1.6, 0.1) at scale 1.5 gives (0, 2.4, 0.15).
                wanted = rest.LocalPosition * scale;
            }
            // Writes only when the squared distance is over 1e-6, that is more than 0.001 units
            // off, so an unchanged frame does not touch the transform.
            if ((eye.localPosition - wanted).sqrMagnitude > 1e-6f)
                eye.localPosition = wanted;

            ApplyReach(player, rest, wanted);
        }

        // Reach stretches by the ratio of the wanted eye height to the rest one,
        // never below the rest value.
        private static void ApplyReach(Player player, EyeRest rest, Vector3 wantedEye)
        {
            // Guards against a zero divisor and an unrecorded reach.
            if (rest.InteractDistance <= 0f || rest.LocalPosition.y <= 0.0001f) return;
            // Example: rest eye y 1.6 and wanted 2.4 give resize 1.5, so a reach of 2 becomes 3; a
            // lower eye gives 1 and keeps the rest reach.
            float resize = Mathf.Max(1f, wantedEye.y / rest.LocalPosition.y);
            float wanted = rest.InteractDistance * resize;
            if (!Mathf.Approximately(player.m_maxInteractDistance, wanted))
                player.m_maxInteractDistance = wanted;
        }

        // Holds the rest values recorded the first time the eye is seen.
        private class EyeRest : MonoBehaviour
        {
            public Vector3 LocalPosition;
            public float InteractDistance;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        public static class Player_Update_EyeHeight_Patch
        {
            public static void Postfix(Player __instance)
            {
                Apply(__instance);
            }
        }
    }
}
