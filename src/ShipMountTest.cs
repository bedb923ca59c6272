namespace RacesOfValheim;

using System.Collections.Generic;
using HarmonyLib;

/// <summary>
/// Ship mount diagnostics: finds the nearest ship and the mounts on it, and
/// raycasts onto the ship's deck colliders at per-prefab posts.
/// </summary>
public static class ShipMountTest
{
    private const float ShipRange = 40f;
    private const float RayStartHeight = 8f;
    private const float RayLength = 20f;
    private const float BustLift = 0f;

    /// <summary>A post is an xz over the ship; `Bust` names where FindDeck
    /// needs to look for its deck.</summary>
    private struct Post
    {
        public Post(float x, float z, bool bust)
        {
            At = new UnityEngine.Vector2(x, z);
            Bust = bust;
        }

        public UnityEngine.Vector2 At;
        // Bust posts accept steeper faces and step back along the ship
        // until a deck is hit.
        public bool Bust;
    }

    // Deck posts per ship prefab; ships not listed use DefaultPosts.
    private static readonly Dictionary<string, Post[]> Posts = new Dictionary<string, Post[]>
    {
        { "Karve", new Post[] { new Post(0f, 4.3f, true) } },
        { "BoneKarve", new Post[] { new Post(0f, 4.3f, true) } },
        { "VikingShip", new Post[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } },
        { "BoneLongship", new Post[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } },
        { "VikingShip_Ashlands", new Post[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } },
        { "BoneAshlands", new Post[] { new Post(0f, 3.2f, false), new Post(0f, -5f, false) } }
    };

    private static readonly Post[] DefaultPosts = new Post[] { new Post(0f, 0f, false) };

    /// <summary>Raycasts down onto the ship's own deck colliders at a post and
    /// returns the nearest hit in ship-local space.</summary>
    private static bool FindDeck(Ship ship, UnityEngine.Vector2 post, bool bust, out UnityEngine.Vector3 local,
        out string hitName)
    {
        local = UnityEngine.Vector3.zero;
        hitName = "";
        // Bust posts accept steeper faces and step back up to 2.4 m. Mast
        // and cloth colliders never count as deck.
        float levelMin = bust ? -1f : 0.5f;
        float depth = bust ? 2.4f : 0f;
        for (float back = 0f; back <= depth + 0.001f; back += 0.3f)
        {
            UnityEngine.Vector3 from = ship.transform.TransformPoint(
                new UnityEngine.Vector3(post.x, RayStartHeight, post.y - back));
            UnityEngine.Vector3 down = -ship.transform.up;
            UnityEngine.RaycastHit best = new UnityEngine.RaycastHit();
            bool found = false;
            float bestDistance = float.MaxValue;
            foreach (UnityEngine.RaycastHit h in UnityEngine.Physics.RaycastAll(from, down, RayLength))
            {
                if (h.collider == null || h.collider.isTrigger ||
                    !h.collider.transform.IsChildOf(ship.transform))
                {
                    continue;
                }
                if (UnityEngine.Vector3.Dot(h.normal, ship.transform.up) < levelMin)
                {
                    continue;
                }
                string n = h.collider.name.ToLowerInvariant();
                if (n.Contains("mast") || n.Contains("cloth") || h.distance >= bestDistance)
                {
                    continue;
                }
                best = h;
                bestDistance = h.distance;
                found = true;
            }
            if (!found)
            {
                continue;
            }
            local = ship.transform.InverseTransformPoint(best.point);
            hitName = best.collider.name + (back > 0f ? " (stepped back " + back.ToString("F1") + " m)" : "");
            return true;
        }
        return false;
    }

    private static Ship NearestShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        Ship best = null;
        float bestDist = ShipRange;
        foreach (Ship ship in UnityEngine.Object.FindObjectsOfType<Ship>())
        {
            float d = UnityEngine.Vector3.Distance(ship.transform.position, player.transform.position);
            if (d < bestDist)
            {
                best = ship;
                bestDist = d;
            }
        }
        return best;
    }

    private static List<ShipMount> MountsOn(Ship ship)
    {
        List<ShipMount> found = new List<ShipMount>();
        foreach (Character ch in Character.GetAllCharacters())
        {
            if (ch == null)
            {
                continue;
            }
            ShipMount m = ch.GetComponent<ShipMount>();
            if (m != null && m.Ship == ship)
            {
                found.Add(m);
            }
        }
        return found;
    }

    private static string Clean(string name)
    {
        int paren = name.IndexOf('(');
        return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
    }

    private static void Report(string line)
    {
        Jotunn.Logger.LogInfo(line);
        if (Console.instance != null)
        {
            Console.instance.Print(line);
        }
    }
}
