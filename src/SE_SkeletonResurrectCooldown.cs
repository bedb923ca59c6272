/*
 * A status effect that shows the skeleton's resurrection cooldown. Setup fills in its name and
 * tooltip keys, an icon and a lifetime read from configuration each time it runs.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Visible long cooldown after a skeleton is revived.
    /// </summary>
    public class SE_SkeletonResurrectCooldown : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);

            m_name = "$rov_se_skeleton_resurrectcd_name";
            m_tooltip = "$rov_se_skeleton_resurrectcd_tooltip";
            // Uses the poison skeleton trophy's icon and falls back to the plain skeleton trophy
            // when that prefab or its ItemDrop is missing.
            m_icon = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("TrophySkeletonPoison")
                        ?.GetComponent<ItemDrop>()?.m_itemData.GetIcon()
                     ?? Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("TrophySkeleton")
                        ?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();

            m_ttl = SkeletonConfig.ResurrectionCooldown.Value;
        }
    }
}
