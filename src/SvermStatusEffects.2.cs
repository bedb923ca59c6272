/*
 * Creates the three Sverm status effects as ScriptableObject instances that share one icon, and
 * registers each with Jotunn's ItemManager. Only the stats effect is exposed afterwards, through
 * StatsSE.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Registers the Sverm status effects with Jotunn.
    /// </summary>
    public static class SvermStatusEffects
    {
        public static SE_SvermStats StatsSE { get; private set; }

        public static void RegisterStatusEffects()
        {
            // Tries the three prefabs in order. If all lack an icon, the effects get a null icon.
            Sprite icon = GetItemIcon("TrophySeekerBrute") ?? GetItemIcon("TrophySeeker") ?? GetItemIcon("Chitin");

            SE_SvermStats stats = ScriptableObject.CreateInstance<SE_SvermStats>();
            stats.name = "SE_SvermStats";
            stats.m_name = "$rov_se_sverm_stats_name";
            stats.m_icon = icon;
            CustomStatusEffect statsEffect = new CustomStatusEffect(stats, false);
            ItemManager.Instance.AddStatusEffect(statsEffect);
            // Holds the instance the CustomStatusEffect wraps. It becomes null if that instance is
            // not an SE_SvermStats.
            StatsSE = statsEffect.StatusEffect as SE_SvermStats;

            SE_SvermRavagerForm ravager = ScriptableObject.CreateInstance<SE_SvermRavagerForm>();
            ravager.name = "SE_SvermRavagerForm";
            ravager.m_name = "$rov_se_sverm_ravager_name";
            ravager.m_icon = icon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(ravager, false));

            SE_SvermRavagerCooldown cooldown = ScriptableObject.CreateInstance<SE_SvermRavagerCooldown>();
            cooldown.name = "SE_SvermRavagerCooldown";
            cooldown.m_name = "$rov_se_sverm_ravagercd_name";
            cooldown.m_icon = icon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cooldown, false));
        }

        /// <summary>
        /// Returns the item's first icon. Any missing link (prefab, ItemDrop, item data, shared
        /// data, or an empty icon array) yields null.
        /// </summary>
        private static Sprite GetItemIcon(string prefabName)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return null;
            }

            if (item.m_itemData.m_shared.m_icons == null || item.m_itemData.m_shared.m_icons.Length == 0)
            {
                return null;
            }

            return item.m_itemData.m_shared.m_icons[0];
        }
    }
}
