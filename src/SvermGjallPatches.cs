using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// Projectiles fired by Sverm troops do no damage to friendlies. Creatures spawned by the
    /// hit of such a projectile are tamed, marked, and destroy themselves after 45 s. Sverm
    /// troops and those marked creatures cannot damage a Sverm nest.
    public static class SvermGjallPatches
    {
        private const float TickLifetime = 45f;

        private static readonly List<Character> born = new List<Character>();
        private static bool collecting;

        private static bool IsSvermTroop(Character owner)
        {
            if (owner == null)
                return false;
            var thrall = owner.GetComponent<RaisedThrall>();
            return thrall != null && thrall.m_commandingRace == "Sverm";
        }

        // -------- The nest takes no damage from its own colony --------
        /// A Sverm troop, or a creature marked by `SvermGjallTickLife`.
        private static bool IsColonyMember(Character attacker)
        {
            if (attacker == null)
                return false;
            return IsSvermTroop(attacker)
                || attacker.GetComponent<SvermGjallTickLife>() != null;
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        public static class Sverm_Nest_BroodImmunity_Patch
        {
            public static bool Prefix(WearNTear __instance, HitData hit)
            {
                if (hit == null)
                    return true;
                if (__instance.GetComponent<SvermHiveBehaviour>() == null)
                    return true;
                return !IsColonyMember(hit.GetAttacker());
            }
        }

        // ----- No friendly damage from trooping Sverm -----

        [HarmonyPatch(typeof(Projectile), "Setup")]
        public static class Sverm_Projectile_Setup_Patch
        {
            public static void Postfix(Projectile __instance, Character ___m_owner)
            {
                if (IsSvermTroop(___m_owner))
                    __instance.m_noDamageFriendly = true;
            }
        }

        // ----- The daughters, tamed and briefly alive -----

        /// Every character that wakes during `SpawnOnHit` of a troop's projectile is collected,
        /// then tamed and given its lifetime.
        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        public static class Sverm_Projectile_SpawnOnHit_Patch
        {
            public static void Prefix(Character ___m_owner)
            {
                born.Clear();
                collecting = IsSvermTroop(___m_owner);
            }

            public static void Postfix()
            {
                collecting = false;
                foreach (Character character in born)
                {
                    if (character == null || character.IsPlayer() || character.IsDead())
                        continue;
                    character.SetTamed(true);
                    character.gameObject.AddComponent<SvermGjallTickLife>().m_seconds = TickLifetime;
                }
                born.Clear();
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        public static class Sverm_Character_Awake_Patch
        {
            public static void Postfix(Character __instance)
            {
                if (collecting)
                    born.Add(__instance);
            }
        }
    }

    /// The timebox: the owner destroys the object after `m_seconds`.
    public class SvermGjallTickLife : MonoBehaviour
    {
        public float m_seconds = 45f;

        private void Start()
        {
            Invoke("Expire", m_seconds);
        }

        private void Expire()
        {
            var nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;
            if (!nview.IsOwner())
                nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
