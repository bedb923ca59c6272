using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// The broodchamber's body: what it will eat, what it gives back, and the world-time clock that counts it down.
///
/// Wood and food are taken in as biomass, held while digesting and released into the bank over time.
/// </summary>
public static class SvermBiomass
{
    /// <summary>The stored biomass.</summary>
    private const string BankKey = "RacesOfValheim_SvermBiomass";

    /// <summary>Biomass accepted but not yet released.</summary>
    private const string DigestKey = "RacesOfValheim_SvermDigesting";

    /// <summary>
    /// The moment the digestion balance was last closed, in world seconds.
    /// </summary>
    private const string ClockKey = "RacesOfValheim_SvermDigestedAt";

    /// <summary>
    /// Whether the chamber will take it: the accepted woods, and any food that isn't honey or royal jelly.
    /// </summary>
    public static bool IsFuel(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (drop == "Honey" || drop == "RoyalJelly") return false;
        if (IsWood(drop)) return true;
        return item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr > 0f;
    }

    private static bool IsWood(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return false;
        // Anything named for ash is not taken.
        if (prefabName.ToLowerInvariant().Contains("ash")) return false;
        return prefabName == "Wood"
            || prefabName == "RoundLog"
            || prefabName == "FineWood"
            || prefabName == "ElderBark"
            || prefabName == "YggdrasilWood"
            || prefabName == "Resin";
    }

    /// <summary>The biomass an item buys: fixed for wood, half its food values for everything else. Zero when it isn't fuel.</summary>
    public static float ValueOf(ItemDrop.ItemData item)
    {
        if (!IsFuel(item)) return 0f;
        string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (IsWood(drop)) return SvermConfig.WoodBiomassValue;
        return (item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr) * 0.5f;
    }

    public static float Bank(Transform nest)
    {
        ZDO zdo = Zdo(nest);
        return zdo != null ? zdo.GetFloat(BankKey) : 0f;
    }

    public static float Digesting(Transform nest)
    {
        ZDO zdo = Zdo(nest);
        return zdo != null ? zdo.GetFloat(DigestKey) : 0f;
    }

    /// <summary>The most the chamber will hold now, per <see cref="SvermHiveStage"/>.</summary>
    public static float Capacity(Transform nest) => SvermHiveStage.Capacity(SvermHiveStage.Of(nest));

    /// <summary>How much more fits, counting what's already been taken in but not yet digested.</summary>
    public static float Space(Transform nest)
    {
        return Mathf.Max(0f, Capacity(nest) - Bank(nest) - Digesting(nest));
    }

    /// <summary>
    /// Takes the item's worth into the chamber. Returns the biomass taken, which is zero when it isn't fuel,
    /// or when there's no room left for it - and "no room" doesn't cost the item, so the caller must only
    /// consume on a non-zero return.
    /// </summary>
    public static float Deposit(Transform nest, ItemDrop.ItemData item)
    {
        return Swallow(nest, ValueOf(item));
    }

    /// <summary>
    /// Takes biomass directly, without an item, up to the space left. Returns what was taken.
    /// </summary>
    public static float Swallow(Transform nest, float amount)
    {
        if (amount <= 0f) return 0f;
        ZNetView nview = Claim(nest);
        if (nview == null) return 0f;
        float take = Mathf.Min(amount, Space(nest));
        if (take <= 0f) return 0f;
        ZDO zdo = nview.GetZDO();
        if (zdo.GetFloat(DigestKey) <= 0f) zdo.Set(ClockKey, WorldSecond());
        zdo.Set(DigestKey, zdo.GetFloat(DigestKey) + take);
        return take;
    }

    /// <summary>
    /// Closes the chamber's digestion balance: moves what has been digested since the clock was last set
    /// from digesting into the bank. Only the owner does anything.
    /// </summary>
    public static void Digest(Transform nest)
    {
        ZNetView nview = nest != null ? nest.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        ZDO zdo = nview.GetZDO();
        float digesting = zdo.GetFloat(DigestKey);
        if (digesting <= 0f) return;

        long now = WorldSecond();
        long last = zdo.GetLong(ClockKey, now);
        long elapsed = now - last;
        if (elapsed <= 0) return;

        float release = Mathf.Min(digesting, SvermConfigManagement.DigestRate * elapsed);
        zdo.Set(ClockKey, now);
        if (release <= 0f) return;

        // What isn't flowed forward is what hasn't passed: the clock moves by whole seconds.
        zdo.Set(DigestKey, digesting - release);
        zdo.Set(BankKey, zdo.GetFloat(BankKey) + release);
    }

    /// <summary>Returns biomass to the bank, up to the chamber's capacity.</summary>
    public static void Refund(Transform nest, float amount)
    {
        if (amount <= 0f) return;
        ZNetView nview = Claim(nest);
        if (nview == null) return;
        ZDO zdo = nview.GetZDO();
        zdo.Set(BankKey, Mathf.Min(zdo.GetFloat(BankKey) + amount, Capacity(nest)));
    }

    /// <summary>Pays out of the banked biomass, for the things it makes. False, with nothing taken, when it isn't there.</summary>
    public static bool Spend(Transform nest, float amount)
    {
        ZNetView nview = Claim(nest);
        if (nview == null) return false;
        ZDO zdo = nview.GetZDO();
        float had = zdo.GetFloat(BankKey);
        if (had < amount) return false;
        zdo.Set(BankKey, had - amount);
        return true;
    }

    /// <summary>The chamber's ZDO, wherever it's held. Null before it's real.</summary>
    private static ZDO Zdo(Transform nest)
    {
        ZNetView nview = nest != null ? nest.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    /// <summary>
    /// The chamber's view, with ownership claimed by this process when it didn't already hold it.
    /// Every writer of its balance goes through here.
    /// </summary>
    private static ZNetView Claim(Transform nest)
    {
        ZNetView nview = nest != null ? nest.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid()) return null;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        return nview;
    }

    /// <summary>
    /// The world time in whole seconds, or zero before the network is up.
    /// </summary>
    private static long WorldSecond() => ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
}
