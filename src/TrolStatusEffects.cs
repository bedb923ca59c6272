/*
 * Three SE_Stats subclasses fill in their identity, duration and icon in Setup, each time the
 * effect is set up on a character. TrolStatusEffects registers one instance of each with Jotunn
 * under that same name. The rock-throw cooldown is fixed; both true-form durations come from
 * TrolConfig and are read fresh at each setup, so config changes apply the next time the effect is
 * set up. Each icon is borrowed from the Stone item. If that prefab or its icons are missing, the
 * icon is left as it was.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public class SE_TrolThrowRockCooldown : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_TrolThrowRockCooldown";
            m_name = "$rov_se_trol_throwcd_name";
            m_tooltip = "$rov_se_trol_throwcd_tooltip";
            // Sixty seconds, not configurable.
            m_ttl = 60f;

            var stone = PrefabManager.Cache.GetPrefab<GameObject>("Stone");
            if (stone != null)
            {
                var stoneItem = stone.GetComponent<ItemDrop>();
                if (stoneItem != null && stoneItem.m_itemData.m_shared.m_icons.Length > 0)
                    m_icon = stoneItem.m_itemData.m_shared.m_icons[0];
            }
        }
    }

    public class SE_TrolTrueForm : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_TrolTrueForm";
            m_name = "$rov_se_trol_trueform_name";
            m_tooltip = "$rov_se_trol_trueform_tooltip";
            // At progression state 8 or higher, a ttl of 0 makes the effect last until it is
            // removed, because a StatusEffect only times out when m_ttl is positive.
            m_ttl = BossProgressionManager.GetCurrentProgressionState() >= 8
                ? 0f : TrolConfig.TrueFormDuration.Value;

            var stone = PrefabManager.Cache.GetPrefab<GameObject>("Stone");
            if (stone != null)
            {
                var stoneItem = stone.GetComponent<ItemDrop>();
                if (stoneItem != null && stoneItem.m_itemData.m_shared.m_icons.Length > 0)
                    m_icon = stoneItem.m_itemData.m_shared.m_icons[0];
            }
        }
    }

    public class SE_TrolTrueFormCooldown : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_TrolTrueFormCooldown";
            m_name = "$rov_se_trol_trueformcd_name";
            m_tooltip = "$rov_se_trol_trueformcd_tooltip";
            // Taken from config on each setup, so a changed value applies from the next cooldown.
            m_ttl = TrolConfig.TrueFormCooldown.Value;

            var stone = PrefabManager.Cache.GetPrefab<GameObject>("Stone");
            if (stone != null)
            {
                var stoneItem = stone.GetComponent<ItemDrop>();
                if (stoneItem != null && stoneItem.m_itemData.m_shared.m_icons.Length > 0)
                    m_icon = stoneItem.m_itemData.m_shared.m_icons[0];
            }
        }
    }

    public static class TrolStatusEffects
    {
        /// <summary>
        /// Each instance is named before it is added because effects are looked up by name. Setup
        /// later writes the same name, so the two always agree.
        /// </summary>
        public static void RegisterStatusEffects()
        {
            var SE_TrolThrowRockCooldown = ScriptableObject.CreateInstance<SE_TrolThrowRockCooldown>();
            SE_TrolThrowRockCooldown.name = "SE_TrolThrowRockCooldown";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(SE_TrolThrowRockCooldown, false));

            var SE_TrolTrueForm = ScriptableObject.CreateInstance<SE_TrolTrueForm>();
            SE_TrolTrueForm.name = "SE_TrolTrueForm";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(SE_TrolTrueForm, false));

            var SE_TrolTrueFormCooldown = ScriptableObject.CreateInstance<SE_TrolTrueFormCooldown>();
            SE_TrolTrueFormCooldown.name = "SE_TrolTrueFormCooldown";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(SE_TrolTrueFormCooldown, false));
        }
    }
}
