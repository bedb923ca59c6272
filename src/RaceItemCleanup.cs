/*
 * Keeps a player's gear in line with their race, and their melee reach in line with their size.
 * PurgeForeignRaceItems first has AswidSpectralClaw clear its own items, then walks a copy of the
 * inventory, unequipping and removing each claw that does not belong to the player's race.
 * RaceMeleeReach wraps the melee and area attack routines. Its prefix scales range and ray widths
 * by the visual's world y scale and keeps the originals in Harmony state, and its finalizer puts
 * them back even when the attack throws. A debug key toggles a reach report for the local player
 * and also posts the Alfar debug reports.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Removes claw items that belong to a race other than the player's.
    /// </summary>
    public static class RaceItemCleanup
    {
        /// <summary>
        /// Unequips and removes every foreign-race claw item from the player's
        /// inventory.
        /// </summary>
        public static void PurgeForeignRaceItems(Player player)
        {
            if (player == null) return;
            AswidSpectralClaw.PurgeAll(player);
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            // Iterates a copy, so removing items cannot disturb the loop.
            List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            int purged = 0;
            foreach (ItemDrop.ItemData item in held)
            {
                if (item == null || !IsForeign(player, item)) continue;
                // Worn items are unequipped first, then removed.
                if (player.IsItemEquiped(item)) player.UnequipItem(item, false);
                inventory.RemoveItem(item);
                purged++;
            }
            if (purged > 0) Jotunn.Logger.LogInfo($"[RacesOfValheim] Purged {purged} foreign-race claw item(s) no longer matching this character's race.");
        }

        private static bool IsForeign(Player player, ItemDrop.ItemData item)
        {
            RaceClawSet owner = RaceClawSet.SetOwning(item);
            // An item owned by a set is foreign whenever that set differs from the player's,
            // including when For(player) returns null.
            if (owner != null) return owner != RaceClawSet.For(player);
            // Claws outside any race set belong to Sverm players.
            return SvermClawSlot.IsClaws(item) && !SvermVisuals.IsSvermPlayer(player);
        }
    }

    /// <summary>
    /// Scales melee range and ray width with the player's model scale for the
    /// length of the attack, then restores them. With debug on, reports the
    /// characters that lie ahead.
    /// </summary>
    [HarmonyPatch]
    internal static class RaceMeleeReach
    {
        /// <summary>
        /// Toggled by RaceMeleeReachDebugKey; it is static, so it covers every attack in the
        /// process.
        /// </summary>
        internal static bool DebugOn = false;

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
            yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
        }

        private static void Prefix(Attack __instance, Humanoid ___m_character, out Saved __state)
        {
            // The default state has Active false, so the finalizer leaves unscaled attacks alone.
            __state = default;
            if (!(___m_character is Player player)) return;
            float scale = ModelScale(player);
            // Scales at or under 1.001 are skipped, and ModelScale never returns less than 1, so
            // the fields are changed only for bodies above normal size.
            if (scale <= 1.001f) return;

            __state = new Saved
            {
                Active = true,
                Range = __instance.m_attackRange,
                RayWidth = __instance.m_attackRayWidth,
                RayWidthCharExtra = __instance.m_attackRayWidthCharExtra
            };

            // Example: range 1.5 and width 0.3 at scale 1.4 become 2.1 and 0.42 for this attack
            // only.
            __instance.m_attackRange *= scale;
            __instance.m_attackRayWidth *= scale;
            __instance.m_attackRayWidthCharExtra *= scale;

            if (DebugOn && player == Player.m_localPlayer)
                Report(__instance, player, scale, __state);
        }

        /// <summary>
        /// A finalizer runs even when the attack throws, so a scaled Attack always gets its
        /// original values back.
        /// </summary>
        private static void Finalizer(Attack __instance, Saved __state)
        {
            if (!__state.Active) return;
            __instance.m_attackRange = __state.Range;
            __instance.m_attackRayWidth = __state.RayWidth;
            __instance.m_attackRayWidthCharExtra = __state.RayWidthCharExtra;
        }

        private static float ModelScale(Player player)
        {
            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            // lossyScale includes parent scaling; a missing visual or a shrunken model counts as
            // 1, so reach never shrinks.
            return visual ? Mathf.Max(1f, visual.transform.lossyScale.y) : 1f;
        }

        private static void Report(Attack attack, Player player, float scale, Saved before)
        {
            Vector3 center = player.transform.position + Vector3.up * attack.m_attackHeight;
            Vector3 forward = player.transform.forward;
            float width = Mathf.Max(0.05f, attack.m_attackRayWidth);
            // Sweeps a sphere of the ray width, at least 0.05, forward from attack height, over a
            // distance cut short by that width so the sphere's front stops at the range.
            RaycastHit[] hits = Physics.SphereCastAll(
                center, width, forward, Mathf.Max(0f, attack.m_attackRange - width),
                LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv"),
                QueryTriggerInteraction.Ignore);

            var names = new List<string>();
            foreach (RaycastHit hit in hits)
            {
                // Each collider is resolved to its owning object so the player's own object can be
                // skipped.
                GameObject hitObject = Projectile.FindHitObject(hit.collider);
                if (hitObject == null || hitObject == player.gameObject) continue;
                // Unity's "(Clone)" suffix is stripped so names stay readable.
                names.Add($"{hitObject.name.Replace("(Clone)", "")} {hit.distance:0.0}m");
            }

            string line = $"[RoV reach] x{scale:0.00} {attack.m_attackType} " +
                $"range {before.Range:0.0}->{attack.m_attackRange:0.0} " +
                $"width {before.RayWidth:0.00}->{attack.m_attackRayWidth:0.00} " +
                $"height {attack.m_attackHeight:0.0} | " +
                (names.Count > 0 ? string.Join(", ", names) : "no character ahead");
            UnityEngine.Debug.Log(line);
            player.Message(MessageHud.MessageType.TopLeft, line);
        }

        /// <summary>
        /// Carries the values from before scaling from Prefix to Finalizer through Harmony's
        /// __state.
        /// </summary>
        private struct Saved
        {
            public bool Active;
            public float Range;
            public float RayWidth;
            public float RayWidthCharExtra;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class RaceMeleeReachDebugKey
    {
        private static void Postfix(Player __instance)
        {
            // Acts only for the local player, and only when the debug key is enabled in config.
            if (__instance != Player.m_localPlayer || !DebugConfig.EnableDebugKey.Value) return;
            if (!RaceInput.IsDownIgnoringHeldKeys(DebugConfig.DebugKey.Value)) return;

            RaceMeleeReach.DebugOn = !RaceMeleeReach.DebugOn;
            __instance.Message(MessageHud.MessageType.TopLeft,
                $"[RoV reach] debug {(RaceMeleeReach.DebugOn ? "on" : "off")}");
            // The same key also posts the Alfar debug reports.
            AlfarMiner.DebugReport(__instance);
            AlfarDroneAI.DebugReport(__instance);
        }
    }
}
