using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Fenrir race's cursed claws item.
    /// </summary>
    public class FenrirClaws : RaceClawSet
    {
        public static readonly FenrirClaws Instance = new FenrirClaws();

        public override string RaceId { get { return "Fenrir"; } }

        public override string ItemName { get { return "FenrirCursedClaws"; } }

        public override string DisplayName { get { return "$rov_item_fenrir_claws_name"; } }
        public override string Description { get { return "$rov_item_fenrir_claws_desc"; } }

        public override string[] ModelPrefabs { get { return new string[] { "FistFenrirClaw", "FistFenrirClaw_Undead", "FenrirClaw" }; } }

        // Transformed when the networked form key is set, or, for the local
        // player, when the form status effect is active.
        public override bool IsTransformed(Player player)
        {
            if (player == null) return false;
            ZNetView zNet = player.GetComponent<ZNetView>();
            if (zNet != null && zNet.IsValid() && !string.IsNullOrEmpty(zNet.GetZDO().GetString("RacesOfValheim_FenrirForm"))) return true;
            return player == Player.m_localPlayer && player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect("SE_FenrirForm".GetStableHashCode());
        }
    }
}
