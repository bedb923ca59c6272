/*
 * Gives the shared claw logic in RaceClawSet the Fenrir's race, item and model names, and decides
 * for any player whether the wolf form is up. It reads the form string on the player's ZDO, which
 * other players are seen through, and for the local player it also checks the form's status
 * effect.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Fenrir's claws. The shared logic lives in <see cref="RaceClawSet"/>, this class only names the
    /// race, the item, the model prefabs, and whether the form is up.
    /// </summary>
    public class FenrirClaws : RaceClawSet
    {
        /// <summary>A single shared instance the patches can hold onto.</summary>
        public static readonly FenrirClaws Instance = new FenrirClaws();

        public override string RaceId => "Fenrir";

        public override string ItemName => "FenrirCursedClaws";
        public override string DisplayName => "$rov_item_fenrir_claws_name";
        public override string Description => "$rov_item_fenrir_claws_desc";
        // Candidate model prefabs, in order; see RaceClawSet.
        public override string[] ModelPrefabs => new[] { "FistFenrirClaw", "FistFenrirClaw_Undead", "FenrirClaw" };

        /// <summary>
        /// Whether the player is in the Ulv. Another player only says so on the ZDO, which every client
        /// receives, so a player watching from afar gets the claws on their model.
        /// </summary>
        public override bool IsTransformed(Player player)
        {
            if (player == null) return false;

            var zNetView = player.GetComponent<ZNetView>();
            // Any non-empty value stored under the key counts as transformed, and an invalid or
            // missing ZNetView counts as not.
            bool byZdo = zNetView != null
                && zNetView.IsValid()
                && !string.IsNullOrEmpty(zNetView.GetZDO().GetString("RacesOfValheim_FenrirForm", ""));
            if (byZdo) return true;

            // The status effect, for the local player.
            return player == Player.m_localPlayer
                && player.GetSEMan() != null
                && player.GetSEMan().HaveStatusEffect("SE_FenrirForm".GetStableHashCode());
        }
    }
}
