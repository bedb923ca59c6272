/*
 * Restarts an existing food slot from a freshly eaten item. The slot takes a clone of the item
 * along with its full burn time, health, stamina and eitr values. The player's private consume
 * effects and eat animation are then played, and the player is healed by the item's health value.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceFoodRefresh
    {
        public static void Refresh(Player player, Player.Food food, ItemDrop.ItemData item)
        {
            if (player == null || food == null || item == null || item.m_shared == null) return;

            food.m_item = item.Clone();
            food.m_time = item.m_shared.m_foodBurnTime;
            food.m_health = item.m_shared.m_food;
            food.m_stamina = item.m_shared.m_foodStamina;
            food.m_eitr = item.m_shared.m_foodEitr;

            var consumeEffects = Traverse.Create(player).Field("m_consumeItemEffects").GetValue<EffectList>();
            if (consumeEffects != null)
                consumeEffects.Create(player.transform.position, Quaternion.identity, player.transform);

            var anim = Traverse.Create(player).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (anim != null) anim.SetTrigger("eat");

            if (item.m_shared.m_food > 0f)
                player.Heal(item.m_shared.m_food, true);
        }
    }
}
