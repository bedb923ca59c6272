using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// The <b>Blister Tick</b>: the Sverm's biological bomb.
///
/// Cloned from the vanilla <c>Tick</c>, with its drops removed, bound to the nest as a thrall,
/// and given a poison burst whose damage and radius are read off the vanilla blob bomb projectiles.
/// </summary>
public static class SvermBlisterTick
{
    public const string PrefabName = "SvermBlisterTick";

    /// <summary>'$' is what Jotunn's localisation reads as a key.</summary>
    public const string DisplayName = "$rov_creature_sverm_blistertick_name";

    /// <summary>What the Blister Tick is built from.</summary>
    private const string SourcePrefab = "Tick";

    /// <summary>The number of Blister Tick slots a nest has bought.</summary>
    private const string SlotKey = "RacesOfValheim_SvermTickSlots";

    /// <summary>
    /// The two blasts, before the stage picks between them: the poison blob bomb early,
    /// the elite poison blob bomb late.
    /// </summary>
    private const string EarlyBlast = "BombBlob_Poison_projectile";
    private const string LateBlast = "BombBlob_PoisonElite_projectile";

    /// <summary>The blob's own blast flash, shared by every stage of it.</summary>
    private const string BlastEffect = "vfx_BombBlob_explode_poison";

    /// <summary>
    /// Builds the Blister Tick from the vanilla <c>Tick</c>, or does nothing and logs where the
    /// Tick isn't there.
    /// </summary>
    public static void Register()
    {
        GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(SourcePrefab);
        if (source == null)
        {
            Jotunn.Logger.LogWarning($"[Sverm] No '{SourcePrefab}' to build the Blister Tick from; no ticks.");
            return;
        }
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
        if (clone == null) return;
        Character character = clone.GetComponent<Character>();
        if (character != null) character.m_name = DisplayName;

        // Leash and alert ranges are the troops' own.
        BaseAI ai = clone.GetComponent<BaseAI>();
        if (ai != null) ai.m_randomMoveRange = SvermConfig.TroopLeashRange;
        MonsterAI monster = clone.GetComponent<MonsterAI>();
        if (monster != null)
        {
            monster.m_alertRange = SvermConfig.TroopAlertRange;
            monster.m_maxChaseDistance = SvermConfig.TroopAlertRange;
        }

        // No drops.
        foreach (CharacterDrop drop in clone.GetComponentsInChildren<CharacterDrop>(true))
            if (drop != null) Object.DestroyImmediate(drop);

        // Bound to the Sverm as a thrall, with no follower cap.
        RaisedThrall thrall = clone.AddComponent<RaisedThrall>();
        thrall.m_kind = PrefabName;
        thrall.m_commandingRace = "Sverm";
        thrall.m_maxFollowers = -1;                
        thrall.m_witherSeconds = SvermConfig.TroopWitherSeconds;
        thrall.m_homeCheckRange = SvermConfig.TroopHomeCheckRange;
        thrall.m_refusalMessage = "$rov_msg_thrall_refusal_sverm";
        clone.AddComponent<SvermBlisterTickBehaviour>();

        // The damage and radius are read off the blob's projectiles rather than copied,
        // so that when the blob's change this changes with it.
        ReadBlastDamage();

        PrefabManager.Instance.AddPrefab(clone);
        Jotunn.Logger.LogInfo($"[Sverm] Registered '{PrefabName}' from '{SourcePrefab}'.");
    }

    /// <summary>The blasts and the reach, read off the vanilla projectiles' own damage, so a later patch moves them too.</summary>
    private static void ReadBlastDamage()
    {
        earlyDamage = DamageOf(EarlyBlast, SvermConfig.TickFallbackDamage);
        lateDamage = DamageOf(LateBlast, SvermConfig.TickFallbackDamage * 2f);
    }

