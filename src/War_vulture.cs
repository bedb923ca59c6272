/*
 * Binds the War Vulture settings and decides from a player's race whether the vulture may be used.
 * A HUD gauge for the bird's wind is cloned from vanilla's mount stamina bar, placed under the
 * stamina bar and driven by reflection on the clone's GuiBar script. Create builds and validates
 * the gauge or returns null, Refresh pushes the mount's WindFraction into it, and Dispose destroys
 * the clone.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    // Configuration for the War Vulture.
    public static class WarVultureConfig
    {
        /// <summary>
        /// Null until Bind runs; RaceAllowed then treats the list as empty and allows everyone.
        /// </summary>
        public static ConfigEntry<string> AllowedRaces;

        public static ConfigEntry<float> CruiseSpeed;
        public static ConfigEntry<float> SprintSpeed;
        public static ConfigEntry<float> SprintSeconds;
        public static ConfigEntry<float> RechargeSeconds;
        public static ConfigEntry<float> LandingSpeed;

        public static ConfigEntry<float> HandModelScale;
        public static ConfigEntry<float> MountSize;
        public static ConfigEntry<string> SeatBone;
        public static ConfigEntry<float> SeatNudgeY;
        public static ConfigEntry<float> SeatNudgeZ;

        public static ConfigEntry<bool> ShowStaminaBar;

        /// <summary>
        /// Must be called before any entry is read, since every field stays null until then.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            AllowedRaces = config.Bind("War Vulture - Access", "Allowed races",
                "Furling,Dvergar",
                new ConfigDescription("Comma separated list of race ids that can call the vulture. " +
                    "In anyone else's hands the item is an inert trophy on a stick. " +
                    "Leave empty to let every race ride."));

            CruiseSpeed = config.Bind("War Vulture - Flight", "Cruise speed", 7f,
                new ConfigDescription("Metres per second with the run key up. This one is unlimited - " +
                    "vultures stay up for hours."));
            SprintSpeed = config.Bind("War Vulture - Flight", "Sprint speed", 13f,
                new ConfigDescription("Metres per second while the run key is held and the bird still has " +
                    "wind in it."));
            SprintSeconds = config.Bind("War Vulture - Flight", "Sprint seconds", 10f,
                new ConfigDescription("How long full speed lasts before the bird drops back to cruise."));
            RechargeSeconds = config.Bind("War Vulture - Flight", "Recharge seconds", 10f,
                new ConfigDescription("How long a spent bird takes to fill up again. It recharges in the air " +
                    "as soon as the run key is released - landing is not required."));
            LandingSpeed = config.Bind("War Vulture - Flight", "Landing speed", 12f,
                new ConfigDescription("Metres per second of the automatic descent after the dismount click. " +
                    "The controls are ignored until the ground arrives."));

            HandModelScale = config.Bind("War Vulture - Model", "Hand model scale", 0.6f,
                new ConfigDescription("Size of the vulture trophy carried in hand, as a fraction of the real " +
                    "trophy. 0.6 is the 40% smaller that was asked for."));
            MountSize = config.Bind("War Vulture - Model", "Mount size", 7.75f,
                new ConfigDescription("Largest dimension of the bird under the rider, in metres. 7.75 is the " +
                    "vanilla Volture's own mesh, wings included."));
            SeatBone = config.Bind("War Vulture - Model", "Seat bone", "",
                new ConfigDescription("Name (or part of a name) of the bone on the vulture's skeleton the " +
                    "rider sits on. Empty picks the last spine/chest bone automatically, which is what the " +
                    "bird actually flies with."));
            SeatNudgeY = config.Bind("War Vulture - Model", "Seat nudge Y", 0f,
                new ConfigDescription("Fine adjustment up (+) or down (-) from the seat bone, in metres. " +
                    "Zero means exactly on the bone."));
            SeatNudgeZ = config.Bind("War Vulture - Model", "Seat nudge Z", 0f,
                new ConfigDescription("Fine adjustment forward (+) or back (-) from the seat bone, in metres."));

            ShowStaminaBar = config.Bind("War Vulture - Interface", "Show stamina bar", true,
                new ConfigDescription("Draws the bird's own wind as a bar under the player's stamina, cloned " +
                    "from vanilla's mount stamina bar."));
        }

        // The player's race id, from the player's custom data or the synced
        // ZDO key. Null when not set.
        public static string RaceOf(Player player)
        {
            // Custom data wins over the synced ZDO value; empty strings on either side count as
            // unset.
            if (player == null) return null;
            if (player.m_customData != null &&
                player.m_customData.TryGetValue("Race", out string v) && !string.IsNullOrEmpty(v)) return v;

            ZNetView view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                string synced = view.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(synced)) return synced;
            }
            return null;
        }

        // An empty list means everybody may.
        public static bool RaceAllowed(string race)
        {
            // Matching trims both sides and ignores case, so " dvergar" matches "Furling,
            // Dvergar".
            string list = AllowedRaces?.Value;
            if (string.IsNullOrEmpty(list)) return true;
            // With a non-empty list, a player whose race is unknown is refused.
            if (string.IsNullOrEmpty(race)) return false;

            foreach (string token in list.Split(','))
                if (token.Trim().Equals(race.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    // The bird's own wind, drawn as a bar under the player's stamina.
    //
    // The bar is a copy of vanilla's mount stamina bar (Hud.m_mountStaminaBar)
    // placed directly under the stamina bar and told the mount's values. The
    // copy keeps the vanilla bar's border art and easing.
    public class WarVultureHud
    {
        // Where the bar sits relative to the stamina bar it borrows its
        // position from. Two bar heights keeps the pair from touching.
        private const float BelowStaminaPixels = 24f;

        /// <summary>
        /// The mount whose WindFraction the bar shows.
        /// </summary>
        private readonly WarVultureMount mount;
        /// <summary>
        /// The cloned bar object, owned by this instance and destroyed by Dispose.
        /// </summary>
        private readonly GameObject barObject;
        private readonly Component guiBar;
        /// <summary>
        /// GuiBar.SetValue(float), looked up once in Create and reused on every Refresh.
        /// </summary>
        private readonly System.Reflection.MethodInfo setValue;

        /// <summary>
        /// Private so instances come only from Create, after the clone and SetValue have been
        /// found.
        /// </summary>
        private WarVultureHud(WarVultureMount mount, GameObject barObject, Component guiBar,
            System.Reflection.MethodInfo setValue)
        {
            this.mount = mount;
            this.barObject = barObject;
            this.guiBar = guiBar;
            this.setValue = setValue;
        }

        public static WarVultureHud Create(WarVultureMount mount)
        {
            Hud hud = Hud.instance;
            // Returns null whenever a part is missing; callers must cope with having no gauge.
            if (hud == null) return null;

            // m_mountStaminaBar is read through Traverse because it is not public.
            Component original = Traverse.Create(hud).Field("m_mountStaminaBar").GetValue<Component>();
            RectTransform staminaRoot = hud.m_staminaBar2Root;
            if (original == null || staminaRoot == null || staminaRoot.parent == null)
            {
                Jotunn.Logger.LogWarning("[WarVulture] The vanilla mount stamina bar or the stamina bar root " +
                    "could not be found, so the bird flies without a gauge.");
                return null;
            }

            // Parented to the stamina root's parent so the copy shares its space and anchoring.
            GameObject copy = Object.Instantiate(original.gameObject, staminaRoot.parent);
            copy.name = "WarVultureWindBar";

            RectTransform rect = copy.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = staminaRoot.anchorMin;
                rect.anchorMax = staminaRoot.anchorMax;
                rect.pivot = staminaRoot.pivot;
                // Copies the stamina root's anchors, pivot and scale, then moves down by
                // BelowStaminaPixels.
                rect.anchoredPosition = staminaRoot.anchoredPosition + new Vector2(0f, -BelowStaminaPixels);
                rect.localScale = staminaRoot.localScale;
            }
            copy.SetActive(true);

            // GuiBar is the vanilla mount bar's own script, found by name and
            // driven through reflection.
            Component guiBar = copy.GetComponent("GuiBar");
            // Only the overload taking one float is accepted.
            System.Reflection.MethodInfo setValue = guiBar != null
                ? guiBar.GetType().GetMethod("SetValue", new[] { typeof(float) }) : null;
            if (setValue == null)
            {
                Jotunn.Logger.LogWarning("[WarVulture] The cloned bar has no GuiBar.SetValue(float) to drive, " +
                    "so it would have sat there full forever; it was removed.");
                // A bar that could not be driven is destroyed rather than left showing full.
                Object.Destroy(copy);
                return null;
            }

            TintBrown(guiBar);

            return new WarVultureHud(mount, copy, guiBar, setValue);
        }

        // The copy is "wind" rather than "mount stamina", so it gets its own
        // colour. SetColor is GuiBar's own method and is looked up the same
        // way as SetValue.
        private static void TintBrown(Component bar)
        {
            // When GuiBar has no SetColor(Color), the bar keeps its vanilla colour.
            System.Reflection.MethodInfo setColor = bar.GetType().GetMethod("SetColor", new[] { typeof(Color) });
            if (setColor == null) return;
            setColor.Invoke(bar, new object[] { new Color(0.72f, 0.55f, 0.32f, 1f) });
        }

        // Hands the mount's wind fraction to the bar.
        public void Refresh()
        {
            // Any missing part makes Refresh a no-op rather than an error.
            if (barObject == null || guiBar == null || setValue == null) return;
            if (mount == null) return;

            // The fraction is boxed into an argument array on each call.
            setValue.Invoke(guiBar, new object[] { mount.WindFraction });
        }

        public void Dispose()
        {
            // Only the cloned bar is destroyed; the mount and the vanilla bar are left alone.
            if (barObject != null) Object.Destroy(barObject);
        }
    }
}
