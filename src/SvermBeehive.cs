using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// The Sverm's beehives: what the aura does to the vanilla <c>Beehive</c>s within it.
/// </summary>
public static class SvermBeehive
{
    /// <summary>Whether the hive has been taken over.</summary>
    private const string InfectedKey = "RacesOfValheim_SvermInfected";

    /// <summary>The egg hung in a taken hive.</summary>
    private const string EggName = "SvermHiveEgg";

    /// <summary>
    /// The moment, in the world's time, each claimed hive was claimed.
    /// </summary>
    private const string ClaimedAtKey = "RacesOfValheim_SvermClaimedAt";

    /// <summary>
    /// Sweeps the aura once, from the Sverm's nest.
    /// </summary>
    public static void SweepAura(Vector3 nest)
    {
        List<Beehive> inRange = Find(nest);
        int infected = 0;

        // A hive already painted stays painted, with no cap: the cap stops the first
        // sweep painting every hive in the aura, it isn't what happens to a hive once
        // it's one of ours.
        foreach (Beehive hive in inRange)
        {
            ZNetView nview = hive.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.GetZDO().GetBool(InfectedKey)) continue;
            Apply(hive, nview);
            infected++;
        }

        int cap = SvermConfigManagement.Beehives; // read once, it re-reads disk on every get

        foreach (Beehive hive in inRange)
        {
            ZNetView nview = hive.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || nview.GetZDO().GetBool(InfectedKey)) continue;

            double since = nview.GetZDO().GetFloat(ClaimedAtKey, 0f);
            if (since <= 0)
            {
                // First seen in the aura: start its clock.
                nview.GetZDO().Set(ClaimedAtKey, (float)ZNet.instance.GetTimeSeconds());
                continue;
            }
            if (ZNet.instance.GetTimeSeconds() - since < SvermConfig.BeehiveInfectionSeconds) continue;
            if (infected >= cap) continue;

            nview.GetZDO().Set(InfectedKey, true);
            Apply(hive, nview);
            infected++;
            Jotunn.Logger.LogInfo($"[Sverm] A beehive has been taken over by the colony ({infected} of {cap}).");
        }
    }

    /// <summary>The original claiming speed, per hive, since the multiplier divides it each sweep.</summary>
    private static readonly Dictionary<Beehive, float> originalSecPerUnit = new Dictionary<Beehive, float>();

    private static void Apply(Beehive hive, ZNetView nview)
    {
        // Applied from the original, not compounded: sweeping again must not square it.
        if (!originalSecPerUnit.ContainsKey(hive)) originalSecPerUnit[hive] = hive.m_secPerUnit;
        float faster = originalSecPerUnit[hive] / SvermConfig.BeehiveSpeedMultiplier;
        if (!Mathf.Approximately(hive.m_secPerUnit, faster)) hive.m_secPerUnit = faster;

        int bigger = Mathf.RoundToInt(SvermConfig.BeehiveBaseMaxHoney * SvermConfig.BeehiveCapacityMultiplier);
        if (hive.m_maxHoney != bigger) hive.m_maxHoney = bigger;

        // Royal jelly from progression state six on, honey before that.
        string wanted = BossProgressionManager.GetCurrentProgressionState() >= SvermConfig.RoyalJellyHiveState ? "RoyalJelly" : "Honey";
        if (hive.m_honeyItem == null || hive.m_honeyItem.gameObject.name != wanted)
        {
            ItemDrop honey = PrefabManager.Cache.GetPrefab<ItemDrop>(wanted);
            if (honey != null) hive.m_honeyItem = honey;
        }

        EnsureEgg(hive.transform);
    }

    /// <summary>Hangs the Sverm's egg in the hive, once, borrowed as models are: local, visual only.</summary>
    private static void EnsureEgg(Transform hive)
    {
        if (hive.Find(EggName) != null) return;
        ModelBorrow.Attach(hive, EggName, "SeekerEgg", Vector3.up * SvermConfigManagement.EggHeight, Quaternion.identity, SvermConfigManagement.EggSize, "Sverm");
    }

    /// <summary>
    /// The beehives within the aura, each once.
    /// </summary>
    public static List<Beehive> Find(Vector3 nest)
    {
        var found = new List<Beehive>();

        foreach (Collider hit in Physics.OverlapSphere(nest, SvermConfigManagement.AuraRadius))
        {
            if (hit == null) continue;
            Beehive hive = hit.GetComponentInParent<Beehive>();
            if (hive == null || found.Contains(hive)) continue;
            found.Add(hive);
        }
        return found;
    }

    /// <summary>
    /// How many beehives the Sverm's aura covers, so the broodchamber can show its work.
    /// </summary>
    public static int CountInAura(Vector3 nest) => Find(nest).Count;

    /// <summary>
    /// How many of those have been taken over: in range is not the same as mine.
    /// </summary>
    public static int CountInfectedInAura(Vector3 nest)
    {
        int count = 0;
        foreach (Beehive hive in Find(nest))
            if (IsInfected(hive)) count++;
        return count;
    }

    /// <summary>
    /// Overlays the flies and the gas on the taken beehives within the aura; the gas shows while a hive is full.
    /// </summary>
    public static void DressInfected(Vector3 nest)
    {
        float scale = SvermConfigManagement.BeehiveVfxScale;
        foreach (Beehive hive in Find(nest))
        {
            if (!IsInfected(hive)) continue;
            SvermHiveVfx.EnsureFlies(hive.transform, scale);
            SvermHiveVfx.SetGas(hive.transform, IsFull(hive), scale);
        }
    }

    /// <summary>
    /// Whether the hive holds its maximum honey, read through the same <c>Beehive</c> method the game uses.
    /// </summary>
    private static bool IsFull(Beehive hive)
    {
        if (hive == null) return false;
        return Traverse.Create(hive).Method("GetHoneyLevel").GetValue<int>() >= hive.m_maxHoney;
    }

    /// <summary>
    /// Whether the hive has been taken over: the one test both the sweep and the overlay read.
    /// </summary>
    public static bool IsInfected(Beehive hive)
    {
        ZNetView nview = hive != null ? hive.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool(InfectedKey);
    }
}
