/*
 * Connects RaceClawSet to the game through Harmony for the local player. The Player.Update postfix
 * checks the activation key every frame and runs maintenance every half second, and unequipping
 * any other item triggers an extra maintenance pass. Further patches keep the claws from being
 * hidden or dragged and route unarmed hits through ApplyToUnarmedHit. RaceClawsConfig.Bind has to
 * run before these patches read ActivateKey and DurationSeconds.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // Polled from the local player's own Player.Update.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class RaceClaws_PlayerUpdate_Patch
    {
        /// <summary>
        /// Seconds between maintenance passes.
        /// </summary>
        private const float Interval = 0.5f;

        /// <summary>
        /// Static, so one schedule is shared whatever set the player has.
        /// </summary>
        private static float next;

        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            RaceClawSet claws = RaceClawSet.For(__instance);
            if (claws == null)
            {
                return;
            }

            // The key is handled before the maintenance interval below.
            if (RaceClawsConfig.ActivateKey.Value.IsDown() || RaceInput.ConsumePress(RaceClawsConfig.ActivateKey.Value))
            {
                // Activation is skipped while RaceInput reports input as not allowed, and only a
                // log line records the press.
                if (RaceInput.Allowed)
                {
                    claws.Activate(__instance);
                }
                else
                {
                    Jotunn.Logger.LogInfo("[" + claws.RaceId + "] Grow-claws key pressed but ignored: RaceInput.Allowed is false (a menu/GUI has focus).");
                }
            }

            // The key was checked every frame above, so presses between passes are not lost to
            // this gate.
            if (Time.time < next)
            {
                return;
            }
            // For example, a pass at Time.time 10.2 schedules the next one for 10.7.
            next = Time.time + Interval;

            claws.Maintain(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    public static class RaceClaws_UnequipItem_Patch
    {
        /// <summary>
        /// Re-runs maintenance when the local player unequips something other than the claws, so
        /// the claws can be equipped without waiting for the next interval; unequipping the claws
        /// themselves does not trigger a pass.
        /// </summary>
        public static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            RaceClawSet claws = RaceClawSet.For(player);
            if (claws == null)
            {
                return;
            }

            if (claws.IsClaws(item))
            {
                return;
            }

            claws.Maintain(player);
        }
    }

    // Keeps the claws from being hidden along with the other hand items.
    [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
    public static class RaceClaws_HideHandItems_Patch
    {
        /// <summary>
        /// Returning false skips the game's method entirely whenever the right hand holds the
        /// claws, so the other hand items stay shown as well.
        /// </summary>
        public static bool Prefix(Humanoid __instance)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            RaceClawSet claws = RaceClawSet.For(player);
            if (claws == null)
            {
                return true;
            }

            ItemDrop.ItemData right = Traverse.Create(__instance).Field<ItemDrop.ItemData>("m_rightItem").Value;
            return !claws.IsClaws(right);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    public static class RaceClaws_SetupDragItem_Patch
    {
        /// <summary>
        /// Blocks dragging only for claws of the local player's current race set, showing a centre
        /// message instead; other items, including other races' claws, drag normally.
        /// </summary>
        public static bool Prefix(ItemDrop.ItemData item)
        {
            RaceClawSet claws = RaceClawSet.SetOwning(item);
            if (claws == null)
            {
                return true;
            }

            if (Player.m_localPlayer == null || claws != RaceClawSet.For(Player.m_localPlayer))
            {
                return true;
            }

            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_claws_they_are_part_hands"));
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class RaceClaws_Damage_Patch
    {
        /// <summary>
        /// Runs before damage is applied to any Character, on whichever client calls Damage; only
        /// unarmed hits by a player whose race has a set are changed.
        /// </summary>
        public static void Prefix(HitData hit)
        {
            if (hit == null || hit.m_skill != Skills.SkillType.Unarmed)
            {
                return;
            }

            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null)
            {
                return;
            }

            RaceClawSet claws = RaceClawSet.For(attacker);
            if (claws == null)
            {
                return;
            }

            claws.ApplyToUnarmedHit(hit, attacker);
        }
    }

    // configuration
    public static class RaceClawsConfig
    {
        public static ConfigEntry<KeyboardShortcut> ActivateKey;
        public static ConfigEntry<float> DurationSeconds;

        /// <summary>
        /// The default key is K and the default duration is 120 seconds, and the duration is
        /// limited to the 10 to 600 second range.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            ActivateKey = config.Bind("Race Claws - Keybinds", "Grow Claws", new KeyboardShortcut(KeyCode.K),
                new ConfigDescription("Grows the claws (Aswid: Claws of the Beast, Fenrir: Cursed Claws) for the duration below. Pressed again mid-window, restarts the timer instead of stacking."));
            DurationSeconds = config.Bind("Race Claws - Skill", "Duration", 120f,
                new ConfigDescription("Seconds the claws stay grown before retracting on their own. The remaining time shows under the claws' own icon in the buff bar.", new AcceptableValueRange<float>(10f, 600f)));
        }
    }
}
