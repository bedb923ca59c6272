using HarmonyLib;
using Logger = Jotunn.Logger;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Stops a form's animation events from voicing footsteps a second time by
    /// cutting each of its animation-event receivers off from its FootStep.
    /// </summary>
    internal static class FormFootsteps
    {
        private static readonly HashSet<string> logged = new HashSet<string>();

        public static void Detach(GameObject form, string formName)
        {
            if (form == null)
            {
                return;
            }

            int cut = 0;

            // Empty every receiver's FootStep reference, once at attach time.
            foreach (CharacterAnimEvent animEvent in form.GetComponentsInChildren<CharacterAnimEvent>(true))
            {
                var footStep = Traverse.Create(animEvent).Field("m_footStep");
                if (footStep.GetValue() != null)
                {
                    footStep.SetValue(null);
                    cut++;
                }
            }

            if (logged.Add(formName))
            {
                Logger.LogInfo($"[FenrirForm] '{formName}': {cut} animation-event receiver(s) cut from the player's FootStep.");
            }
        }
    }
}
