/*
 * Turns a boss progression state number into rule objects for Aswid lifesteal, surtling form and
 * bat form; each call builds a new object.
 */
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;

namespace RacesOfValheim
{
    public static class AswidProgression
    {
        public enum FormType
        {
            None,
            Bat
        }

        public class AswidRules
        {
            public float BonusHealth = 0f;
            public float BonusStamina = 0f;
            public float LifestealPercent = 0f;
            public bool HasSurtlingForm = false;
        }

        public class FormRules
        {
            public FormType Form = FormType.None;
            public bool NeedsNight = false;
        }

        public static AswidRules GetRules(int state)
        {
            AswidRules rules = new AswidRules();
            // Lifesteal grows by 2% per state, so state 5 gives 0.10.
            rules.LifestealPercent = state * 2f / 100f;
            if (state >= 8)
            {
                // The surtling form, which makes the player slightly larger, starts at state 8.
                rules.HasSurtlingForm = true;
            }
            return rules;
        }

        public static FormRules GetGKeyRules(int state)
        {
            FormRules rules = new FormRules();
            // Bat form unlocks at state 2 as night-only and can be used at any time from state 3;
            // below 2 this returns null.
            if (state >= 3) 
            {
                rules.Form = FormType.Bat;
                rules.NeedsNight = false;
            }
            else if (state >= 2) 
            {
                rules.Form = FormType.Bat;
                rules.NeedsNight = true;
            }

            if (rules.Form == FormType.None) return null;
            return rules;
        }
    }
}
