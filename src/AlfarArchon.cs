/*
 * Runs the local player's Sameining as shared static state. TryActivate turns all current eitr
 * into a damage pool with a deadline. While it lasts, Absorb takes incoming hits off the pool and
 * a Harmony prefix blocks the player's attacks. Tick, called repeatedly, pulses at nearby foes on
 * a fixed interval and calls Exit once the pool is empty or time is up. Exit spends the leftover
 * eitr and fires Heimkall. The on/off flag is also written to the player's ZDO, so any client can
 * test any player with IsArchon.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // "SAMEINING" - sameining: the merging of many into one.
    // The Alfar at the crown of their power: a shield of their own
    // eitr that absorbs what reaches them and pulses at those near,
    // until it empties or its time runs out.
    public static class AlfarArchon
    {
        // Published on the player's ZDO so other clients can see that
        // a player is in Sameining.
        public const string ZdoKey = "Alfar_Archon";

        /// <summary>
        /// These statics describe one Sameining at a time, the local player's; other players are
        /// only visible through the ZDO flag.
        /// </summary>
        public static bool Active { get; private set; }
        public static float Pool { get; private set; }
        public static float EndsAt { get; private set; }
        public static float StartedAt { get; private set; }
        /// <summary>
        /// Game time of the next pulse; set one interval ahead on activation and after each pulse.
        /// </summary>
        private static float nextPulse;

        // True while the given player currently holds Sameining -
        // the local one or anyone near.
        public static bool IsArchon(Player player)
        {
            if (player == null)
            {
                return false;
            }
            ZNetView view = player.GetComponent<ZNetView>();
            // A missing key reads as 0, so a player who never entered Sameining counts as not in
            // it.
            return view != null && view.IsValid()
                && view.GetZDO().GetInt(ZdoKey, 0) == 1;
        }

        // True while the *local* player is inside their own Sameining.
        public static bool IsLocalActive
        {
            get { return Active && Player.m_localPlayer != null; }
        }

        /// <summary>
        /// Does nothing when the view is missing or invalid, so the flag can lag the local Active
        /// state.
        /// </summary>
        private static void Publish(Player player, bool on)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(ZdoKey, on ? 1 : 0);
            }
        }

        public static float FreePowerCooldown
        {
            get { return AlfarPowerConfig.ArchonFreePowerCooldown.Value; }
        }

        // Ends Sameining at once, without the Heimkall at its end.
        public static void ForceClear(Player player)
        {
            // Unlike Exit this ignores Active, spends no eitr and fires no Heimkall, so it can be
            // called at any time to reset.
            Active = false;
            Pool = 0f;
            if (player != null)
            {
                Publish(player, false);
            }
            AlfarStatusEffects.ClearTimer("archon");
        }

        // No attack for the local player while Sameining is on.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        public static class Alfar_Archon_NoWeapons_Patch
        {
            public static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Returning false skips the game's StartAttack, and __result false reports that no
                // attack began; other humanoids pass through untouched.
                if (AlfarArchon.Active && __instance == Player.m_localPlayer)
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        public static bool TryActivate(Player player)
        {
            if (Active || player == null)
            {
                return false;
            }
            float max = player.GetMaxEitr();
            float eitr = player.GetEitr();
            // Example: max 100 and threshold 0.9 need at least 90 eitr; a player with no eitr
            // maximum can never activate.
            if (max <= 0f || eitr < max * AlfarPowerConfig.ArchonThreshold.Value)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_alfar_archon_not_charged"));
                return false;
            }
            if (!AlfarHeimkall.IsReady(player))
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_alfar_archon_not_ready"));
                return false;
            }
            // The pool is drawn from the whole of the current eitr.
            Pool = eitr * AlfarPowerConfig.ArchonPoolPerEitr.Value;
            // The pool was sized from the eitr read above before this spends all of it; e.g. 95
            // eitr at 2 per eitr gives a pool of 190 and leaves 0 eitr.
            AlfarEitr.Spend(player, eitr);
            Active = true;
            StartedAt = Time.time;
            EndsAt = Time.time + AlfarPowerConfig.ArchonSeconds.Value;
            AlfarStatusEffects.ShowTimer("archon", AlfarPowerConfig.ArchonSeconds.Value);
            // The first pulse comes one full interval after activation, not at once.
            nextPulse = Time.time + AlfarPowerConfig.ArchonPulseInterval.Value;
            Publish(player, true);
            Jotunn.Logger.LogInfo(
                $"[Alfar] Sameining on: pool {Pool:0} for "
                + $"{AlfarPowerConfig.ArchonSeconds.Value:0}s.");
            player.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_alfar_archon_on"));
            return true;
        }

        // Called by damage interception while Active. Whatever the hit
        // carries is taken onto the pool instead of the Alfr.
        public static void Absorb(Player player, HitData hit)
        {
            if (!Active || hit == null)
            {
                return;
            }
            // Only the total matters; every damage type draws on the same pool.
            float amount = hit.m_damage.GetTotalDamage();
            // The whole hit is cancelled even when it exceeds the pool: pool 30 and hit 50 leave
            // the pool at -20 and the player unhurt, and the next Tick ends Sameining.
            hit.m_damage = default;
            if (amount <= 0f)
            {
                return;
            }
            Pool -= amount;
        }

        public static void Tick(Player player)
        {
            if (!Active)
            {
                return;
            }
            if (player == null || player.IsDead())
            {
                // Death or a lost player ends the state without Exit, so no eitr is spent and no
                // Heimkall fires.
                Active = false;
                if (player != null)
                {
                    Publish(player, false);
                }
                return;
            }
            if (Pool <= 0f || Time.time >= EndsAt)
            {
                // The pool check wins when both apply, so the reason reads "pool gone".
                Exit(player, Pool <= 0f ? "pool gone" : "time up");
                return;
            }
            if (Time.time >= nextPulse)
            {
                // Scheduled from now rather than from the old time, so a long frame delays pulses
                // instead of firing several to catch up.
                nextPulse = Time.time + AlfarPowerConfig.ArchonPulseInterval.Value;
                float radius = AlfarPowerConfig.ArchonPulseRadius.Value;
                // Skill gain scales with the interval: a 2 s interval gives 0.2 per landed pulse,
                // keeping the gain per second steady.
                if (AlfarPowers.Pulse(player, radius,
                        AlfarPowerConfig.ArchonPulseDamage.Value))
                {
                    // A pulse that lands trains Elemental Magic.
                    FormMelee.RaiseSkill(Skills.SkillType.ElementalMagic,
                        0.1f * AlfarPowerConfig.ArchonPulseInterval.Value);
                }
            }
        }

        public static void Exit(Player player, string reason)
        {
            // Guard makes Exit a no-op after ForceClear, a death in Tick, or an earlier Exit.
            if (!Active)
            {
                return;
            }
            Active = false;
            Pool = 0f;
            Publish(player, false);
            AlfarStatusEffects.ClearTimer("archon");
            // Whatever eitr is left goes with it, and Heimkall carries
            // the Alfr home.
            AlfarEitr.Spend(player, player.GetEitr());
            // All remaining eitr has just been spent, so the player arrives through Heimkall with
            // none; the reason string carries why Sameining ended.
            AlfarHeimkall.TryTrigger(player, "Sameining " + reason, true);
            player.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_alfar_archon_off"));
            Jotunn.Logger.LogInfo($"[Alfar] Sameining off ({reason}).");
        }
    }
}
