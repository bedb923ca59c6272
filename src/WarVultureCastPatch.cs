/*
 * When the weapon that triggers an attack is the War Vulture, the trigger toggles the mount
 * instead, and returning false skips the game's own trigger.
 */
using HarmonyLib;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    public static class WarVultureCastPatch
    {
        public static bool Prefix(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            if (!WarVultureItem.IsWarVulture(___m_weapon))
            {
                return true;
            }
            // A non-player attacker becomes null through the cast, and Toggle returns at once on
            // null.
            WarVultureMount.Toggle(___m_character as Player);
            return false;
        }
    }
}
