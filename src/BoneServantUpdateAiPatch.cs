using HarmonyLib;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class BoneServantUpdateAIPatch
    {
        public static bool Prefix(MonsterAI __instance, float __0, ref bool __result)
        {
            if (__instance == null) return true;

            BoneServantAI ai = __instance.GetComponent<BoneServantAI>();
            if (ai == null) return true;

            // Once handed back, the body is driven by the game's own behaviour.
            if (ai.HandsToVanilla()) return true;

            __result = ai.Tick(__0);
            return false;
        }
    }

    // Any hit is reported to the servant.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class BoneServantDamagePatch
    {
        public static void Postfix(Character __instance)
        {
            if (__instance == null) return;

            BoneServantAI ai = __instance.GetComponent<BoneServantAI>();
            if (ai != null) ai.NoteDamage();
        }
    }
}
