/*
 * Defines the Alfar status effects and the helpers that apply them to the local player. Register
 * builds one cooldown effect per ability id plus the stats effect, borrows each icon from an item
 * prefab in Jotunn's cache, and adds them through Jotunn's item manager. Every other helper finds
 * an effect by the stable hash of its name, so the names set in Register must match TimerName and
 * EffectName. The stats effect recomputes its fall and speed values on setup and on every update,
 * while a timer carries only the ttl that ShowTimer sets.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Status effect worn by the Alfar: a softened fall while the player has Eitr, and the Archon speed
    /// bonus while the Archon is active.
    /// </summary>
    public class SE_AlfarStats : SE_Stats
    {
        /// <summary>
        /// Used as the effect's object name and, once hashed, as the key for adding, finding and
        /// removing it.
        /// </summary>
        public const string EffectName = "SE_AlfarStats";

        public override void Setup(Character character)
        {
            base.Setup(character);
            name = EffectName;
            m_name = "$rov_se_alfar_stats_name";
            m_tooltip = "$rov_se_alfar_stats_tooltip";
            // Rebuild runs here and on every update, so the values follow the current Eitr, config
            // and Archon state instead of a snapshot taken at setup.
            Rebuild();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Rebuild();
        }

        private void Rebuild()
        {
            var player = m_character as Player;
            var feathered = player != null && player.GetEitr() > 0f;
            // Needs both Eitr above 0 and SoftFall on to use FeatherFallSpeed; otherwise the value
            // is 0. For example, a player at 0 Eitr gets 0 even with SoftFall on.
            m_maxMaxFallSpeed = feathered && AlfarConfig.SoftFall.Value ? AlfarConfig.FeatherFallSpeed.Value : 0f;
            // The Archon bonus applies only while AlfarArchon.Active is true; otherwise the
            // modifier is 0.
            m_speedModifier = AlfarArchon.Active ? AlfarPowerConfig.ArchonSpeedBonus.Value : 0f;
        }
    }

    /// <summary>
    /// An ability's cooldown shown as a status icon; its ttl is set when the ability is used.
    /// </summary>
    public class SE_AlfarTimer : StatusEffect
    {
    }

    public static class AlfarStatusEffects
    {
        /// <summary>
        /// Each id yields one effect named SE_AlfarTimer_&lt;id&gt;, for example 'kall' becomes
        /// SE_AlfarTimer_kall; 'skrid' and 'heimkall' have no case in TimerIcon and take the Eitr
        /// icon.
        /// </summary>
        public static readonly string[] TimerIds = { "skrid", "graf", "kall", "storm", "beam", "kyrr", "heimkall", "archon" };

        public static string TimerName(string id) => "SE_AlfarTimer_" + id;

        /// <summary>The item whose icon a timer borrows, per ability id.</summary>
        private static string TimerIcon(string id) => id switch
        {
            "graf" => "TrophyDeathsquito",
            "kall" => "Thunderstone",
            "storm" => "OrbThunderBlood",
            "beam" => "Crystal",
            "kyrr" => "FreezeGland",
            "archon" => "TrophyFader",
            _ => "Eitr",
        };

        /// <summary>
        /// Shows the timer of the given ability for <paramref name="seconds"/>. A running timer of the
        /// same ability is removed first, so a second use restarts it at the full time.
        /// </summary>
        public static void ShowTimer(string id, float seconds)
        {
            var player = Player.m_localPlayer;
            // With no local player, or with seconds of zero or less, nothing happens and any
            // running timer is left untouched.
            if (player == null || seconds <= 0f)
            {
                return;
            }
            var hash = TimerName(id).GetStableHashCode();
            var sem = player.GetSEMan();
            sem.RemoveStatusEffect(hash, true);
            // The ttl is set on the instance the manager holds, fetched after the add; for example
            // ShowTimer("storm", 45) leaves SE_AlfarTimer_storm with a ttl of 45.
            sem.AddStatusEffect(hash, true, 0, 0f, -1);
            var effect = sem.GetStatusEffect(hash);
            if (effect != null)
            {
                effect.m_ttl = seconds;
            }
        }

        public static void ClearTimer(string id)
        {
            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.GetSEMan().RemoveStatusEffect(TimerName(id).GetStableHashCode(), true);
            }
        }

        public static bool HasTimer(string id)
        {
            var player = Player.m_localPlayer;
            // Returns false when there is no local player.
            return player != null && player.GetSEMan().HaveStatusEffect(TimerName(id).GetStableHashCode());
        }

        public static void Register()
        {
            // The stats effect borrows the Eitr icon; each timer borrows its own item's icon.
            Sprite shared = null;
            // Each icon is the first entry of an item's icon list; a missing prefab, a missing
            // ItemDrop or an empty list leaves the icon null, and the effect is registered anyway.
            var eitrSource = PrefabManager.Cache.GetPrefab<GameObject>("Eitr");
            var eitrDrop = eitrSource != null ? eitrSource.GetComponent<ItemDrop>() : null;
            if (eitrDrop != null && eitrDrop.m_itemData?.m_shared?.m_icons != null && eitrDrop.m_itemData.m_shared.m_icons.Length > 0)
            {
                shared = eitrDrop.m_itemData.m_shared.m_icons[0];
            }

            foreach (var id in TimerIds)
            {
                Sprite icon = null;
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(TimerIcon(id));
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData?.m_shared?.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    icon = drop.m_itemData.m_shared.m_icons[0];
                }
                var timer = ScriptableObject.CreateInstance<SE_AlfarTimer>();
                timer.name = TimerName(id);
                timer.m_name = $"$rov_se_alfar_timer_{id}_name";
                timer.m_icon = icon;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(timer, false));
            }

            var stats = ScriptableObject.CreateInstance<SE_AlfarStats>();
            stats.name = SE_AlfarStats.EffectName;
            stats.m_name = "$rov_se_alfar_stats_name";
            stats.m_icon = shared;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stats, false));
        }

        public static void Ensure(Player player)
        {
            if (player == null)
            {
                return;
            }
            var hash = SE_AlfarStats.EffectName.GetStableHashCode();
            // Adds the effect only when it is absent, so calling Ensure again does not restart it.
            if (!player.GetSEMan().HaveStatusEffect(hash))
            {
                player.GetSEMan().AddStatusEffect(hash, true, 0, 0f, -1);
            }
        }

        public static void Remove(Player player)
        {
            if (player == null)
            {
                return;
            }
            var hash = SE_AlfarStats.EffectName.GetStableHashCode();
            // Removes the effect only when it is present, so the call does nothing for players
            // without it.
            if (player.GetSEMan().HaveStatusEffect(hash))
            {
                player.GetSEMan().RemoveStatusEffect(hash, true);
            }
        }
    }
}
