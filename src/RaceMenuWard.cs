/*
 * Provides a buildable ward that opens the race menu and turns boss drops into personal
 * progression. Register clones guard_stone into a hammer piece without its private-area component
 * or original costs, charging two Wood instead. When the local player spawns, one copy is placed
 * near the start temple once per world, and the piece is taught to that player.
 * RaceMenuWardBehavior answers hover and interaction on a placed ward, opening the menu UI or
 * raising the personal progression state from a boss drop.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceMenuWard
    {
        public const string PrefabName = "RaceMenuWard";
        /// <summary>
        /// A world global key; once it is set, no later spawn places another starter ward.
        /// </summary>
        private const string PlacedKey = "RacesOfValheim_StarterWardPlaced";
        private const float SpawnRadius = 14f;
        private const float ClearanceRadius = 2.5f;

        public static void Register()
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "guard_stone");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("Could not clone guard_stone; Race Menu Ward not registered.");
                return;
            }

            var privateArea = prefab.GetComponent<PrivateArea>();
            // Removing PrivateArea drops the guard stone's protected-area component from the
            // clone.
            if (privateArea != null) Object.DestroyImmediate(privateArea);

            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_craftingStation = null;
                // Clears the cloned station and costs; the PieceConfig below supplies the new cost
                // of two recoverable Wood.
                piece.m_resources = new Piece.Requirement[0];
            }

            prefab.AddComponent<RaceMenuWardBehavior>();

            var info = new PieceConfig
            {
                Name        = "$rov_piece_racemenuward_name",
                Description = "$rov_piece_racemenuward_desc",
                PieceTable  = PieceTables.Hammer,
                Category    = PieceCategories.Misc,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 2, 0, true),
                },
            };
            var custom = new CustomPiece(prefab, false, info);
            PieceManager.Instance.AddPiece(custom);
        }

        public static void TryPlaceAtSpawn()
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;
            // Any peer that spawns may place it; the world-wide global key keeps it to one.
            if (ZNet.instance == null) return;
            if (ZoneSystem.instance.GetGlobalKey(PlacedKey)) return;

            Vector3 start;
            // The start temple's location icon position is the anchor; without it, nothing is
            // placed.
            if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out start)) return;

            var prefab = ZNetScene.instance.GetPrefab(PrefabName);
            if (prefab == null) return;

            Vector3 spot;
            if (!TryFindClearSpot(start, out spot)) return;

            Object.Instantiate(prefab, spot, Quaternion.identity);
            // The key is set only after a successful instantiate, so any early return above leaves
            // placement to a later spawn.
            ZoneSystem.instance.SetGlobalKey(PlacedKey);
            Jotunn.Logger.LogInfo($"Placed the starter Race Menu Ward near spawn at {spot}.");
        }

        public static void EnsureKnown(Player player)
        {
            if (player == null) return;
            var prefab = PrefabManager.Instance.GetPrefab(PrefabName);
            if (prefab == null) { Jotunn.Logger.LogWarning("RaceMenuWard prefab missing; cannot teach the piece."); return; }
            var piece = prefab.GetComponent<Piece>();
            if (piece == null) { Jotunn.Logger.LogWarning("RaceMenuWard has no Piece component."); return; }

            // Teaches the piece through the private AddKnownPiece, then rebuilds the available
            // pieces list. This runs on every local spawn.
            var playerTraverse = Traverse.Create(player);
            playerTraverse.Method("AddKnownPiece", new object[] { piece }).GetValue();
            playerTraverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        private static bool TryFindClearSpot(Vector3 centre, out Vector3 result)
        {
            int blockers = LayerMask.GetMask(
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "vehicle"
            );
            // Tries 12 points, one every 30 degrees, on a 14-unit circle starting along +X. The
            // first point above water wins if a 2.5-radius sphere centred 1.5 above the ground
            // touches none of the blocker layers.
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f * Mathf.Deg2Rad;
                var p = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * SpawnRadius;
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                if (p.y < ZoneSystem.instance.m_waterLevel) continue;
                if (Physics.CheckSphere(p + Vector3.up * 1.5f, ClearanceRadius, blockers)) continue;
                result = p;
                return true;
            }
            // When every candidate fails, falls back to 14 units along -Z with no water or
            // clearance check, so the method always returns true.
            result = centre + new Vector3(0f, 0f, -SpawnRadius);
            result.y = ZoneSystem.instance.GetGroundHeight(result);
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class RaceMenuWardSpawnPatch
    {
        public static void Postfix(Player __instance)
        {
            // Only the local client's own spawn places the ward and teaches the piece.
            if (__instance != Player.m_localPlayer) return;
            RaceMenuWard.TryPlaceAtSpawn();
            RaceMenuWard.EnsureKnown(__instance);
        }
    }

    public class RaceMenuWardBehavior : MonoBehaviour, Hoverable, Interactable
    {
        public float GetHoverOffset() => 0f;

        public string GetHoverName() => "$rov_piece_racemenuward_name";

        public string GetHoverText()
        {
            // The hover text shows the progression mode, the boss token for the current state, and
            // that state out of MaxState.
            var progression = BossProgressionManager.UsePersonalProgression ? ModText.Get("rov_hover_ward_personal") : ModText.Get("rov_hover_ward_world");
            int state = BossProgressionManager.GetCurrentProgressionState();
            string currentBoss = BossProgressionManager.GetBossTokenForState(state);
            return ModText.Get("rov_hover_ward_race_menu_ward_progression_open", progression, currentBoss, state, BossProgressionManager.MaxState);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold interactions and non-local users are ignored; a tap by the local player opens
            // the menu.
            if (hold) return false;
            if (user != Player.m_localPlayer) return false;

            RaceMenuWardUI.Show();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || item == null) return false;

            string dropName    = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            int    wardState;
            // The item is recognised by its drop prefab's name in BossDropStates; anything else
            // only gets a message.
            if (dropName == null || !BossProgressionManager.BossDropStates.TryGetValue(dropName, out wardState))
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_ward_ward_has_no_use_that"));
                return true;
            }

            if (!BossProgressionManager.UsePersonalProgression)
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_ward_switch_personal_progression_first"));
                return true;
            }

            // Refuses a drop at or below the current personal state. Otherwise one item is
            // consumed and the state jumps straight to the drop's: at state 2, a drop mapped to 4
            // sets 4.
            if (BossProgressionManager.PersonalState >= wardState)
            {
                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_ward_already_carry_s_power", BossProgressionManager.GetBossTokenForState(wardState)));
                return true;
            }

            Player.m_localPlayer.GetInventory().RemoveOneItem(item);
            BossProgressionManager.PersonalState = wardState;
            user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_ward_s_power_yours", BossProgressionManager.GetBossTokenForState(wardState)));

            RefreshRaceState();
            return true;
        }

        /// <summary>
        /// Re-runs the local player's private SetupEquipment after the progression change; it does
        /// nothing when there is no local player.
        /// </summary>
        public static void RefreshRaceState()
        {
            if (Player.m_localPlayer == null) return;
            Traverse.Create(Player.m_localPlayer).Method("SetupEquipment").GetValue();
        }
    }
}
