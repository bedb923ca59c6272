/*
 * Defines the Aswid claw set for the shared RaceClawSet base, with a single static instance, the
 * Aswid ZDO state key, candidate claw model prefabs and a tint read from AswidConfig.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Aswid Beast Claws: the race's claw set, tinted from the Aswid config and active while the
    /// player is transformed (bat or mist form).
    /// </summary>
    public class AswidClaws : RaceClawSet
    {
        /// <summary>
        /// Single shared instance of the claw set.
        /// </summary>
        public static readonly AswidClaws Instance = new AswidClaws();

        public override string RaceId => "Aswid";
        public override string ItemName => "AswidBeastClaws";
        public override string DisplayName => "$rov_item_aswid_claws_name";
        public override string Description => "$rov_item_aswid_claws_desc";
        public override string[] ModelPrefabs => new[] { "FistBjornClaw", "FistBjornUndeadClaw", "FistBjornClawUndead", "FistUnbjornClaw" };
        public override string StateZdoKey => "RacesOfValheim_AswidState";
        /// <summary>
        /// Rebuilt on every read, so config changes to the tint channels apply without a restart;
        /// alpha is always 1.
        /// </summary>
        public override Color? Tint => new Color(AswidConfig.ClawTintRed.Value, AswidConfig.ClawTintGreen.Value, AswidConfig.ClawTintBlue.Value, 1f);

        public AswidClaws()
        {
        }

        /// <summary>
        /// The local player's state comes from AswidRace in memory. Other players are judged by the
        /// synced ZDO bools Aswid_IsBatForm and Aswid_IsMistForm, so a remote player shows as
        /// transformed only once one of those is set.
        /// </summary>
        public override bool IsTransformed(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (player == Player.m_localPlayer && AswidRace.Instance != null && AswidRace.Instance.IsTransformed)
            {
                return true;
            }
            ZNetView netView = player.GetComponent<ZNetView>();
            return netView != null
                && netView.IsValid()
                && (netView.GetZDO().GetBool("Aswid_IsBatForm") || netView.GetZDO().GetBool("Aswid_IsMistForm"));
        }
    }
}
