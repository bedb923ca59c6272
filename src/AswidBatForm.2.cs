using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Shared check for the Bat form.
/// </summary>
public static class AswidBatForm
{
    public const string BatZdoKey = "Aswid_IsBatForm";
    private static readonly int BatFormHash = "SE_BatForm".GetStableHashCode();

    // The form only stops counting as debug flight while damage or sleep checks run,
    // not all the time.
    private static int unmaskDepth;

    public static bool Unmasked => unmaskDepth > 0;

    public static void PushUnmask()
    {
        unmaskDepth++;
    }

    public static void PopUnmask()
    {
        if (unmaskDepth > 0)
        {
            unmaskDepth--;
        }
    }

    public static bool IsBat(Player player)
    {
        if (player == null)
        {
            return false;
        }
        var nview = player.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && nview.GetZDO().GetBool(BatZdoKey, false))
        {
            return true;
        }
        return player == Player.m_localPlayer
            && (object)player.GetSEMan() != null
            && player.GetSEMan().HaveStatusEffect(BatFormHash);
    }
}

/// <summary>Monsters can see a flying bat, unless bat aggro is turned off.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.InDebugFlyMode))]
public static class Aswid_BatIsVisibleToAI_Patch
{
    public static void Postfix(Player __instance, ref bool __result)
    {
        if (!__result)
        {
            return;
        }
        if (AswidConfig.BatFormAggro != null && !AswidConfig.BatFormAggro.Value)
        {
            return;
        }
        if (AswidBatForm.IsBat(__instance))
        {
            __result = false;
        }
    }
}

/// <summary>
/// While unmasked, the bat does not count as debug flying.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.IsDebugFlying))]
public static class Aswid_BatIsDebugFlying_Patch
{
    public static void Postfix(Player __instance, ref bool __result)
    {
        if (!__result || !AswidBatForm.Unmasked)
        {
            return;
        }
        if (AswidBatForm.IsBat(__instance))
        {
            __result = false;
        }
    }
}

/// <summary>
/// Hits reach the bat body while damage is applied, unless that is turned off.
/// </summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
public static class Aswid_BatTakesDamage_Patch
{
    public static void Prefix(Character __instance, ref bool __state)
    {
        __state = AswidConfig.BatFormVulnerable == null
            || AswidConfig.BatFormVulnerable.Value
            ? __instance is Player player && AswidBatForm.IsBat(player)
            : false;
        if (__state)
        {
            AswidBatForm.PushUnmask();
        }
    }

    public static void Finalizer(bool __state)
    {
        if (__state)
        {
            AswidBatForm.PopUnmask();
        }
    }
}

/// <summary>Damage arriving from another peer is applied through a separate method.</summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class Aswid_BatTakesRemoteDamage_Patch
{
    public static void Prefix(Character __instance, ref bool __state)
    {
        __state = AswidConfig.BatFormVulnerable == null
            || AswidConfig.BatFormVulnerable.Value
            ? __instance is Player player && AswidBatForm.IsBat(player)
            : false;
        if (__state)
        {
            AswidBatForm.PushUnmask();
        }
    }

    public static void Finalizer(bool __state)
    {
        if (__state)
        {
            AswidBatForm.PopUnmask();
        }
    }
}

/// <summary>
/// Sleeping creatures can be woken by the bat, unless bat aggro is turned off.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateSleep")]
public static class Aswid_BatWakesSleepers_Patch
{
    public static void Prefix(ref bool __state)
    {
        __state = AswidConfig.BatFormAggro == null || AswidConfig.BatFormAggro.Value;
        if (__state)
        {
            AswidBatForm.PushUnmask();
        }
    }

    public static void Finalizer(bool __state)
    {
        if (__state)
        {
            AswidBatForm.PopUnmask();
        }
    }
}

/// <summary>
/// Dying resets the bat form first, so the next spawn is not a bat.
/// </summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
public static class Aswid_BatDiesAsBat_Patch
{
    public static void Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        if (AswidRace.Instance == null)
        {
            return;
        }
        AswidRace.Instance.HardResetBatForm();
    }
}

/// <summary>
/// The configured flight speed is applied after the flight update has written the
/// velocity, so the multiplier reaches the body of the local bat.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateDebugFly")]
public static class Aswid_BatFlightSpeed_Patch
{
    public static void Postfix(Character __instance, Vector3 ___m_currentVel, Rigidbody ___m_body)
    {
        if (AswidConfig.BatFormFlightSpeed == null)
        {
            return;
        }
        var speed = AswidConfig.BatFormFlightSpeed.Value;
        if (Mathf.Approximately(speed, 1f))
        {
            return;
        }
        if (!(__instance is Player player) || player != Player.m_localPlayer)
        {
            return;
        }
        if (___m_body == null)
        {
            return;
        }
        if (!AswidBatForm.IsBat(player))
        {
            return;
        }

        ___m_body.linearVelocity = ___m_currentVel * speed;
    }
}
