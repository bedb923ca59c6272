/*
 * A Harmony prefix replaces the sail force of bone ships, easing it toward a target along the
 * ship's forward axis. The smoothing state stays in the Ship's own m_sailForce and
 * m_windChangeVelocity fields. Other ships, or a run where those fields are not found, use the
 * original method.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
// For a bone ship the sail force scales linearly with the sail area instead of Valheim's own curve.
[HarmonyPatch(typeof(Ship), "GetSailForce")]
public static class BoneShipSailForcePatch
{
    private const float SailK = 0.75f;

    private static readonly FieldInfo SailForce = AccessTools.Field(typeof(Ship), "m_sailForce");
    private static readonly FieldInfo WindChangeVelocity = AccessTools.Field(typeof(Ship), "m_windChangeVelocity");

    public static bool Prefix(Ship __instance, float sailSize, ref Vector3 __result)
    {
        if (!BoneShip.IsBoneShip(__instance))
        {
            return true;
        }
        if (SailForce == null || WindChangeVelocity == null)
        {
            return true;
        }
        Vector3 current = (Vector3)SailForce.GetValue(__instance);
        Vector3 velocity = (Vector3)WindChangeVelocity.GetValue(__instance);
        // The target ignores wind direction: with an m_sailForceFactor of 0.1 and a sailSize of 1,
        // it is 0.075 along forward.
        Vector3 target = __instance.transform.forward * (__instance.m_sailForceFactor * sailSize * SailK);
        current = Vector3.SmoothDamp(current, target, ref velocity, 1f, 99f);
        SailForce.SetValue(__instance, current);
        // Velocity is written back so the next call continues the same damped motion. Returning
        // false skips the original method.
        WindChangeVelocity.SetValue(__instance, velocity);
        __result = current;
        return false;
    }
}

// Valheim's own sail update is skipped for bone ships.
[HarmonyPatch(typeof(Ship), "UpdateSail")]
public static class BoneShipSailPatch
{
    public static bool Prefix(Ship __instance)
    {
        return !BoneShip.IsBoneShip(__instance);
    }
}
}
