using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
  // Keeps raids made only of mobs allied with the player's race from
  // being sent at that player.
  public static class FactionRaids
  {
    // Key in the server-synced player data listing the allied raids.
    public const string AlliedRaidsKey = "RacesOfValheim_AlliedRaids";

    // Position to the allied raids found near it.
    private static readonly List<KeyValuePair<Vector3, HashSet<string>>> alliedByPosition
        = new List<KeyValuePair<Vector3, HashSet<string>>>();

    // An event is "allied" only when it has spawn data and every row is
    // allied with `race`. An event with no spawn rows is left alone.
    public static bool IsAlliedRaid(string race, RandomEvent ev)
    {
      if (race == null || ev == null || ev.m_spawn == null)
      {
        return false;
      }

      bool any = false;
      foreach (SpawnSystem.SpawnData data in ev.m_spawn)
      {
        if (data == null || data.m_prefab == null)
        {
          continue;
        }

        if (!FactionHostilityPatch.IsAlliedMob(race, data.m_prefab.name))
        {
          return false;
        }

        any = true;
      }

      return any;
    }

    private static HashSet<string> AlliedRaidNames(Player player)
    {
      HashSet<string> allied = new HashSet<string>();
      if (!FactionsConfig.Hostility || RandEventSystem.instance == null)
      {
        return allied;
      }

      string race = FactionHostilityPatch.GetPlayerRace(player);
      if (race == null)
      {
        return allied;
      }

      foreach (RandomEvent ev in RandEventSystem.instance.m_events)
      {
        if (IsAlliedRaid(race, ev))
        {
          allied.Add(ev.m_name);
        }
      }

      return allied;
    }

    // Publishes the allied raids and drops them from the possible events.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEvents))]
    public static class UpdateEventsPatch
    {
      public static void Postfix(Player __instance)
      {
        if (__instance != Player.m_localPlayer || ZNet.instance == null)
        {
          return;
        }

        HashSet<string> allied = AlliedRaidNames(__instance);
        Dictionary<string, string> playerData = ZNet.instance.m_serverSyncedPlayerData;

        playerData[AlliedRaidsKey] = string.Join(",", allied);

        Jotunn.Logger.LogInfo("[Factions] Raids struck as allied: [" + playerData[AlliedRaidsKey] + "]");

        string possibleEvents;
        if (allied.Count > 0
            && playerData.TryGetValue("possibleEvents", out possibleEvents)
            && !string.IsNullOrEmpty(possibleEvents))
        {
          List<string> kept = new List<string>();
          foreach (string name in possibleEvents.Split(','))
          {
            if (!allied.Contains(name))
            {
              kept.Add(name);
            }
          }
          playerData["possibleEvents"] = string.Join(",", kept);
        }
      }
    }

    // Reruns UpdateEvents whenever the race, the progression state or the
    // hostility setting changes, checked every few seconds.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class RefreshPatch
    {
      private const float CheckInterval = 5f;

      private static float nextCheck;
      private static string lastRace;
      private static int lastState = -1;
      private static bool lastHostility = true;

      public static void Postfix(Player __instance)
      {
        if (__instance != Player.m_localPlayer || Time.time < nextCheck)
        {
          return;
        }
        nextCheck = Time.time + CheckInterval;

        string race = FactionHostilityPatch.GetPlayerRace(__instance);
        int state = BossProgressionManager.GetCurrentProgressionState();
        bool hostility = FactionsConfig.Hostility;

        if (race == lastRace && state == lastState && hostility == lastHostility)
        {
          return;
        }
        lastRace = race;
        lastState = state;
        lastHostility = hostility;

        __instance.UpdateEvents();
      }
    }

    // `alliedByPosition` is cleared where the player event data is rebuilt
    // and filled where it comes back.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.RefreshPlayerEventData))]
    public static class RefreshPlayerEventDataPatch
    {
      public static void Prefix()
      {
        alliedByPosition.Clear();
      }
    }

    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.RetrievePlayerEventData))]
    public static class RetrievePlayerEventDataPatch
    {
      public static void Postfix(Dictionary<string, string> playerData, Vector3 position, bool __result)
      {
        if (!__result || playerData == null)
        {
          return;
        }

        string named;
        if (!playerData.TryGetValue(AlliedRaidsKey, out named) || string.IsNullOrEmpty(named))
        {
          return;
        }

        alliedByPosition.Add(new KeyValuePair<Vector3, HashSet<string>>(position, new HashSet<string>(named.Split(','))));
      }
    }

    // Removes the points of players for whom the event is an allied raid.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetValidEventPoints))]
    public static class GetValidEventPointsPatch
    {
      public static void Postfix(RandomEvent ev, List<Vector3> __result)
      {
        if (!FactionsConfig.Hostility || ev == null || __result == null || alliedByPosition.Count == 0)
        {
          return;
        }

        __result.RemoveAll(delegate (Vector3 point)
        {
          return alliedByPosition.Exists(delegate (KeyValuePair<Vector3, HashSet<string>> entry)
          {
            return entry.Key == point && entry.Value.Contains(ev.m_name);
          });
        });
      }
    }
  }
}
