/*
 * Harmony prefix on Skills.LowerAllSkills that acts only for the local player: it logs the call's
 * factor, the world skill reduction rate read by reflection and the blood magic level. It then
 * returns false, which skips the original, whenever the factor is zero or below.
 */
using System.Reflection;
using HarmonyLib;

namespace RacesOfValheim
{
    /// <summary>
    /// Logs every skill loss of the local player together with the world's
    /// skill reduction rate, and blocks the loss when its factor is zero or below.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
    public static class Skills_LowerAllSkills_NoLossPatch
    {
        public static bool Prefix(Skills __instance, float factor)
        {
            Player player = Traverse.Create(__instance).Field<Player>("m_player").Value;
            if (player == null || player != Player.m_localPlayer) return true;
            float worldRate = ReadWorldRate();
            Jotunn.Logger.LogInfo($"[SkillLoss] LowerAllSkills factor={factor} worldSkillReductionRate={worldRate} " +
                $"bloodMagic={player.GetSkillLevel(Skills.SkillType.BloodMagic):0.##} " +
                "-> " + (factor <= 0f ? "blocked" : "allowed"));
            return factor > 0f;
        }

        private static float ReadWorldRate()
        {
            // Returns NaN when the field is not found, so the log line still prints.
            if (SkillReductionRateField == null) return float.NaN;
            return (float)SkillReductionRateField.GetValue(null);
        }

        private static readonly FieldInfo SkillReductionRateField =
            AccessTools.Field(typeof(Game), "m_skillReductionRate");
    }
}
