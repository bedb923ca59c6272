/*
 * Makes wolf-type creatures howl by spawning sound prefabs listed by creature name, falling back
 * to the creature prefab's BaseAI alerted effects when no listed clip can be spawned. Howl first
 * tries to animate: it fires a howl trigger, or failing that plays a howl state directly. Only a
 * trigger is published through FenrirAttackSync. The sound is then added unless the creature's
 * howl animation is known to carry its own. One shared `logged` set limits every diagnostic line
 * to once per session, using distinct key shapes: bare clip names, "howl/" plus a creature name,
 * and a creature name plus "-alerted".
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
  // Fenrir's own cry, played from his vocalization table.
  internal static class FenrirCreatureSound
  {
    // Prefab name -> vocalization-table clips, tried in order.
    private static readonly Dictionary<string, string[]> Howls = new Dictionary<string, string[]>
    {
      { "Wolf", new[] { "sfx_wolf_haul", "sfx_wolf_alerted" } },
      { "Ulv", new[] { "sfx_wolf_haul", "sfx_wolf_alerted" } },
      { "Fenring", new[] { "sfx_wolf_haul", "sfx_fenring_alerted" } },
      { "Fenring_Cultist", new[] { "sfx_wolf_haul", "sfx_fenring_alerted" } },
    };

    /// <summary>
    /// Holds a single clip. When that clip cannot be spawned, PlayFireRoar falls back to the
    /// alerted effects of the "Fenring_Cultist" prefab.
    /// </summary>
    private static readonly string[] FireRoar = { "sfx_fenring_fireclaw" };

    // Clips that are described in the log but never spawned.
    private static readonly HashSet<string> Suspect = new HashSet<string>
    {
      "sfx_fenring_howl",
    };

    // One line per table per session, so a wrong prefab name is diagnosable
    // from the log rather than by staring at an empty clearing.
    private static readonly HashSet<string> logged = new HashSet<string>();

    /// <summary>
    /// These are checked on animator layer 0 in this order, and the first one present wins. So
    /// "C_Hawl" beats "Howl" when a controller has both.
    /// </summary>
    private static readonly string[] HowlStates = new[]
    {
      "C_Hawl", "C_Howl", "Hawl", "Howl", "Taunt",
    };

    // Creatures whose howl animation already carries its own sound.
    private static readonly HashSet<string> HowlAnimationHasSound = new HashSet<string>
    {
      "Wolf",
    };

    /// <summary>
    /// For "Fenring", this tries "sfx_wolf_haul" and then "sfx_fenring_alerted". A name missing
    /// from Howls, or a table where nothing could be spawned, goes to the alerted-effects fallback.
    /// </summary>
    public static void PlayHowl(string sourcePrefabName, Vector3 position)
    {
      string[] names;
      if (Howls.TryGetValue(sourcePrefabName, out names) && Play(names, position, sourcePrefabName))
      {
        return;
      }

      PlayAlertedEffects(sourcePrefabName, position);
    }

    public static void PlayFireRoar(Vector3 position)
    {
      if (!Play(FireRoar, position, "fire roar"))
      {
        PlayAlertedEffects("Fenring_Cultist", position);
      }
    }

    /// <summary>
    /// For "Wolf", a successful animation plays no extra sound. For "Ulv" or "Fenring", the
    /// animation and the sound both play. When no animation plays at all, the sound still plays.
    /// </summary>
    public static void Howl(Animator animator, string creature, Vector3 position)
    {
      string triggerName;
      bool played = TryHowlAnimation(animator, creature, out triggerName);

      // Only a trigger can be replicated; a directly played state cannot.
      if (played && triggerName != null)
      {
        FenrirAttackSync.Publish(triggerName, new string[0]);
      }

      if (!played || !HowlAnimationHasSound.Contains(creature))
      {
        PlayHowl(creature, position);
      }
    }

    public static bool TryHowlAnimation(Animator animator, string creature, out string triggerName)
    {
      triggerName = null;

      if (animator == null || animator.runtimeAnimatorController == null)
      {
        return false;
      }

      // Read live off the controller, so `parameters` lists what the
      // animator is actually wired to.
      foreach (AnimatorControllerParameter p in animator.parameters)
      {
        if (p.type != AnimatorControllerParameterType.Trigger)
        {
          continue;
        }

        // Lower-casing makes the match case-insensitive. The first trigger in parameter order that
        // contains any of the three substrings is used, so "Taunt" matches through "taunt".
        string lower = p.name.ToLower();
        if (lower.Contains("hawl") || lower.Contains("howl") || lower.Contains("taunt"))
        {
          animator.SetTrigger(p.name);
          triggerName = p.name;
          LogHowlRouteOnce(creature, "trigger '" + p.name + "'");
          return true;
        }
      }

      // Only when no trigger exists.
      foreach (string state in HowlStates)
      {
        // The hash is taken from the bare state name, and only layer 0 is checked.
        int hash = Animator.StringToHash(state);
        if (animator.HasState(0, hash))
        {
          animator.Play(hash, 0);
          LogHowlRouteOnce(creature, "state '" + state + "', played directly - local only, no trigger exists to replicate it");
          return true;
        }
      }

      // Builds a dump like "Speed(Float), Attack(Trigger)" so the log shows what the controller
      // offers instead.
      List<string> names = new List<string>();
      foreach (AnimatorControllerParameter p in animator.parameters)
      {
        names.Add(string.Format("{0}({1})", p.name, p.type));
      }

      LogHowlRouteOnce(creature, "no howl trigger and no howl state. Parameters: "
        + string.Join(", ", names.ToArray())
        + ". Run 'dumpanim " + creature + "' for its clip list");
      return false;
    }

    private static void LogHowlRouteOnce(string creature, string route)
    {
      // HashSet.Add returns false once the key is present, so each creature logs its howl route at
      // most once. The "howl/" prefix keeps these keys apart from clip names in the same set.
      if (logged.Add("howl/" + creature))
      {
        Jotunn.Logger.LogInfo("[FenrirForm] howl for '" + creature + "': " + route + ".");
      }
    }

    /// <summary>
    /// Prefabs missing from the cache are skipped without a log line. A prefab that is found but is
    /// suspect or not a root is described and then passed over. The method returns true at the
    /// first clip it spawns, and false when none was spawned, which is what triggers the callers'
    /// fallbacks.
    /// </summary>
    private static bool Play(string[] prefabNames, Vector3 position, string label)
    {
      foreach (string name in prefabNames)
      {
        GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
        if (prefab == null)
        {
          continue;
        }

        // A clip is described once per session, whether or not it goes on to be spawned.
        if (logged.Add(name))
        {
          Describe(label, name, prefab);
        }

        // Only root prefabs that are not suspect get spawned.
        if (!Suspect.Contains(name) && prefab.transform.parent == null)
        {
          Spawn(prefab, position);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A null prefab is ignored. Otherwise one instance is created at the position with no
    /// rotation.
    /// </summary>
    public static void Spawn(GameObject prefab, Vector3 position)
    {
      if (prefab == null)
      {
        return;
      }
      UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
    }

    private static void Describe(string label, string name, GameObject prefab)
    {
      // Walks up the parents to build a path from the root down, such as "Root/Child/sfx_name".
      // For a root prefab, the path is just its own name.
      string path = prefab.name;
      for (Transform parent = prefab.transform.parent; parent != null; parent = parent.parent)
      {
        path = parent.name + "/" + path;
      }

      List<string> components = new List<string>();
      // Passing true includes inactive children. Every Transform is left out because each object
      // has one.
      foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
      {
        if (component != null && !(component is Transform))
        {
          components.Add(component.GetType().Name);
        }
      }

      Jotunn.Logger.LogInfo(string.Format("[FenrirForm] {0}: '{1}' -> '{2}' root={3} ", label, name, path, prefab.transform.parent == null)
        + string.Format("suspect={0} carries=[{1}]", Suspect.Contains(name), string.Join(", ", components.ToArray())));
    }

    /// <summary>
    /// Both the warning path and the success path use the same "-alerted" key, so only the first
    /// outcome for a creature is ever logged.
    /// </summary>
    private static void PlayAlertedEffects(string sourcePrefabName, Vector3 position)
    {
      GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefabName);
      BaseAI ai = prefab != null ? prefab.GetComponent<BaseAI>() : null;
      if (ai == null || ai.m_alertedEffects == null || ai.m_alertedEffects.m_effectPrefabs == null || ai.m_alertedEffects.m_effectPrefabs.Length == 0)
      {
        if (logged.Add(sourcePrefabName + "-alerted"))
        {
          Jotunn.Logger.LogWarning("[FenrirForm] No sound for '" + sourcePrefabName + "': nothing from its table was playable and its BaseAI.m_alertedEffects is empty.");
        }
        return;
      }

      ai.m_alertedEffects.Create(position, Quaternion.identity, null, 1f, -1, default(ZDOID));
      if (logged.Add(sourcePrefabName + "-alerted"))
      {
        Jotunn.Logger.LogWarning("[FenrirForm] '" + sourcePrefabName + "': fell through to BaseAI.m_alertedEffects "
          + string.Format("({0} effect(s)). This route has been ", ai.m_alertedEffects.m_effectPrefabs.Length)
          + "silent before - if you hear nothing, that is why.");
      }
    }
  }
}
