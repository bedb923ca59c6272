using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The hive's growth stage. It starts as a brood mound and is upgraded
    /// stage by stage with Biomass.
    ///
    /// The stage rides the mound's ZDO and every machine reads the same
    /// number the owner last set. The tank's size, the next upgrade's price
    /// and the mound's scale all come off that one value.
    /// </summary>
    public static class SvermHiveStage
    {
        private const string StageKey = "RacesOfValheim_SvermStage";

        public const int First = 1;
        public const int Last = 4;

        public static readonly string[] Names =
        {
            "$rov_piece_sverm_broodmound_name",
            "$rov_sverm_stage_gorgedhive",
            "$rov_sverm_stage_nestingspire",
            "$rov_sverm_stage_hivecitadel",
        };

        /// <summary>The first stage until the owner has ever set it: a mound that was never upgraded.</summary>
        public static int Of(Transform nest)
        {
            ZNetView view = nest != null ? nest.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? Mathf.Clamp(view.GetZDO().GetInt(StageKey, First), First, Last) : First;
        }

        public static string NameOf(int stage) =>
            Names[Mathf.Clamp(stage, First, Last) - 1];

        /// <summary>
        /// What a hive can hold at this stage: its tankful plus the
        /// configured headroom.
        /// </summary>
        public static float Capacity(int stage) =>
            Tankful(stage) + SvermConfig.BiomassTankHeadroom;

        /// <summary>What the next overhaul costs in Biomass: this stage's tankful.</summary>
        public static float PriceToLeave(int stage) =>
            Tankful(stage);

        private static float Tankful(int stage) =>
            SvermConfig.BiomassTankBase + SvermConfig.BiomassTankPerStage * (Mathf.Clamp(stage, First, Last) - 1);

        /// <summary>
        /// How much the mound grows at this stage: 1 at the first stage, up to
        /// <see cref="SvermConfigManagement.StageGrowth"/> at the last.
        /// </summary>
        public static float ScaleOf(int stage)
        {
            float factor = (Mathf.Clamp(stage, First, Last) - First) / (float)(Last - First);
            return Mathf.Lerp(1f, SvermConfigManagement.StageGrowth, factor);
        }

        /// <summary>
        /// The one writer of the stage. On a machine that does not own the nest
        /// this claims it first.
        /// </summary>
        public static bool Advance(Transform nest)
        {
            ZNetView view = nest != null ? nest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            if (Of(nest) >= Last) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            view.GetZDO().Set(StageKey, Of(nest) + 1);
            return true;
        }
    }
}