    private static HitData.DamageTypes DamageOf(string projectileName, float fallbackPoison)
    {
        GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(projectileName);
        Projectile projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
        if (projectile == null)
        {
            Jotunn.Logger.LogWarning($"[Sverm] No '{projectileName}' to price the Blister Tick's blast; " +
                $"it falls back to {fallbackPoison:0} poison.");
            return new HitData.DamageTypes { m_poison = fallbackPoison };
        }
        if (projectile.m_aoe > 0f) blastRadius = projectile.m_aoe;
        return projectile.m_damage;
    }

    /// <summary>What a Blister Tick's blast is, for the nest's building stage - read once from the two vanilla blob blasts.</summary>
    public static HitData.DamageTypes BlastFor(int stage) => stage < SvermConfig.TickLateBlastStage ? earlyDamage : lateDamage;

    /// <summary>
    /// The metres from the Tick's centre a burst spreads - the vanilla blob's blasts' own radius,
    /// four until <see cref="Register"/> has read it.
    /// </summary>
    public static float BlastRadius => blastRadius;

    private static HitData.DamageTypes earlyDamage;
    private static HitData.DamageTypes lateDamage;
    private static float blastRadius = 4f;

    /// <summary>The vanilla blob's blast flash, shared by every stage.</summary>
    public static GameObject BlastVfx()
    {
        return PrefabManager.Cache.GetPrefab<GameObject>(BlastEffect);
    }

    /// <summary>How many Blister Tick slots this nest has, clamped to the configured cap.</summary>
    public static int SlotsOf(Transform nest)
    {
        ZNetView nview = nest != null ? nest.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid()) return 0;
        return Mathf.Clamp(nview.GetZDO().GetInt(SlotKey, 0), 0, SvermConfigManagement.BlisterTick);
    }

    /// <summary>The most this nest can have: its cap <i>and</i> its brood egg cap.</summary>
    public static int SlotCap(Transform nest)
        => Mathf.Min(SvermConfigManagement.BlisterTick, SvermBroodEggs.Cap(nest));

    /// <summary>Buys one more slot, while the nest is under its cap.</summary>
    public static void BuySlot(Transform nest)
    {
        ZNetView nview = nest != null ? nest.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid()) return;
        if (SlotsOf(nest) >= SlotCap(nest)) return;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        nview.GetZDO().Set(SlotKey, SlotsOf(nest) + 1);
    }

    /// <summary>
    /// How many Blister Ticks are bound to this nest.
    /// </summary>
    public static int CountAlive(SvermHiveBehaviour hive)
    {
        if (hive == null) return 0;
        int count = 0;
        foreach (RaisedThrall thrall in RaisedThrall.BoundTo(hive.transform.position))
            if (thrall != null && thrall.Kind == PrefabName) count++;
        return count;
    }

    /// <summary>
    /// Hatches one more when fewer are alive than the nest has slots.
    /// </summary>
    public static void Replace(SvermHiveBehaviour hive)
	
    {
        if (hive == null) return;
        int wanted = SlotsOf(hive.transform);
        if (wanted <= 0 || CountAlive(hive) >= wanted) return;
        Hatch(hive);
    }

    /// <summary>
    /// Hatches one Blister Tick near the nest and binds it there.
    /// False when the prefab isn't there or the instance failed.
    /// </summary>
    public static bool Hatch(SvermHiveBehaviour hive)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
        if (prefab == null) return false;
        Vector3 at = Random.insideUnitSphere * 2f;
        at.y = 0f;
        GameObject spawned = Object.Instantiate(prefab,
            hive.transform.position + at + Vector3.up * 0.5f,
            Quaternion.Euler(0f, Random.Range(0, 360), 0f));
        if (spawned == null) return false;

        // Levelled by the nest's brood stars, when it has any.
        Character character = spawned.GetComponent<Character>();
        if (character != null)
        {
            int extra = SvermBroodStars.Of(hive.transform);
            if (extra > 0) character.SetLevel(1 + extra);
        }

        // Bound to the nest it hatched from.
        RaisedThrall thrall = spawned.GetComponent<RaisedThrall>();
        if (thrall != null) thrall.Bind(hive.transform.position);
        return true;
    }
}
