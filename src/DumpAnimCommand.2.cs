/*
 * Writes animator diagnostics to the log and console. Run dispatches on the first argument: "live"
 * toggles a watcher component on the local player, and anything else is looked up as a prefab name
 * and dumped. DumpPrefab walks every Animator under the prefab and logs its parameters, layers,
 * clips and each clip's animation events; a prefab without animators instead gets each transform
 * listed with its components and audio setup. Report sends summary lines to both the log and the
 * console, while detail lines go to the log only. The watcher polls each frame and logs only when
 * an animator's heaviest clip changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Diagnostics for the bat form. Dumps the animator of a prefab, so clips and their
/// events can be read instead of guessed.
/// </summary>
public class DumpAnimCommand : ConsoleCommand
{
    public override string Name => "dumpanim";
    public override string Help =>
        "[DEBUG] dumpanim <prefab> - lists a creature's animator parameters, layers, " +
        "clips and every animation event on them. " +
        "dumpanim live - logs which clip each animator under you starts playing, as it happens; run it again to stop.";

    public override void Run(string[] args)
    {
        // With no arguments only a usage line is printed and nothing is dumped.
        if (args.Length == 0)
        {
            Console.instance.Print("dumpanim <prefab>  |  dumpanim live");
            return;
        }

        // The comparison ignores case, so "Live" also toggles the watcher; arguments after the
        // first are ignored on both paths.
        if (args[0].ToLower() == "live")
        {
            ToggleWatcher();
            return;
        }

        DumpPrefab(args[0]);
    }

    private static void DumpPrefab(string prefabName)
    {
        var prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
        if (prefab == null)
        {
            Report($"[Anim] '{prefabName}' is not in the prefab cache.");
            return;
        }

        // Passing true includes inactive children, so animators on disabled child objects are
        // listed as well.
        var animators = prefab.GetComponentsInChildren<Animator>(true);
        if (animators.Length == 0)
        {
            // In this fallback every transform, the root included, is logged with its full path
            // and components, followed by any audio settings on it.
            Report($"[Anim] '{prefabName}' has no Animator. Contents:");
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                Jotunn.Logger.LogInfo($"[Anim]   '{PathOf(t)}' [{ComponentsOf(t.gameObject)}]");
                DescribeAudio(t.gameObject);
            }
            return;
        }

        Report($"[Anim] '{prefabName}': {animators.Length} animator(s).");
        foreach (var animator in animators)
        {
            var controller = animator.runtimeAnimatorController;
            Report($"[Anim]   on '{PathOf(animator.transform)}' controller '{(controller != null ? controller.name : "none")}'");
            Jotunn.Logger.LogInfo($"[Anim]     receivers: [{ComponentsOf(animator.gameObject)}]");

            // Without a controller the animator is still named, but its parameters, layers and
            // clips are skipped.
            if (controller == null)
            {
                continue;
            }

            foreach (var param in animator.parameters)
            {
                Jotunn.Logger.LogInfo($"[Anim]     param {param.name} ({param.type})");
            }

            for (var layer = 0; layer < animator.layerCount; layer++)
            {
                Jotunn.Logger.LogInfo($"[Anim]     layer {layer} '{animator.GetLayerName(layer)}'");
            }

            // The clip count includes null entries, which the loop below skips, so fewer clip
            // lines than the count may appear.
            var clips = controller.animationClips;
            Report($"[Anim]     {clips.Length} clip(s):");
            foreach (var clip in clips)
            {
                if (clip == null)
                {
                    continue;
                }
                var events = clip.events;
                Jotunn.Logger.LogInfo(
                    $"[Anim]       '{clip.name}' {clip.length:F2}s loop={clip.isLooping} " +
                    $"events={events.Length}");
                foreach (var e in events)
                {
                    // The object reference part is appended only when the event has one; otherwise
                    // the line ends after the int value.
                    var reference = e.objectReferenceParameter != null
                        ? $" ref='{e.objectReferenceParameter.name}' ({e.objectReferenceParameter.GetType().Name})"
                        : "";
                    Jotunn.Logger.LogInfo(
                        $"[Anim]         @{e.time:F2}s {e.functionName}(" +
                        $"string='{e.stringParameter}' float={e.floatParameter:F2} " +
                        $"int={e.intParameter}){reference}");
                }
            }
        }
    }

    // Reading the ZSFX fields shows every clip it may pick, plus the volume, mixer and
    // loop settings.
    private static void DescribeAudio(GameObject go)
    {
        var source = go.GetComponent<AudioSource>();
        if (source != null)
        {
            Jotunn.Logger.LogInfo(
                $"[Anim]     AudioSource playOnAwake={source.playOnAwake} " +
                $"clip='{(source.clip != null ? source.clip.name : "none")}' " +
                $"volume={source.volume:F2} spatialBlend={source.spatialBlend:F2} " +
                $"range={source.minDistance:F1}-{source.maxDistance:F1} loop={source.loop} " +
                $"mixer='{(source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "none")}'");
        }

        foreach (var comp in go.GetComponents<Component>())
        {
            // Components are matched by type name rather than by type, so any class named ZSFX is
            // described.
            if (comp == null || comp.GetType().Name != "ZSFX")
            {
                continue;
            }
            var fields = new List<string>();
            // Every instance field, public or private, is read through reflection. Arrays print
            // their length and at most the first four items, so a field holding six clips prints
            // as name[6] followed by four entries.
            foreach (var field in comp.GetType().GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = field.GetValue(comp);
                if (!(value is Array array))
                {
                    fields.Add($"{field.Name}={value}");
                    continue;
                }
                var values = new List<string>();
                for (var i = 0; i < array.Length && i < 4; i++)
                {
                    var item = array.GetValue(i);
                    // For Unity objects the o != null test uses Unity's overloaded equality, so a
                    // destroyed object falls back to ToString instead of reading its name.
                    values.Add(item == null
                        ? "null"
                        : $"{item.GetType().Name}:'{(item is UnityEngine.Object o && o != null ? o.name : item.ToString())}'");
                }
                fields.Add($"{field.Name}[{array.Length}]={{{string.Join(", ", values.ToArray())}}}");
            }
            Jotunn.Logger.LogInfo($"[Anim]     ZSFX {string.Join(" ", fields.ToArray())}");
            Jotunn.Logger.LogInfo(
                $"[Anim]     ZSFX methods: {string.Join(", ", MethodNamesOf(comp))}");
        }
    }

    private static string[] MethodNamesOf(Component comp)
    {
        var names = new List<string>();
        // DeclaredOnly keeps only public methods declared on the component's own class, not
        // inherited ones; each is shown with its parameter count, as in Play(0).
        foreach (var m in comp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
        {
            names.Add(m.Name + "(" + m.GetParameters().Length + ")");
        }
        return names.ToArray();
    }

    // Lists the components that can react to an animator event, since an event fires
    // on every script sharing the object, not just the one expected.
    private static string ComponentsOf(GameObject go)
    {
        var names = new List<string>();
        foreach (var comp in go.GetComponents<Component>())
        {
            if (comp == null || comp is Transform)
            {
                continue;
            }
            names.Add(comp.GetType().Name);
        }
        return string.Join(", ", names.ToArray());
    }

    private static string PathOf(Transform t)
    {
        var path = t.name;
        // The path is built by prepending each parent, so "Head" under "Body" under "Bat" gives
        // "Bat/Body/Head".
        for (var p = t.parent; p != null; p = p.parent)
        {
            path = p.name + "/" + path;
        }
        return path;
    }

    private static void Report(string line)
    {
        Jotunn.Logger.LogInfo(line);
        if (Console.instance != null)
        {
            Console.instance.Print(line);
        }
    }

    // Logs which clip each animator plays, at the moment it starts.
    private class AnimatorWatcher : MonoBehaviour
    {
        /// <summary>
        /// Holds the last logged clip name per animator so that repeated frames stay silent;
        /// entries are never removed while the watcher exists.
        /// </summary>
        private readonly Dictionary<Animator, string> last = new Dictionary<Animator, string>();

        private void Update()
        {
            // The children are scanned again every frame, so animators added after the watch
            // starts are also picked up.
            foreach (var animator in GetComponentsInChildren<Animator>(true))
            {
                if (animator == null || animator.runtimeAnimatorController == null)
                {
                    continue;
                }
                // Only layer 0 is read, so clips playing on other layers are not reported.
                var info = animator.GetCurrentAnimatorClipInfo(0);
                if (info.Length == 0)
                {
                    continue;
                }
                AnimationClip clip = null;
                // Starting at -1 lets a clip with weight 0 still be chosen. During a blend with
                // weights 0.3 and 0.7, the 0.7 clip is reported.
                var weight = -1f;
                foreach (var c in info)
                {
                    if (c.clip != null && c.weight > weight)
                    {
                        clip = c.clip;
                        weight = c.weight;
                    }
                }
                if (clip == null)
                {
                    continue;
                }
                // An animator seen for the first time has no entry, so its current clip is always
                // logged once.
                if (last.TryGetValue(animator, out var previous) && previous == clip.name)
                {
                    continue;
                }
                last[animator] = clip.name;
                Jotunn.Logger.LogInfo(
                    $"[Anim] live: '{PathOf(animator.transform)}' -> '{clip.name}' " +
                    $"{clip.length:F2}s weight={weight:F2} events={clip.events.Length}");
            }
        }
    }

    private static void ToggleWatcher()
    {
        if (Player.m_localPlayer == null)
        {
            Console.instance.Print("dumpanim live needs you to be in the world.");
            return;
        }
        // The component's presence is the on/off state: a first run adds it and the next run
        // destroys it.
        var existing = Player.m_localPlayer.GetComponent<AnimatorWatcher>();
        if (existing != null)
        {
            UnityEngine.Object.Destroy(existing);
            Report("[Anim] live watch off.");
            return;
        }
        Player.m_localPlayer.gameObject.AddComponent<AnimatorWatcher>();
        Report("[Anim] live watch on: every clip change under you, as it happens.");
    }
}
