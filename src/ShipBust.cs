/*
 * Collapses a character's legs to zero scale every frame so the figure shows as a bust, deciding
 * once in Start, from Force or a networked flag, whether to act at all. A Harmony prefix makes any
 * character that carries a ShipMount skip damage entirely. The static helpers find the ship
 * nearest the local player, the ShipMount figures aboard it, and deck points found by casting rays
 * down at per-prefab seat posts, with results written to the log and the console.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim;

// Turns a crew figure into a bust. Its leg bones are found by name and
// scaled to zero every frame.
public class ShipBust : MonoBehaviour
{
    // Set by spawns that want a bust whatever the ZDO flag says.
    public bool Force;

    private void Start()
    {
        var nview = GetComponent<ZNetView>();
        // && binds tighter than ||, so Force alone is enough; otherwise the figure needs a valid
        // ZNetView whose ZDO has the flag set, and a missing or invalid view counts as not a bust.
        if (!(Force || nview != null && nview.IsValid() &&
              nview.GetZDO().GetBool("RoV_bshArcherBust", false)))
        {
            // With the component disabled LateUpdate never runs, and m_legs stays empty anyway.
            enabled = false; // not a bust: the figure stays whole
            return;
        }

        // Collect the top leg bones. Their children shrink with them.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            // Lowercased so it can match the lowercase entries in LegBones.
            string tname = t.name.ToLowerInvariant();
            foreach (string bone in LegBones)
            {
                if (tname.Contains(bone))
                {
                    // Only the direct parent is checked; a matching bone deeper down under a
                    // non-matching bone is still added, which only zeroes a bone that is already
                    // hidden.
                    if (m_legs.Contains(t.parent))
                    {
                        // Stops trying the remaining bone names for this transform, so a transform
                        // is added at most once.
                        break; // its parent is already collapsed
                    }

                    m_legs.Add(t);
                    break;
                }
            }
        }

        if (m_legs.Count > 0)
        {
            var bones = new List<string>();
            foreach (Transform leg in m_legs)
            {
                bones.Add(leg.name);
            }

            Jotunn.Logger.LogInfo("[ShipBust] collapsing " + m_legs.Count +
                " leg bone(s): " + string.Join(", ", bones.ToArray()));
            // Returning here skips the warning below.
            return;
        }

        var names = new List<string>();
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            names.Add(t.name);
        }

        // Lists every transform name so a rig whose legs match none of LegBones can be inspected.
        Jotunn.Logger.LogWarning("[ShipBust] no leg bone matched. Skeleton: " +
            string.Join(", ", names.ToArray()));
    }

    // Animation rewrites the bone transforms every frame, so the legs are
    // collapsed after it.
    private void LateUpdate()
    {
        foreach (Transform leg in m_legs)
        {
            // A bone destroyed after Start compares equal to null in Unity and is skipped.
            if (leg != null)
            {
                // Zero local scale also hides every child of the bone.
                leg.localScale = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Filled once in Start; when it is empty LateUpdate does nothing.
    /// </summary>
    private readonly List<Transform> m_legs = new List<Transform>();

    // Parts of leg bone names, matched case-insensitively.
    private static readonly string[] LegBones =
        { "upleg", "thigh", "upperleg", "leg_upper" };
}

// Characters mounted on a ship take no damage.
[HarmonyPatch(typeof(Character), "Damage")]
public static class ShipMountInvulnerablePatch
{
    public static bool Prefix(Character __instance)
    {
        // Returning false makes Harmony skip Character.Damage, so the hit is dropped for any
        // character with a ShipMount component.
        return __instance.GetComponent<ShipMount>() == null;
    }
}

// Helpers for testing where figures sit on a ship.
public static class ShipMountTest
{
    // Only ships this close to the local player are considered.
    private const float ShipRange = 40f;

    private const float RayStartHeight = 8f;
    private const float RayLength = 20f;
    private const float BustLift = 0f;

    // Casts down through the ship at a post, in ship space, and takes the
    // nearest hull collider that is neither mast nor cloth. A bust accepts
    // any surface and steps back toward the stern until something is hit.
    private static bool FindDeck(Ship ship, Vector2 post, bool bust,
        out Vector3 local, out string hitName)
    {
        local = Vector3.zero;
        hitName = "";

        Transform hull = ship.transform;
        // The least allowed dot of hit normal and ship up: 0.5 keeps surfaces tilted at most 60
        // degrees from level, while -1 accepts any facing.
        float minUp = bust ? -1f : 0.5f;
        float maxBack = bust ? 2.4f : 0f;
        // For a bust, back runs 0, 0.3, … 2.4, which is nine tries; the 0.001 allows for float
        // error adding up so the 2.4 step is still reached. A non-bust gets only back = 0.
        for (float back = 0f; back <= maxBack + 0.001f; back += 0.3f)
        {
            // The post's y is ship-space z; the ray starts 8 m above it and runs 20 m along the
            // ship's down, reaching 12 m below the ship's origin.
            Vector3 start = hull.TransformPoint(
                new Vector3(post.x, RayStartHeight, post.y - back));
            Vector3 down = -hull.up;

            RaycastHit best = default(RaycastHit);
            bool found = false;
            float bestDistance = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(start, down, RayLength))
            {
                // Skips triggers, colliders that are not part of this ship, and surfaces steeper
                // than minUp allows.
                if (hit.collider == null || hit.collider.isTrigger ||
                    !hit.collider.transform.IsChildOf(hull) ||
                    Vector3.Dot(hit.normal, hull.up) < minUp)
                {
                    continue;
                }

                string cname = hit.collider.name.ToLowerInvariant();
                // RaycastAll returns hits in no set order, so the nearest hit is kept by hand.
                if (cname.Contains("mast") || cname.Contains("cloth") ||
                    hit.distance >= bestDistance)
                {
                    continue;
                }

                best = hit;
                bestDistance = hit.distance;
                found = true;
            }

            if (found)
            {
                // Stored in ship space so the point stays right as the ship moves.
                local = hull.InverseTransformPoint(best.point);
                // For example, back 0.6 gives a name ending " (stepped back 0.6 m)".
                hitName = best.collider.name + (back > 0f
                    ? " (stepped back " + back.ToString("F1") + " m)"
                    : "");
                return true;
            }
        }

        // On failure local stays zero and hitName stays empty.
        return false;
    }

    private static Ship NearestShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }

        Ship nearest = null;
        // Starting at ShipRange means a ship 40 m or more away is never chosen; null is returned
        // when no ship is closer.
        float nearestDistance = ShipRange;
        foreach (Ship ship in UnityEngine.Object.FindObjectsOfType<Ship>())
        {
            float distance = Vector3.Distance(ship.transform.position,
                player.transform.position);
            if (distance < nearestDistance)
            {
                nearest = ship;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    private static List<ShipMount> MountsOn(Ship ship)
    {
        var mounts = new List<ShipMount>();
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null)
            {
                continue;
            }

            ShipMount mount = character.GetComponent<ShipMount>();
            // Compares by reference against the ship this mount reports.
            if (mount != null && mount.Ship == ship)
            {
                mounts.Add(mount);
            }
        }

        return mounts;
    }

    // A prefab name without its "(Clone)" suffix.
    private static string Clean(string name)
    {
        // For example "Karve(Clone)" becomes "Karve", and "Karve (Clone)" becomes "Karve" after
        // Trim.
        int paren = name.IndexOf('(');
        return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
    }

    private static void Report(string line)
    {
        Jotunn.Logger.LogInfo(line);
        // The log line is always written; the console may not exist yet.
        if (Console.instance != null)
        {
            Console.instance.Print(line);
        }
    }

    // Seats per ship prefab, in ship space (x across, z along).
    private static readonly Dictionary<string, Post[]> Posts =
        new Dictionary<string, Post[]>
        {
            { "Karve", new[] { new Post(0f, 4.3f, true) } },
            { "BoneKarve", new[] { new Post(0f, 4.3f, true) } },
            { "VikingShip", new[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } },
            { "BoneLongship", new[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } },
            { "VikingShip_Ashlands", new[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } },
            { "BoneAshlands", new[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } },
        };
    private static readonly Post[] DefaultPosts =
        { new Post(0f, 0f, false) };

    /// <summary>
    /// At packs x and z into a Vector2, so At.y holds ship-space z and is read as post.y in
    /// FindDeck.
    /// </summary>
    private struct Post
    {
        public Vector2 At;
        public bool Bust;

        public Post(float x, float z, bool bust)
        {
            At = new Vector2(x, z);
            Bust = bust;
        }
    }
}
