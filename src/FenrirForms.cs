/*
 * Decides whether the local player is in one of three forms by checking its status effects for any
 * of three stable name hashes, and holds shared attack state that the melee code reads and the
 * SetControls prefix clears.
 */
using HarmonyLib;
using Jotunn.Managers;

namespace RacesOfValheim
{
    internal static class FenrirForms
    {
        public static bool LocalAttacking { get; set; }
        /// <summary>
        /// Only ever counts up, because the setter is private and the only writer is the increment
        /// below.
        /// </summary>
        public static int AttackEvents { get; private set; }
        public static void NotifyAttackTrigger() => AttackEvents++;

        private static readonly int FenringHash = "SE_FenrirForm".GetStableHashCode();
        private static readonly int WolfHash = "SE_WolfForm".GetStableHashCode();
        private static readonly int CultistHash = "SE_CultistForm".GetStableHashCode();

        // The local player only, and only while a form status effect is up.
        public static bool LocalInForm(Character character)
        {
            if (character == null || character != Player.m_localPlayer)
                return false;
            var seman = character.GetSEMan();
            return seman != null
                   && (seman.HaveStatusEffect(FenringHash)
                       || seman.HaveStatusEffect(WolfHash)
                       || seman.HaveStatusEffect(CultistHash));
        }
    }
}
