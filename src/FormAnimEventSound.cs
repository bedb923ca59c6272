using Logger = Jotunn.Logger;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Receives animation events on one form's own GameObject and plays the
    /// sound prefab they carry, unless an AnimationEffect on the same object
    /// already handles them.
    /// </summary>
    internal class FormAnimEventSound : MonoBehaviour
    {
        private static readonly HashSet<string> logged = new HashSet<string>();

        private bool standDown;

        private void Awake()
        {
            standDown = GetComponent("AnimationEffect") != null;

            if (logged.Add("attach/" + name))
            {
                Logger.LogInfo($"[FenrirForm] '{name}' " + (standDown
                    ? "already carries AnimationEffect; leaving animation sounds to it."
                    : "has no AnimationEffect; handling animation sounds here."));
            }
        }

        /// <summary>Animation events name their handler "Effect".</summary>
        public void Effect(AnimationEvent e)
        {
            if (standDown)
            {
                return;
            }

            // An effect event hands the prefab to play in objectReferenceParameter.
            var prefab = e.objectReferenceParameter as GameObject;
            if (prefab == null)
            {
                return;
            }

            bool hasAudio = prefab.GetComponentInChildren<AudioSource>(true) != null;

            if (logged.Add(prefab.name))
            {
                Logger.LogInfo($"[FenrirForm] animation event Effect on '{name}' -> '{prefab.name}' " +
                    $"audio={hasAudio}{(hasAudio ? "" : ", skipped")}.");
            }

            if (!hasAudio)
            {
                return;
            }

            FenrirCreatureSound.Spawn(prefab, transform.position);
        }
    }
}
