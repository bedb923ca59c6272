namespace RacesOfValheim;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Hides a bust model's legs by collapsing its leg bones to zero scale in
/// LateUpdate, after the animator has written them.
/// </summary>
public class ShipBust : MonoBehaviour
{
    private void Start()
    {
        ZNetView zView = GetComponent<ZNetView>();
        if (!Force && (zView == null || !zView.IsValid() || !zView.GetZDO().GetBool("RoV_bshArcherBust", false)))
        {
            enabled = false;
            return;
        }

        Transform[] skeleton = GetComponentsInChildren<Transform>(true);
        foreach (Transform t in skeleton)
        {
            string n = t.name.ToLowerInvariant();
            foreach (string bone in LegBones)
            {
                if (n.Contains(bone))
                {
                    // A bone whose parent is already collapsed is carried
                    // along with it.
                    if (!m_legs.Contains(t.parent))
                    {
                        m_legs.Add(t);
                    }
                    break;
                }
            }
        }

        if (m_legs.Count > 0)
        {
            List<string> names = new List<string>();
            foreach (Transform t in m_legs)
            {
                names.Add(t.name);
            }
            Jotunn.Logger.LogInfo("[ShipBust] collapsing " + m_legs.Count + " leg bone(s): " + string.Join(", ", names.ToArray()));
        }
        else
        {
            // A rig with an unknown bone layout keeps the model shown; the
            // log says what to look at.
            List<string> names = new List<string>();
            foreach (Transform t in skeleton)
            {
                names.Add(t.name);
            }
            Jotunn.Logger.LogWarning("[ShipBust] no leg bone matched. Skeleton: " + string.Join(", ", names.ToArray()));
        }
    }

    private void LateUpdate()
    {
        // Collapsing the upleg carries everything below it.
        foreach (Transform t in m_legs)
        {
            if (t != null)
            {
                t.localScale = UnityEngine.Vector3.zero;
            }
        }
    }

    private readonly List<Transform> m_legs = new List<Transform>();
    public bool Force;

    private static readonly string[] LegBones = { "upleg", "thigh", "upperleg", "leg_upper" };
}

/// <summary>
/// A character held aboard by a ShipMount takes no damage.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class ShipMountInvulnerablePatch
{
    public static bool Prefix(Character __instance)
    {
        return __instance.GetComponent<ShipMount>() == null;
    }
}
