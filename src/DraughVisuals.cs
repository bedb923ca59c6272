using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim;

public static class DraughVisuals
{
    public const string RaceId = "Draugh";
    private const string AuraName = "DraughAuraVFX";
    private static readonly Vector3 AuraLocalPosition = new Vector3(0f, 1f, 0f);
    private static readonly Vector3 SmokeScale = new Vector3(1.5f, 1.5f, 1.5f);

    public static string GetPlayerRace(Player player)
    {
        if (player == null)
        {
            return "Human";
        }

        ZNetView view = player.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            string zdoRace = view.GetZDO().GetString("RacesOfValheim_Race", "");
            if (!string.IsNullOrEmpty(zdoRace))
            {
                return zdoRace;
            }
        }

        if (player.m_customData != null && player.m_customData.TryGetValue("Race", out string race))
        {
            return race;
        }

        return "Human";
    }

    public static bool IsDraughPlayer(Player player)
    {
        return GetPlayerRace(player) == RaceId;
    }

    public static void EnsureAura(Player player, bool enable, ref GameObject aura)
    {
        if (enable)
        {
            if (!player)
            {
                return;
            }

            if (!aura)
            {
                aura = BuildAura(player);
            }

            if (aura && !aura.activeSelf)
            {
                aura.SetActive(true);
            }
        }
        else
        {
            if (aura && aura.activeSelf)
            {
                aura.SetActive(false);
            }
        }
    }

    private static GameObject BuildAura(Player player)
    {
        // The aura borrows the Draugr's own smoke.
        //
        // Cloning a live enemy whole hauls along his aggro, followers and
        // navmesh logic, so the smoke is cloned off its own child instead
        // and parented to the player. The copy has to be switched on
        // explicitly.
        GameObject source = PrefabManager.Cache.GetPrefab<GameObject>("Draugr");
        if (!source)
        {
            return null;
        }

        GameObject aura = new GameObject(AuraName);
        aura.transform.SetParent(player.transform, false);
        aura.transform.localPosition = AuraLocalPosition;

        foreach (ParticleSystem particles in source.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only the looping effects are carried over.
            if (!particles.main.loop)
            {
                continue;
            }

            GameObject smoke = Object.Instantiate(particles.gameObject, aura.transform);
            smoke.name = particles.gameObject.name;
            smoke.SetActive(true);
            smoke.transform.localPosition = Vector3.zero;
            smoke.transform.localRotation = particles.transform.localRotation;

            if (smoke.name.ToLower().Contains("flies"))
            {
                // flies stay as they are, unscaled
                continue;
            }

            if (smoke.name.ToLower().Contains("drip") || smoke.name.ToLower().Contains("drop") || smoke.name.ToLower().Contains("rain") || smoke.name.ToLower().Contains("splash"))
            {
                // no dripping water on the aura
                smoke.SetActive(false);
                continue;
            }

            smoke.transform.localScale = SmokeScale;
            ParticleSystem.MainModule main = smoke.GetComponent<ParticleSystem>().main;
            // particle sizes only follow the scale when the scaling mode says so
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        return aura;
    }
}
