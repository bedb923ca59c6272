/*
 * Loads two embedded Ogg clips once through a coroutine and plays them as 3D sounds near the local
 * player. The Game.Start patch registers a routed RPC whose handler calls Play. Broadcast sends a
 * sound to every peer, or plays it directly when no ZRoutedRpc exists. The death and building
 * patches act only for the local trol player and go through Try, which rolls against a
 * pseudo-random distribution. That roll keeps static state: miss counts per sound and one cached
 * constant. Until Load has stored a clip, Play silently does nothing for that sound.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace RacesOfValheim
{
    /// <summary>
    /// The sounds a trol makes.
    ///
    /// A sound is sent over a routed RPC to every machine in multiplayer,
    /// and played on the local machine alone in single player. Each machine
    /// plays it only when its local player is within range. The clips are
    /// oggs embedded in the mod dll.
    /// </summary>
    public static class TrolSounds
    {
        public const string Death = "trolsdeath";
        public const string Building = "trolsbuilding";

        /// <summary>Every clip loaded from the embedded resources.</summary>
        private static readonly string[] Clips =
        {
            Death, Building,
        };

        /// <summary>
        /// Filled only by Load, keyed by clip name; a sound with no entry here is never heard.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> s_clips =
            new Dictionary<string, AudioClip>();

        /// <summary>
        /// Registration and invocation both use this name, so it must match on every peer.
        /// </summary>
        private const string RpcName = "RoV_TrolSound";

        /// <summary>How far a sound carries, in metres.</summary>
        private const float Range = 20f;

        /// <summary>Volume at the source.</summary>
        private const float Volume = 0.6f;

        /// <summary>How often a trol's death sound plays, as a percentage.</summary>
        public const float DeathChance = 1f;

        /// <summary>How often a trol's building sound plays, as a percentage.</summary>
        public const float BuildingChance = 1f;

        /// <summary>
        /// Prefab whose AudioSource lends its mixer group; a null lookup is not cached, so
        /// MixerGroup retries it on the next call.
        /// </summary>
        private const string MixerSource = "sfx_build_hammer_wood";
        private static AudioMixerGroup s_mixer;

        /// <summary>
        /// Misses in a row for each sound, for the pseudo-random
        /// distribution in <see cref="Roll"/>.
        /// </summary>
        private static readonly Dictionary<string, int> s_misses =
            new Dictionary<string, int>();

        /// <summary>
        /// Cache for a single chance: s_constant belongs to s_constantFor. The -1 start matches no
        /// chance, because only chances strictly between 0 and 1 reach PrdConstant. Alternating two
        /// different chances would redo the bisection each time.
        /// </summary>
        private static float s_constant;
        private static float s_constantFor = -1f;

        /// <summary>
        /// Coroutine: it yields once per clip while the request runs. A missing resource or a
        /// failed decode only logs a warning and moves on to the next clip.
        /// </summary>
        public static System.Collections.IEnumerator Load()
        {
            foreach (string name in Clips)
            {
                byte[] bytes;
                using (System.IO.Stream stream = typeof(TrolSounds).Assembly
                    .GetManifestResourceStream(name + ".ogg"))
                {
                    if (stream == null)
                    {
                        Jotunn.Logger.LogWarning(
                            "[TrolSounds] No embedded clip '" + name + "'.");
                        continue;
                    }

                    bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so it is called until the
                    // buffer is full.
                    while (read < bytes.Length)
                    {
                        read += stream.Read(bytes, read, bytes.Length - read);
                    }
                }

                // The clip is written to a temporary file and read back
                // through a file URL as Ogg Vorbis.
                string path = System.IO.Path.Combine(
                    Application.temporaryCachePath, System.Guid.NewGuid().ToString("N"));
                // A GUID file name keeps clips, and repeated loads, from overwriting each other's
                // files.
                System.IO.File.WriteAllBytes(path, bytes);

                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                    "file:///" + path.Replace('\\', '/'),
                    AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                        clip.name = name;
                        s_clips[name] = clip;
                    }
                    else
                    {
                        Jotunn.Logger.LogWarning(
                            $"[TrolSounds] Could not load '{name}': {request.error}");
                    }
                }

                // Runs after the request is disposed. An IOException is swallowed so that the
                // remaining clips still load, though the temporary file may stay behind.
                try { System.IO.File.Delete(path); } catch (System.IO.IOException) { }
            }
        }

        /// <summary>
        /// Play a sound with the given chance, in percent, spread out by a
        /// pseudo-random distribution.
        /// </summary>
        public static void Try(string sound, float percent, Vector3 position)
        {
            // The percentages are out of 100: DeathChance 1 becomes 0.01 here.
            if (!Roll(sound, percent / 100f))
            {
                return;
            }

            Broadcast(sound, position);
        }

        /// <summary>
        /// One roll for this sound: the chance of success grows with every
        /// miss in a row and resets on a success.
        /// </summary>
        private static bool Roll(string sound, float chance)
        {
            // The bounds return at once and leave the miss count untouched.
            if (chance <= 0f) { return false; }
            if (chance >= 1f) { return true; }

            int missed;
            // An unseen sound leaves missed at 0, so its first roll uses the bare constant.
            s_misses.TryGetValue(sound, out missed);
            // The n-th roll after a success succeeds with C·n. For a 25% chance C is about 0.0847,
            // so the rolls run 8.5%, 16.9%, 25.4% and so on until one hits and the count resets.
            if (Random.value < PrdConstant(chance) * (missed + 1))
            {
                s_misses[sound] = 0;
                return true;
            }

            s_misses[sound] = missed + 1;
            return false;
        }

        /// <summary>
        /// The PRD constant whose average chance of success is
        /// <paramref name="chance"/>, found by bisection.
        /// </summary>
        private static float PrdConstant(float chance)
        {
            if (Mathf.Approximately(chance, s_constantFor)) { return s_constant; }

            double lo = 0.0;
            // C never exceeds the target chance, since C equal to the chance already averages
            // higher, so the search starts on [0, chance]. AverageChance rises with c: a midpoint
            // that is too high lowers hi, otherwise it raises lo. Fifty halvings leave an interval
            // of chance/2^50.
            double hi = chance;
            for (int i = 0; i < 50; i++)
            {
                double mid = (lo + hi) / 2;
                if (AverageChance(mid) > chance) { hi = mid; }
                else { lo = mid; }
            }

            s_constantFor = chance;
            s_constant = (float)((lo + hi) / 2);
            return s_constant;
        }

        /// <summary>
        /// The average chance of success implied by a per-roll constant:
        /// the n-th roll after a success succeeds with <c>min(c * n, 1)</c>,
        /// and the result is the reciprocal of the expected number of rolls.
        /// </summary>
        private static double AverageChance(double c)
        {
            // sum becomes the expected number of rolls until a success, sum of n·P(first success
            // on roll n). For c = 0.5, roll 1 adds 1·1·0.5 and leaves term 0.5. Roll 2 has
            // probability min(1, 1.0) = 1 and adds 2·0.5·1, so sum is 1.5 and term is 0. The
            // average is 1/1.5 ≈ 0.667.
            double sum = 0.0; // the weighted sum of wait times
            double term = 1.0; // the probability that the chain is still waiting
            // Ends when the chance of still waiting drops below 1e-12. Once c·n reaches 1, term
            // becomes exactly 0 and the loop stops.
            for (int n = 1; term > 1e-12; n++)
            {
                double probability = System.Math.Min(1.0, c * n);
                sum += n * term * probability;
                term *= 1.0 - probability;
            }

            return 1.0 / sum;
        }

        public static void Broadcast(string sound, Vector3 position)
        {
            if (ZRoutedRpc.instance != null)
            {
                // Target 0L addresses every peer, so each machine runs Play and makes its own
                // range check.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, sound, position);
                return;
            }

            // No session to send it over: this is single player.
            Play(sound, position);
        }

        public static void Register()
        {
            // Runs on every game start. If no ZRoutedRpc instance exists yet, nothing is
            // registered and RPC sounds are not played on this machine.
            ZRoutedRpc.instance?.Register<string, Vector3>(RpcName,
                (long sender, string sound, Vector3 position) => Play(sound, position));
        }

        public static void Play(string sound, Vector3 position)
        {
            AudioClip clip;
            if (!s_clips.TryGetValue(sound, out clip) || clip == null)
            {
                return;
            }

            // Heard only by a local player within range of the sound.
            Player player = Player.m_localPlayer;
            // With no local player, the range check is skipped and the sound still plays.
            if (player != null && Vector3.Distance(player.transform.position, position) > Range)
            {
                return;
            }

            // A throwaway object carries the source at the sound's world position.
            var obj = new GameObject("RoV_" + sound) { transform = { position = position } };
            var source = obj.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Volume;
            source.spatialBlend = 1f;
            // Linear rolloff from 4 m down to silence at Range matches the 20 m cutoff above. A 12
            // m listener hears about half of the source volume.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = Range;
            // A null group, when the hammer prefab or its source is missing, leaves the source on
            // no mixer group.
            source.outputAudioMixerGroup = MixerGroup();
            source.Play();
            // The extra half second lets the clip finish before the object is removed.
            Object.Destroy(obj, clip.length + 0.5f);
        }

        /// <summary>
        /// The mixer group the wood hammer's own audio source plays
        /// through, taken from that prefab.
        /// </summary>
        private static AudioMixerGroup MixerGroup()
        {
            if (s_mixer != null)
            {
                return s_mixer;
            }

            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(MixerSource);
            AudioSource source = prefab != null
                ? prefab.GetComponentInChildren<AudioSource>(true)
                : null;
            s_mixer = source != null ? source.outputAudioMixerGroup : null;
            return s_mixer;
        }

        public static bool IsTrol(Player player)
        {
            // A plain string comparison against the race name "Trol".
            return FactionHostilityPatch.GetPlayerRace(player) == "Trol";
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    public static class TrolSoundsRpcPatch
    {
        /// <summary>
        /// Runs after every Game.Start, so the handler exists whenever a session starts.
        /// </summary>
        private static void Postfix()
        {
            TrolSounds.Register();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
    public static class TrolSoundsDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the machine whose own player died rolls. Everyone else hears the result through
            // the RPC, so one death is rolled once, not once per peer.
            if (__instance != Player.m_localPlayer || !TrolSounds.IsTrol(__instance))
            {
                return;
            }

            TrolSounds.Try(TrolSounds.Death, TrolSounds.DeathChance, __instance.transform.position);
        }
    }

    /// <summary>
    /// Fires when a piece is placed, only when the trol's own hammer is the
    /// one in hand.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class TrolSoundsBuildingPatch
    {
        private static void Postfix(Player __instance)
        {
            // All three checks must pass: local player, trol hammer in the right hand, trol race.
            if (__instance != Player.m_localPlayer
                || !TrolsHammerItem.IsTrolsHammer(__instance.RightItem)
                || !TrolSounds.IsTrol(__instance))
            {
                return;
            }

            TrolSounds.Try(TrolSounds.Building, TrolSounds.BuildingChance, __instance.transform.position);
        }
    }

    /// <summary>
    /// Debug command that calls Broadcast directly, so it skips the roll. The sound plays whenever
    /// the clip is loaded and the listener is in range.
    /// </summary>
    public class TrolSoundCommand : Jotunn.Entities.ConsoleCommand
    {
        private readonly string m_name;
        private readonly string m_sound;

        public TrolSoundCommand(string name, string sound)
        {
            m_name = name;
            m_sound = sound;
        }

        public override string Name => m_name;

        public override string Help => "[DEBUG] Sound test.";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No local player.");
                return;
            }

            TrolSounds.Broadcast(m_sound, player.transform.position);
        }
    }
}
