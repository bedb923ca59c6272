/*
 * Tells whether the local player carries any of three form status effects, matched by precomputed
 * stable name hashes, and holds a shared attacking flag that other code can set and read.
 */
using UnityEngine;

namespace RacesOfValheim
{
    internal static class FenrirForms
    {
        private static readonly int FenringHash = "SE_FenrirForm".GetStableHashCode();
        private static readonly int WolfHash = "SE_WolfForm".GetStableHashCode();
        private static readonly int CultistHash = "SE_CultistForm".GetStableHashCode();

        public static bool LocalAttacking { get; set; }

        public static bool LocalInForm(Character character)
        {
            // Any character other than the local player returns false, even if it carries a form
            // effect.
            if (character == null || character != Player.m_localPlayer) { return false; }
            SEMan se = character.GetSEMan();
            if (se == null) { return false; }
            return se.HaveStatusEffect(FenringHash) || se.HaveStatusEffect(WolfHash) || se.HaveStatusEffect(CultistHash);
        }
    }
}
