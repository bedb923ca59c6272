/*
 * Lets the two scaling hammers change their build factor with Alt and the mouse wheel, and shows
 * the factor as floating text. The text appears over the placement ghost, or over the hovered
 * piece when the repair tool is selected. On each UpdatePlacement call, the patch first saves the
 * rotation and turns gathered wheel movement into step nudges of the hammer's config entry.
 * Afterwards it puts the rotation back and refreshes the label. Two statics hold the label's
 * target and value, so the text is only redrawn when one of them changes.
 */
using BepInEx.Configuration;
using Jotunn;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// How the Troll's Hammer and the Shrink Hammer are scaled while building: the Alt key held during
    /// placement turns the mouse wheel into the scale rather than the rotation, and the factor is shown
    /// against the piece being shaped.
    ///
    /// Each hammer has its own factor, so the tool in hand decides which config setting the wheel
    /// changes, and the readout follows it the same way.
    /// </summary>
    public static class BuildScale
    {
        /// <summary>
        /// One notch of the wheel, and what the factor rounds to.
        /// </summary>
        public const float Step = 0.05f;

        /// <summary>
        /// The setting a hammer scales by, or null for one it does not act on. The Shrink Hammer's factor
        /// shrinks while the Troll's Hammer's inflates, so the two are kept apart rather than assumed to
        /// respond the same way.
        /// </summary>
        public static ConfigEntry<float> EntryFor(ItemDrop.ItemData item)
        {
            // Only these two hammers have an entry; any other item yields null, which turns
            // scaling and the label off.
            if (TrolsHammerItem.IsTrolsHammer(item))
                return TrolsHammerConfig.ScaleFactor;
            if (ShrinkHammerItem.IsShrinkHammer(item))
                return ShrinkHammerConfig.ScaleFactor;
            return null;
        }

        /// <summary>
        /// The factor the hammer in hand builds at, or 1 for any other item.
        /// </summary>
        public static float For(ItemDrop.ItemData item)
        {
            // Supplies the value the label shows; an item that is neither hammer builds at 1.
            if (TrolsHammerItem.IsTrolsHammer(item))
                return TrolsHammerConfig.ActiveFactor();
            if (ShrinkHammerItem.IsShrinkHammer(item))
                return ShrinkHammerConfig.ActiveFactor();
            return 1.0f;
        }

        /// <summary>
        /// Left or right Alt.
        /// </summary>
        public static bool AltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Moves the setting by the given number of steps, rounded to the step and clamped to the
        /// setting's own range.
        /// </summary>
        public static void Nudge(ConfigEntry<float> entry, int steps)
        {
            // The bounds come from the entry's AcceptableValueRange when it has one; otherwise
            // 0.25 to 3 is used.
            var range = entry.Description.AcceptableValues as AcceptableValueRange<float>;
            var min = range != null ? range.MinValue : 0.25f;
            var max = range != null ? range.MaxValue : 3.0f;

            // Rounding moves off-grid values back onto the 0.05 grid. Example: 1.02 nudged by +1
            // gives 1.07, which is 21.4 steps; that rounds to 21 and stores 1.05. With a max of
            // 3.0, one step up from 3.0 clamps back to 3.0.
            var stepped = Mathf.Round((entry.Value + steps * Step) / Step) * Step;
            entry.Value = Mathf.Clamp(stepped, min, max);
        }

        /// <summary>
        /// The object currently carrying the label and the value shown on it, so Show can skip
        /// drawing the same text on every call.
        /// </summary>
        static GameObject s_labelled;
        static float s_shown;

        /// <summary>
        /// With the repair tool selected the hovered piece carries the size it was built at; otherwise
        /// the placement ghost carries the hammer's factor when it is not the default.
        /// </summary>
        public static void UpdateLabel(Player player, GameObject ghost)
        {
            // Without a Chat instance there is nothing to draw on, and any existing label is left
            // as it is.
            if (Chat.instance == null)
                return;

            // The label needs place mode and a scaling hammer in the right hand; otherwise it is
            // removed.
            var entry = player != null && player.InPlaceMode() ? EntryFor(player.RightItem) : null;
            if (entry == null)
            {
                ClearLabel();
                return;
            }

            // With the repair tool, the label follows whichever piece is hovered and shows its
            // stored build size.
            var hovered = player.GetSelectedPiece();
            if (hovered != null && hovered.m_repairPiece)
            {
                var target = player.GetHoveringPiece();
                if (target != null)
                    Show(target.gameObject, BuiltSize(target));
                else
                    ClearLabel();
                return;
            }

            var value = For(player.RightItem);
            // The ghost is labelled only when it is active and the factor differs from the entry's
            // default. Mathf.Approximately absorbs float noise, so a factor at the default shows
            // nothing.
            if (ghost != null && ghost.activeInHierarchy && !Mathf.Approximately(value, (float)entry.DefaultValue))
                Show(ghost, value);
            else
                ClearLabel();
        }

        /// <summary>
        /// The factor a hovered piece was built at, or 1 for a piece that carries no stamp.
        /// </summary>
        static float BuiltSize(Piece piece)
        {
            // Each null-conditional step lets a piece without a net view or ZDO fall through to 0.
            // That value, like a missing or zero stamp, reads as 1.
            var built = piece.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(TrolsHammerScaling.ScaleKey, 0f) ?? 0f;
            return built > 0f ? built : 1.0f;
        }

        static void Show(GameObject target, float value)
        {
            // Same target and same value, so the text is already right.
            if (target == s_labelled && Mathf.Approximately(value, s_shown))
                return;

            ClearLabel();
            // Removes any previous label, then places the new text 0.3 above the height from
            // TopOf. The value is printed with two decimals, for example 1.05.
            Chat.instance.SetNpcText(target, Vector3.up * (TopOf(target) + 0.3f), 30.0f, 0.0f, "", ModText.Get("rov_msg_build_scale", value.ToString("0.00")), false);
            s_labelled = target;
            s_shown = value;
        }

        static void ClearLabel()
        {
            if (s_labelled != null && Chat.instance != null)
                Chat.instance.ClearNpcText(s_labelled);
            // Cleared even when Chat is gone, so the next Show always redraws.
            s_labelled = null;
        }

        /// <summary>
        /// How far up the label needs to stand: the top of the highest renderer above the object's
        /// origin, at least half a unit.
        /// </summary>
        static float TopOf(GameObject ghost)
        {
            // Renderer bounds are in world space, so the top is measured from the object's origin
            // height. Example: an origin at y 10 and a renderer reaching 12.4 give 2.4, while a
            // flat piece still gets 0.5.
            var top = 0.5f;
            foreach (var renderer in ghost.GetComponentsInChildren<Renderer>())
                top = Mathf.Max(top, renderer.bounds.max.y - ghost.transform.position.y);
            return top;
        }
    }

    /// <summary>
    /// The wheel normally turns pieces; with Alt held it turns the placement factor instead.
    ///
    /// The rotation is read before Player.UpdatePlacement and restored after it, so the wheel
    /// does not also turn the piece while Alt is held.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacement")]
    public static class BuildScaleScrollPatch
    {
        /// <summary>
        /// Wheel movement gathered across calls while Alt is held, until it crosses the player's
        /// scroll threshold.
        /// </summary>
        static float s_scroll;

        static void Prefix(Player __instance, bool takeInput, int ___m_placeRotation, out int __state)
        {
            // Captured before any early return, so the postfix always has a rotation to restore.
            __state = ___m_placeRotation;

            if (!takeInput || __instance != Player.m_localPlayer)
                return;
            if (!__instance.InPlaceMode() || !BuildScale.AltHeld())
                return;

            var entry = BuildScale.EntryFor(__instance.RightItem);
            if (entry == null)
                return;

            // Each crossing of the threshold, in either direction, gives exactly one step and
            // resets the sum to zero.
            s_scroll += ZInput.GetMouseScrollWheel();
            if (s_scroll > __instance.m_scrollAmountThreshold)
            {
                s_scroll = 0f;
                BuildScale.Nudge(entry, 1);
            }
            if (s_scroll < -__instance.m_scrollAmountThreshold)
            {
                s_scroll = 0f;
                BuildScale.Nudge(entry, -1);
            }
        }

        static void Postfix(Player __instance, int __state,
                            ref int ___m_placeRotation, ref float ___m_scrollCurrAmount,
                            GameObject ___m_placementGhost)
        {
            if (__instance != Player.m_localPlayer)
                return;

            // Undoes whatever the original method did to the rotation on this call and zeroes its
            // scroll accumulator, so the wheel does not also turn the piece.
            if (BuildScale.AltHeld() && BuildScale.EntryFor(__instance.RightItem) != null)
            {
                ___m_placeRotation = __state;
                ___m_scrollCurrAmount = 0f;
            }

            // Runs for the local player whatever keys are held, so the label clears as soon as the
            // hammer is put away.
            BuildScale.UpdateLabel(__instance, ___m_placementGhost);
        }
    }
}
