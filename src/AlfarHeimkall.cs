/*
 * Stops a lethal blow on the local Alfar and teleports her home instead. A postfix on ApplyDamage
 * sees her health at zero while she is not yet dead, and TryTrigger then moves her to her bed or
 * the world spawn. It sets her to 1 health, clears her status effects, opens a window of local
 * invulnerability read by the shield patch, and stamps a cooldown. The cooldown is kept as a
 * world-time stamp in the player's custom data. Remaining derives the time left from that stamp
 * and the boss tier, and SyncIcon keeps the status icon in step with it.
 */
using HarmonyLib;
using RacesOfValheim;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Heimkall: a lethal blow sends an Alfar home instead, to her bed or else the world's original
    /// spawn point, with 1 health, a few seconds of invulnerability and a cooldown kept in world time.
    /// </summary>
    public static class AlfarHeimkall
    {
        /// <summary>
        /// Key in the player's custom data; its value is the world time of the last return, written
        /// as text.
        /// </summary>
        private const string TimerKey = "Alfar_HeimkallAt";

        /// <summary>
        /// Time at which the current invulnerability ends, read by the ApplyDamage patch in
        /// <see cref="AlfarEitr"/>.
        /// </summary>
        public static float InvulnerableUntil;

        /// <summary>
        /// Throttle for SyncIcon, shared across calls and players.
        /// </summary>
        private static float nextIconSync;

        /// <summary>Seconds the cooldown runs, shorter as the bosses fall.</summary>
        public static float CooldownSeconds()
        {
            // Tier 8 or higher uses the post-Fader minutes and tier 6 or 7 the post-Yagluth ones;
            // anything lower uses the base value. Example: 30 base minutes gives 1800 s.
            int tier = BossProgressionManager.GetCurrentProgressionState();
            float minutes = tier >= 8
                ? AlfarConfig.HeimkallMinutesAfterFader.Value
                : tier >= 6
                    ? AlfarConfig.HeimkallMinutesAfterYagluth.Value
                    : AlfarConfig.HeimkallMinutes.Value;
            return minutes * 60f;
        }

        /// <summary>
        /// Time left on her timer. World time, never a clock on this device: a quit resumes where it
        /// was left, and the same moment means the same thing on every client.
        /// </summary>
        public static float Remaining(Player player)
        {
            if (player == null || player.m_customData == null || ZNet.instance == null)
            {
                return 0f;
            }
            // A missing or unparsable stamp counts as no cooldown, which is also how ResetTimer
            // clears it.
            if (!player.m_customData.TryGetValue(TimerKey, out string text) ||
                !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double returnedAt))
            {
                return 0f;
            }
            // The cooldown is recomputed from the current tier on every read, so defeating a boss
            // shortens a timer that is already running. Example: stamped at 1000 s, now 1600 s,
            // cooldown 1800 s, gives 1200 s left.
            double elapsed = ZNet.instance.GetTimeSeconds() - returnedAt;
            float cooldown = CooldownSeconds();
            // A timer stamped in the future or implausibly long ago (another world's clock) counts as spent.
            if (elapsed < 0.0 || elapsed > 1e9)
            {
                return 0f;
            }
            return Mathf.Max(0f, cooldown - (float)elapsed);
        }

        /// <summary>True once enough world time has passed since the last return.</summary>
        public static bool IsReady(Player player)
        {
            return Remaining(player) <= 0f;
        }

        /// <summary>Starts a full cooldown from now.</summary>
        public static void StartTimer(Player player)
        {
            if (player == null || ZNet.instance == null)
            {
                return;
            }
            // "R" with the invariant culture writes the double so it parses back to the same value
            // on any locale.
            player.m_customData[TimerKey] = ZNet.instance.GetTimeSeconds().ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Clears the cooldown, so the return is ready at once.</summary>
        public static void ResetTimer(Player player)
        {
            if (player != null && player.m_customData != null)
            {
                player.m_customData.Remove(TimerKey);
            }
            // The icon is cleared at the same moment, without waiting for SyncIcon's next check.
            AlfarStatusEffects.ClearTimer("heimkall");
        }

        /// <summary>
        /// Keeps the status icon in line with the timer, checked every two seconds: shown while time
        /// remains, cleared once it has run out.
        /// </summary>
        public static void SyncIcon(Player player)
        {
            // Runs at most once every two seconds, so the icon can lag the timer by up to that
            // long.
            if (Time.time < nextIconSync)
            {
                return;
            }
            nextIconSync = Time.time + 2f;
            float remaining = Remaining(player);
            bool shown = AlfarStatusEffects.HasTimer("heimkall");
            if (remaining > 0f && !shown)
            {
                AlfarStatusEffects.ShowTimer("heimkall", remaining);
            }
            else if (remaining <= 0f && shown)
            {
                AlfarStatusEffects.ClearTimer("heimkall");
            }
        }

        /// <summary>
        /// Makes the return. <paramref name="force"/> skips the cooldown check.
        /// </summary>
        public static bool TryTrigger(Player player, string reason, bool force = false)
        {
            // Without force, a cooldown still running returns false, and the blow that called it
            // is left to kill her.
            if (player == null || (!force && !IsReady(player)))
            {
                return false;
            }

            bool hasBed;
            Vector3 home = FindDestination(out hasBed);
            // Destinations more than 100 m away are passed to TeleportTo as a distant teleport.
            bool distant = Vector3.Distance(player.transform.position, home) > 100f;
            bool teleported = player.TeleportTo(home, player.transform.rotation, distant);

            // Health and status effects are set after the teleport is started; Ensure then puts
            // the mod's own effects back after they were all removed.
            player.SetHealth(1f);
            player.GetSEMan().RemoveAllStatusEffects(true);
            AlfarStatusEffects.Ensure(player);

            // Invulnerability starts at the moment of the trigger, covering the teleport itself.
            InvulnerableUntil = Time.time + AlfarConfig.HeimkallInvulnerableSeconds.Value;
            StartTimer(player);
            AlfarStatusEffects.ShowTimer("heimkall", CooldownSeconds());

            Jotunn.Logger.LogInfo($"[Alfar] Heimkall ({reason}): teleported={teleported} to {home}; " +
                                  $"next in {CooldownSeconds() / 60f:0} min.");
            player.Message(MessageHud.MessageType.Center,
                ModText.Get(hasBed ? "rov_msg_alfar_heimkall" : "rov_msg_alfar_heimkall_nobed"));
            return true;
        }

        /// <summary>
        /// The bed's spawn point (raised a little so the player lands on top of it rather than
        /// inside it), else the world's original spawn point, set above the terrain.
        /// </summary>
        private static Vector3 FindDestination(out bool bed)
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // A custom spawn point on the profile counts as a bed.
            bed = profile != null && profile.HaveCustomSpawnPoint();
            if (bed)
            {
                return profile.GetCustomSpawnPoint() + Vector3.up * 0.5f;
            }
            Vector3 origin = PlayerProfile.m_originalSpawnPoint;
            if (WorldGenerator.instance != null)
            {
                float height = WorldGenerator.instance.GetHeight(origin.x, origin.z);
                // The ground height is raised to at least 30 and one more metre is added, so the
                // origin's y is never below 31.
                origin.y = Mathf.Max(height, 30f) + 1f;
            }
            return origin;
        }

        /// <summary>
        /// Runs after every hit on the local player: a blow that left an Alfar at zero health, not yet
        /// dead, sends her home instead.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage", new System.Type[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) })]
        public static class Alfar_Heimkall_Patch
        {
            public static void Postfix(Character __instance)
            {
                // Only the local player is checked, so the return always runs on the client that
                // controls her.
                if (!(__instance is Player player) || player != Player.m_localPlayer)
                {
                    return;
                }
                if (!AlfarVisuals.IsAlfarPlayer(player))
                {
                    return;
                }
                // Health at zero or below with IsDead still false means this blow was lethal and
                // death has not yet been processed.
                if (player.IsDead() || player.GetHealth() > 0f)
                {
                    return;
                }
                TryTrigger(player, "lethal blow");
            }
        }
    }
}
