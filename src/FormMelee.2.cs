using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Line-of-reach checks for form melee swings. A collider is reached if the
    /// line from the eye to its centre is clear of cover, or else the line from
    /// the attack point to its nearest point.
    /// </summary>
    internal static class FormMelee
    {
        private static readonly int CoverMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        private static readonly RaycastHit[] rayHits = new RaycastHit[16];

        public static bool CanReach(Vector3 eye, Vector3 attackPoint, Collider hit, IDestructible target, out string blockedBy)
        {
            var bounds = hit.bounds;
            if (Clear(eye, bounds.center, target, out blockedBy)) return true;
            return Clear(attackPoint, bounds.ClosestPoint(attackPoint), target, out _);
        }

        private static bool Clear(Vector3 from, Vector3 to, IDestructible target, out string blockedBy)
        {
            blockedBy = null;
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            if (dist < 0.01f) return true;

            int n = Physics.RaycastNonAlloc(from, delta / dist, rayHits, dist, CoverMask);
            for (int i = 0; i < n; i++)
            {
                Collider col = rayHits[i].collider;
                if (col == null) continue;
                // Hitting the target itself (directly or through a decoration)
                // is not obstruction.
                if (col.GetComponentInParent<IDestructible>() == target) continue;
                blockedBy = col.name;
                return false;
            }
            return true;
        }

        public static void LogMiss(string form, Collider hit, string reason)
        {
            if (!FenrirConfig.DebugFormHits.Value) return;
            Jotunn.Logger.LogInfo($"[FenrirForm] {form} swing skipped '{hit.name}' (layer {LayerMask.LayerToName(hit.gameObject.layer)}): {reason}.");
        }

        public static void LogHit(string form, IDestructible target, float damage)
        {
            if (!FenrirConfig.DebugFormHits.Value) return;
            string name = target is MonoBehaviour mb && mb != null ? mb.name : target.ToString();
            Jotunn.Logger.LogInfo($"[FenrirForm] {form} swing hit '{name}' for {damage:0}.");
        }

        public static void LogSwing(string form, int candidates)
        {
            if (!FenrirConfig.DebugFormHits.Value) return;
            Jotunn.Logger.LogInfo($"[FenrirForm] {form} swing: {candidates} collider(s) in reach.");
        }
    }
}
