/*
 * Adds a "dumpanim" console command. Given a prefab name, it looks the prefab up in Jotunn's cache
 * and logs each animator's controller, parameters, layers, clips and animation events. A prefab
 * with no animator gets every object, its components and audio details logged instead. "live" adds
 * or removes an AnimatorWatcher on the local player, which logs each clip change from then on.
 * Summary lines go through Report to both log and console, while detail lines go to the log only.
 */
using System.Collections.Generic;
using System.Reflection;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // one-off inspection: what a creature's animator actually exposes (parameters, layers,
    // clip names) and every animation event pinned to each clip
    public class DumpAnimCommand : ConsoleCommand
    {
        public override string Name => "dumpanim";
        public override string Help => "[DEBUG] dumpanim <prefab> - lists a creature's animator parameters, layers, clips and every animation event on them. dumpanim live - logs which clip each animator under you starts playing, as it happens; run it again to stop.";

        public override void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Console.instance.Print("dumpanim <prefab>  |  dumpanim live");
                return;
            }
            // "live" is matched in any letter case. Any other first argument is taken as a prefab
            // name, and further arguments are ignored.
            if (args[0].ToLower() == "live")
            {
                ToggleWatcher();
                return;
            }
            DumpPrefab(args[0]);
        }

        static void DumpPrefab(string prefabName)
        {
            var go = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            if (go == null) { Report($"[Anim] '{prefabName}' is not in the prefab cache."); return; }

            var animators = go.GetComponentsInChildren<Animator>(true);
            if (animators.Length == 0)
            {
                // no animator: dump every object under it instead
                Report($"[Anim] '{prefabName}' has no Animator. Contents:");
                // The list includes the root and inactive children, each printed as its full path
                // from the root.
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                {
                    Jotunn.Logger.LogInfo("[Anim]   '" + PathOf(t) + "' [" + ComponentsOf(t.gameObject) + "]");
                    DescribeAudio(t.gameObject);
                }
                return;
            }

            Report($"[Anim] '{prefabName}': {animators.Length} animator(s).");
            foreach (var animator in animators)
            {
                var controller = animator.runtimeAnimatorController;
                Report($"[Anim]   on '{PathOf(animator.transform)}' controller '{(controller != null ? controller.name : "none")}'");
                // the components on the animator's object, which receive its animation events
                Jotunn.Logger.LogInfo("[Anim]     receivers: [" + ComponentsOf(animator.gameObject) + "]");
                // A missing controller skips parameters, layers and clips for that animator only.
                if (controller == null) continue;

                foreach (var param in animator.parameters)
                    Jotunn.Logger.LogInfo($"[Anim]     param {param.name} ({param.type})");
                for (int i = 0; i < animator.layerCount; i++)
                    Jotunn.Logger.LogInfo($"[Anim]     layer {i} '{animator.GetLayerName(i)}'");

                var clips = controller.animationClips;
                Report($"[Anim]     {clips.Length} clip(s):");
                foreach (var clip in clips)
                {
                    if (clip == null) continue;
                    var evts = clip.events;
                    Jotunn.Logger.LogInfo($"[Anim]       '{clip.name}' {clip.length:F2}s loop={clip.isLooping} " +
                                          $"events={evts.Length}");
                    foreach (var evt in evts)
                    {
                        // The object parameter is named only when an event actually carries one.
                        string refName = evt.objectReferenceParameter != null
                            ? " ref='" + evt.objectReferenceParameter.name + "' (" + evt.objectReferenceParameter.GetType().Name + ")"
                            : "";
                        Jotunn.Logger.LogInfo($"[Anim]         @{evt.time:F2}s {evt.functionName}(" +
                                              $"string='{evt.stringParameter}' float={evt.floatParameter:F2} " +
                                              $"int={evt.intParameter}){refName}");
                    }
                }
            }
        }

        // logs every clip an animator under the local player comes to play. diffs against the
        // last clip seen per animator instead of logging every frame
        void ToggleWatcher()
        {
            // The watcher needs a local player to attach to.
            if (Player.m_localPlayer == null) { Console.instance.Print("dumpanim live needs you to be in the world."); return; }

            // The same command toggles: an existing watcher is destroyed, otherwise a new one is
            // added.
            var existing = Player.m_localPlayer.GetComponent<AnimatorWatcher>();
            if (existing != null)
            {
                Object.Destroy(existing);
                Report("[Anim] live watch off.");
                return;
            }
            Player.m_localPlayer.gameObject.AddComponent<AnimatorWatcher>();
            Report("[Anim] live watch on: every clip change under you, as it happens.");
        }

        class AnimatorWatcher : MonoBehaviour
        {
            /// <summary>
            /// The last clip name logged for each animator, used to suppress repeats.
            /// </summary>
            readonly Dictionary<Animator, string> last = new Dictionary<Animator, string>();

            void Update()
            {
                // Runs every frame over all animators under the player, inactive ones included.
                foreach (var animator in GetComponentsInChildren<Animator>(true))
                {
                    if (animator == null || animator.runtimeAnimatorController == null) continue;
                    // Only base layer 0 is watched.
                    var clips = animator.GetCurrentAnimatorClipInfo(0);
                    if (clips.Length == 0) continue;
                    AnimationClip current = null;
                    float best = -1f;
                    // During a blend, the clip with the highest weight is taken. Weights 0.3 and
                    // 0.7 report the 0.7 clip.
                    foreach (var c in clips)
                        if (c.clip != null && c.weight > best) { current = c.clip; best = c.weight; }
                    if (current == null) continue;

                    string previous;
                    // An animator's first sighting always logs. After that, only a change of clip
                    // name logs.
                    if (last.TryGetValue(animator, out previous) && previous == current.name) continue;
                    last[animator] = current.name;
                    Jotunn.Logger.LogInfo("[Anim] live: '" + DumpAnimCommand.PathOf(animator.transform) + "' -> '" + current.name + "' " +
                                          $"{current.length:F2}s weight={best:F2} events={current.events.Length}");
                }
            }
        }

        // logs an object's AudioSource and every field of a ZSFX on it, read by reflection
        static void DescribeAudio(GameObject go)
        {
            var audio = go.GetComponent<AudioSource>();
            if (audio != null)
                Jotunn.Logger.LogInfo($"[Anim]     AudioSource playOnAwake={audio.playOnAwake} " +
                                        "clip='" + (audio.clip != null ? audio.clip.name : "none") + "' " +
                                        $"volume={audio.volume:F2} spatialBlend={audio.spatialBlend:F2} " +
                                        $"range={audio.minDistance:F1}-{audio.maxDistance:F1} loop={audio.loop} " +
                                        "mixer='" + (audio.outputAudioMixerGroup != null ? audio.outputAudioMixerGroup.name : "none") + "'");
            // Covers public and private instance fields alike.
            const BindingFlags allFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var comp in go.GetComponents<Component>())
            {
                if (comp == null) continue;
                // Matched by type name, so only components whose class is named ZSFX are expanded.
                switch (comp.GetType().Name)
                {
                    case "ZSFX":
                    {
                        var fields = new List<string>();
                        foreach (var f in comp.GetType().GetFields(allFields))
                        {
                            var val = f.GetValue(comp);
                            if (val is System.Array list)
                            {
                                var entries = new List<string>();
                                // At most four entries are shown. A 10-item array prints as
                                // "name[10]={a, b, c, d}".
                                for (int i = 0; i < list.Length && i < 4; i++)
                                {
                                    var item = list.GetValue(i);
                                    var itemObj = item as Object;
                                    // Null items print as "null", Unity objects by their name, and
                                    // anything else by ToString.
                                    entries.Add(item == null ? "null" : item.GetType().Name + ":'" +
                                        (itemObj != null ? itemObj.name : item.ToString()) + "'");
                                }
                                // The doubled braces become literal braces around the entry list.
                                fields.Add($"{f.Name}[{list.Length}]={{{string.Join(", ", entries)}}}");
                            }
                            else
                                fields.Add($"{f.Name}={val}");
                        }
                        Jotunn.Logger.LogInfo("[Anim]     ZSFX " + string.Join(" ", fields));
                        Jotunn.Logger.LogInfo("[Anim]     ZSFX methods: " + string.Join(", ", MethodNamesOf(comp)));
                        break;
                    }
                    default: break;
                }
            }
        }

        static string[] MethodNamesOf(Component comp)
        {
            var names = new List<string>();
            // DeclaredOnly keeps only methods declared on the component's own type, each shown
            // with its parameter count, such as "Play(0)".
            foreach (var m in comp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                names.Add(m.Name + "(" + m.GetParameters().Length + ")");
            return names.ToArray();
        }

        static string ComponentsOf(GameObject go)
        {
            var names = new List<string>();
            foreach (var comp in go.GetComponents<Component>())
                if (comp != null && !(comp is Transform)) names.Add(comp.GetType().Name);
            return string.Join(", ", names);
        }

        static string PathOf(Transform t)
        {
            string path = t.name;
            // Walks up to the root, prepending each parent, giving "Root/Child/Leaf".
            while (t.parent != null) { t = t.parent; path = t.name + "/" + path; }
            return path;
        }

        static void Report(string line)
        {
            Jotunn.Logger.LogInfo(line);
            // Everything is logged; the console line is added only when a console exists.
            if (Console.instance != null) Console.instance.Print(line);
        }
    }
}
