using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Lets the races that may build in troll caves do so. While the local player is of such a race
    // and stands in a troll cave, the pieces of every build tool in the inventory are allowed in
    // dungeons and the cave's own outright build ban is lifted; leaving the cave, or the race
    // changing, puts the pieces back. Placement refusals in or near a troll cave are logged.
    public class RaceCaveBuilding : MonoBehaviour
    {
        private const string CaveNameFragment = "TrollCave";

        // Distance past a troll cave location's radius that still counts as "in the cave".
        private const float RadiusSlack = 12f;

        // How near the nearest troll cave must be before a refusal is reported. Farther away these
        // refusals are ordinary building rules and reporting them would be noise.
        private const float ReportRadius = 100f;

        private const float CheckInterval = 0.25f;

        private float nextCheck;
        private bool allowing;
        private string lastReport;
        private string lastHow = "not checked yet";

        private void Update()
        {
            // Throttled: checked every CheckInterval seconds.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + CheckInterval;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (!SkadiRace.IsLocalSkadi() && !TrolRace.IsTrol())
            {
                Restore();
                return;
            }

            bool inside = IsInTrollCave(player, out string how);
            lastHow = how;

            if (inside && !allowing) Allow(player);
            else if (!inside && allowing) Restore();

            ReportWhyIfRefused(player);
        }

        // First the location that owns the player's position, then any troll cave location near
        // enough by its radius. `how` says which test answered, or why neither did.
        private static bool IsInTrollCave(Player player, out string how)
        {
            Vector3 feet = player.transform.position;

            Location direct = Location.GetLocation(feet, true);
            if (direct != null && IsTrollCave(direct))
            {
                LiftOutrightBan(direct);
                how = $"GetLocation -> {direct.gameObject.name}";
                return true;
            }

            foreach (Location location in FindObjectsByType<Location>(FindObjectsSortMode.None))
            {
                if (location == null || !IsTrollCave(location)) continue;
                if (Vector3.Distance(feet, location.transform.position) > location.GetMaxRadius() + RadiusSlack) continue;
                LiftOutrightBan(location);
                how = $"nearby -> {location.gameObject.name}";
                return true;
            }

            how = direct != null ? $"owned by '{direct.gameObject.name}', not a cave" : "no location owns this point";
            return false;
        }

        private static bool IsTrollCave(Location location)
        {
            return location.gameObject.name.IndexOf(CaveNameFragment, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // A troll cave may forbid building outright; that flag is cleared wherever the cave is found.
        private static void LiftOutrightBan(Location location)
        {
            if (!location.m_noBuild) return;
            location.m_noBuild = false;
            Jotunn.Logger.LogInfo($"[Races] '{location.gameObject.name}' also forbade building outright; cleared that too.");
        }

        // The pieces whose dungeon flag was switched on. The flag lives on shared prefabs, so it is
        // flipped for the duration of the stay and put back on leaving.
        private readonly List<Piece> flipped = new List<Piece>();

        private void Allow(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                PieceTable table = item?.m_shared?.m_buildPieces;
                if (table == null || table.m_pieces == null) continue;

                foreach (GameObject pieceObj in table.m_pieces)
                {
                    Piece piece = pieceObj != null ? pieceObj.GetComponent<Piece>() : null;
                    if (piece == null || piece.m_allowedInDungeons) continue;

                    piece.m_allowedInDungeons = true;
                    flipped.Add(piece);
                }
            }

            allowing = true;
            Jotunn.Logger.LogInfo($"[Races] In a troll cave: {flipped.Count} pieces temporarily allowed in dungeons.");
            player.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_build_this_cave_will_hold_what"));
        }

        // Sets back exactly what was flipped, rather than re-deriving the list.
        private void Restore()
        {
            if (!allowing) return;

            foreach (Piece piece in flipped)
            {
                if (piece != null) piece.m_allowedInDungeons = false;
            }

            Jotunn.Logger.LogInfo($"[Races] Left the troll cave: {flipped.Count} pieces set back to dungeon-forbidden.");
            flipped.Clear();
            allowing = false;
        }

        // The component going away must not leave a shared prefab edit behind.
        private void OnDestroy() => Restore();

        // Logs why a placement is being refused, once per distinct refusal, while in a troll cave or
        // near one.
        private void ReportWhyIfRefused(Player player)
        {
            // m_placementStatus is private, so it is read through a Traverse.
            object status = Traverse.Create(player).Field("m_placementStatus").GetValue();
            if (status == null) return;

            string statusName = status.ToString();

            if (statusName == "Valid")
            {
                lastReport = null;
                return;
            }

            // Measured from the player to the nearest troll cave.
            Vector3 feet = player.transform.position;
            string nearest = "<none in this world>";
            float distance = float.PositiveInfinity;
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.FindClosestLocation("TrollCave02", feet, out ZoneSystem.LocationInstance cave))
            {
                distance = Vector3.Distance(feet, cave.m_position);
                nearest = $"{distance:0} m away at {cave.m_position}";
            }

            if (!allowing && distance > ReportRadius) { lastReport = null; return; }

            string key = statusName + "|" + lastHow;
            if (key == lastReport) return;
            lastReport = key;

            Jotunn.Logger.LogInfo(
                $"[Races] Placement refused: {statusName} " +
                $"(in troll cave={allowing}, pieces flipped={flipped.Count}). " +
                $"Detection said: {lastHow}. " +
                $"Player at {feet}; nearest TrollCave02 mouth {nearest}.");
        }
    }
}
