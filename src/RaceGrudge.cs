/*
 * Tracks, per monster, a timed grudge against one player attacker, and can spread it to allied kin
 * nearby. When a player damages a non-player, the owning peer writes the attacker's ZDOID and an
 * expiry time in network milliseconds to the monster's ZDO. A peer that does not own the monster
 * forwards the write by RPC, and every non-player character registers the handler for it in Awake.
 * Holds reads those values so hostility checks can keep a struck monster hostile. A depth counter,
 * raised around the game's damage routines, marks when a hit is in progress and is read through
 * PlayerStrikes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceGrudge
    {
        private static readonly KeyValuePair<int, int> AttackerKey = ZDO.GetHashZDOID("RacesOfValheim_GrudgeAttacker");
        private static readonly int UntilKey = "RacesOfValheim_GrudgeUntil".GetStableHashCode();
        private const string RpcName = "RacesOfValheim_Grudge";

        /// <summary>
        /// A duration of zero or less turns grudges off: Holds, Remember and the RPC handler all
        /// return early.
        /// </summary>
        private static float Duration => FactionsConfig.GrudgeSeconds;

        // The grudge is stored on the monster's ZDO against network time, so every
        // peer reads the same memory.
        private static long NowMs => ZNet.instance == null
            ? 0L
            : (long)(ZNet.instance.GetTimeSeconds() * 1000.0);

        private static ZDO ZdoOf(Character character)
        {
            if (character == null || ZDOMan.instance == null) return null;
            ZDOID id = character.GetZDOID();
            // A None id yields null without a lookup.
            return id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
        }

        public static bool Holds(Character monster, Character player)
        {
            if (monster == null || player == null) return false;
            if (Duration <= 0f) return false;

            ZDO zdo = ZdoOf(monster);
            if (zdo == null) return false;

            long until = zdo.GetLong(UntilKey, 0L);
            // Zero means never written. The expiry is exclusive: written at 10000 ms with 30 s,
            // the grudge holds until NowMs reaches 40000.
            if (until == 0L || NowMs >= until) return false;
            // Only the latest attacker is stored, so a second player's hit replaces the first
            // player's grudge.
            return zdo.GetZDOID(AttackerKey) == player.GetZDOID();
        }

        /// <summary>
        /// Returns true only when the write happened here; a forwarded RPC returns false even
        /// though the owner will write it.
        /// </summary>
        public static bool Remember(Character monster, Character attacker)
        {
            if (monster == null || attacker == null) return false;
            if (Duration <= 0f) return false;

            // Shared monsters are simulated by one peer. Routing the memory there
            // lets the new ZDOVar exist where the AI ticks; the forward guard in
            // IsEnemy covers peers that have not replicated the RPC yet.
            ZNetView view = monster.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;

            if (!view.IsOwner())
            {
                view.InvokeRPC(RpcName, attacker.GetZDOID());
                return false;
            }

            Write(view.GetZDO(), attacker.GetZDOID());
            return true;
        }

        private static void Write(ZDO zdo, ZDOID attacker)
        {
            zdo.Set(AttackerKey, attacker);
            // Each write restarts the full duration, so repeated hits extend the grudge from the
            // latest one.
            zdo.Set(UntilKey, NowMs + (long)(Duration * 1000f));
        }

        /// <summary>
        /// Above zero while any wrapped damage routine is running; nested calls raise it further.
        /// </summary>
        private static int strikeDepth;

        /// <summary>The player is landing this hit right now.</summary>
        public static bool PlayerStrikes(Character attacker)
        {
            // Says nothing about who is being struck: any player attacker counts while the depth
            // is above zero.
            return strikeDepth > 0 && attacker != null && attacker.IsPlayer();
        }

        /// <summary>
        /// A struck kin drags the rest of its kind nearby in with it. Only mobs
        /// allied to the player's race are touched.
        /// </summary>
        private static void SpreadToKin(Character monster, Player player)
        {
            var race = FactionHostilityPatch.GetPlayerRace(player);
            // If the struck monster is not allied to the player's race, nothing spreads.
            if (!FactionHostilityPatch.IsAlliedMob(race, monster.gameObject.name)) return;

            Vector3 here = monster.transform.position;
            float reach = FactionsConfig.GrudgeSpreadMeters;

            // Scans every character on each spread, so the cost grows with the number of loaded
            // characters.
            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other == monster)          continue;
                if (other.IsPlayer() || other.IsDead())         continue;
                if (other.IsTamed())                            continue; // a friend, not kin
                if (Vector3.Distance(other.transform.position, here) > reach) continue;
                if (!FactionHostilityPatch.IsAlliedMob(race, other.gameObject.name)) continue;

                // Alert fires only where the grudge was written locally; kin owned elsewhere are
                // alerted by the RPC handler on their owner.
                if (Remember(other, player))
                    other.GetBaseAI()?.Alert();
            }
        }

        // The strike is scoped by patching the routines that deal damage.
        [HarmonyPatch]
        public static class StrikeScope
        {
            /// <summary>
            /// Wraps melee, area, projectile and AoE paths, so the strike flag covers each way a
            /// hit is dealt.
            /// </summary>
            public static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
                yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
                yield return AccessTools.Method(typeof(Projectile), "DoAOE");
                yield return AccessTools.Method(typeof(Projectile), "IsValidTarget");
                yield return AccessTools.Method(typeof(Projectile), "OnHit");
                yield return AccessTools.Method(typeof(Aoe), "ShouldHit");
            }

            public static void Prefix() { strikeDepth++; }

            // Finalizer rather than Postfix: a hit can unwind through an exception,
            // and a Postfix would then never undo the Prefix.
            public static void Finalizer() { strikeDepth--; }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        public static class Character_Awake_GrudgeRpc_Patch
        {
            public static void Postfix(Character __instance)
            {
                // Only non-player characters register the handler, once per Awake.
                if (__instance.IsPlayer()) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;

                nview.Register<ZDOID>(RpcName, delegate(long sender, ZDOID attacker)
                {
                    // Ownership is checked again on receipt; a peer that no longer owns the
                    // monster drops the write.
                    if (__instance == null || !nview.IsValid() || !nview.IsOwner()) return;
                    if (attacker.IsNone() || RaceGrudge.Duration <= 0f) return;
                    Write(nview.GetZDO(), attacker);
                    __instance.GetBaseAI()?.Alert();
                });
            }
        }

        // BaseAI.OnDamaged is the one hook that carries both the victim and its
        // attacker. It runs on the monster's owning peer; the ZDOVar then replicates.
        [HarmonyPatch(typeof(BaseAI), "OnDamaged")]
        public static class BaseAI_OnDamaged_Grudge_Patch
        {
            /// <summary>
            /// Runs for every damaged AI; hostility off or a non-player attacker stops it before
            /// any ZDO work.
            /// </summary>
            public static void Postfix(BaseAI __instance, Character attacker)
            {
                if (!FactionsConfig.Hostility) return;
                if (attacker == null || !attacker.IsPlayer()) return;

                // The monster is the AI's own m_character, read through Traverse.
                Character monster = Traverse.Create(__instance)
                    .Field<Character>("m_character").Value;
                if (monster == null || monster.IsPlayer()) return;

                RaceGrudge.Remember(monster, attacker);

                // Kin pile on too.
                if (FactionsConfig.GrudgeSpreads && attacker is Player p)
                    RaceGrudge.SpreadToKin(monster, p);
            }
        }
    }
}
