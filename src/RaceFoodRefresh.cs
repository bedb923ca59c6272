/*
 * Resets an existing food slot to a clone of the given item, with full burn time and the item's
 * health, stamina and eitr values. It then plays the player's consume effects and fires the "eat"
 * animation trigger. It heals by the item's food value only when that value is positive. A null
 * player, slot or item shared data makes it do nothing at all.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Refills a food slot from the given item as if it had just been eaten.
    /// </summary>
    public static class RaceFoodRefresh
    {
        public static void Refresh(Player player, Player.Food food, ItemDrop.ItemData item)
        {
            if (player == null || food == null || item?.m_shared == null) return;

            food.m_item = item.Clone();
            food.m_time = item.m_shared.m_foodBurnTime;
            food.m_health = item.m_shared.m_food;
            food.m_stamina = item.m_shared.m_foodStamina;
            food.m_eitr = item.m_shared.m_foodEitr;

            EffectList effects = Traverse.Create(player)
                .Field("m_consumeItemEffects").GetValue<EffectList>();
            effects?.Create(player.transform.position, Quaternion.identity, player.transform, 1f, -1, default);

            ZSyncAnimation animator = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (animator != null) animator.SetTrigger("eat");

            if (item.m_shared.m_food > 0f)
                player.Heal(item.m_shared.m_food);
        }
    }
}
