/*
 * Puts a regenerating damage buffer in front of a creature's health. A Harmony prefix on
 * Character.ApplyDamage hands each hit to the creature's AlfarCreatureShield. Its Absorb method
 * drains Shield, scales the hit down and records the time of the hit. Update then refills Shield
 * only once QuietSeconds have passed since that time.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// A shield on a creature that absorbs incoming damage before its
    /// health, and regenerates when no hit has been received for a while.
    /// </summary>
    public class AlfarCreatureShield : MonoBehaviour
    {
        /// <summary>
        /// Maximum capacity of the shield.
        /// </summary>
        public float MaxShield;

        /// <summary>
        /// Fraction of MaxShield regained per second.
        /// </summary>
        public float RegenPerSecondFraction = 0.01f;

        /// <summary>
        /// Seconds without a hit before regenerating.
        /// </summary>
        public float QuietSeconds = 5f;

        /// <summary>
        /// Time of the last hit; negative so that a new shield can
        /// regenerate at once.
        /// </summary>
        float lastHit = -999f;

        void Awake()
        {
            // Starts full unless already set.
            if (Shield <= 0f)
                Shield = MaxShield;
        }

        void Update()
        {
            if (Shield >= MaxShield || Time.time - lastHit < QuietSeconds)
            {
                return;
            }

            // The regain is MaxShield times the fraction per second, scaled by frame time and
            // capped at MaxShield. With MaxShield 200 and a fraction of 0.01, that is 2 per
            // second, or 100 seconds from empty to full.
            Shield = Mathf.Min(MaxShield, Shield + MaxShield * RegenPerSecondFraction * Time.deltaTime);
        }

        /// <summary>
        /// Current capacity of the shield.
        /// </summary>
        public float Shield;

        /// <summary>
        /// Absorbs part of an incoming hit and scales all its damage
        /// types down to the remainder.
        /// </summary>
        public void Absorb(HitData hit)
        {
            float incoming = hit.m_damage.GetTotalDamage();
            // A hit with no damage neither drains the shield nor resets the quiet timer.
            if (incoming <= 0f)
            {
                return;
            }

            lastHit = Time.time;
            float absorbed = Mathf.Min(Shield, incoming);
            Shield -= absorbed;

            HitData.DamageTypes damage = hit.m_damage;
            // Every damage type is scaled by the share that is left over. For example, 30 incoming
            // against a Shield of 20 absorbs 20, leaves Shield at 0 and multiplies each type by
            // 10/30. When Shield covers the whole hit, the factor is 0.
            damage.Modify((incoming - absorbed) / incoming);
            hit.m_damage = damage;
        }

        /// <summary>
        /// Lets the shield of a non-player creature take its hits first.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage", new[]
        {
            typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier)
        })]
        public static class Alfar_CreatureShield_Patch
        {
            /// <summary>
            /// Runs the creature's shield on the hit.
            /// </summary>
            /// <param name="__instance">
            ///		The creature being damaged.
            /// </param>
            /// <param name="__0">
            ///		The hit.
            /// </param>
            public static void Prefix(Character __instance, HitData __0)
            {
                // Players are excluded. The prefix returns nothing, so ApplyDamage always runs
                // afterwards with the reduced hit.
                if (__0 == null || __instance is Player)
                {
                    return;
                }

                AlfarCreatureShield block = __instance.GetComponent<AlfarCreatureShield>();
                if (block != null)
                {
                    block.Absorb(__0);
                }
            }
        }
    }
}
