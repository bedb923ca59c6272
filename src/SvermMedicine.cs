using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// What a Sverm does when it uses honeyed food on one of its own while that one is at hand:
    /// the food heals the creature instead of being eaten.
    /// </summary>
    public static class SvermMedicine
    {
        private const float Reach = 5f;

        /// <summary>
        /// Returns true when the use has been turned into medicine and must be stopped dead.
        /// Only honey and royal jelly do anything, and only to the Sverm's own kind — everything
        /// else follows the normal rules, unchanged.
        /// </summary>
        public static bool TryAdminister(Player player, ItemDrop.ItemData item)
        {
            if (player == null)
            {
                return false;
            }

            var healing = HealingOf(item);
            if (healing <= 0f)
            {
                return false;
            }

            var insect = HoveredInsect(player);
            if (insect == null)
            {
                return false;
            }

            if (insect.GetHealth() >= insect.GetMaxHealth())
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_not_hurt", Localization.instance.Localize(insect.m_name)));
                return true; // Spent nothing; the honey stays in the pack for the one that needs it.
            }

            insect.Heal(healing, true);

            var inventory = player.GetInventory();
            inventory?.RemoveItem(item, 1);

            // The food's own consume effect, played at the player.
            var effects = HarmonyLib.Traverse.Create(player).Field<EffectList>("m_consumeItemEffects").Value;
            effects?.Create(player.transform.position, Quaternion.identity, player.transform);
            return true;
        }

        /// <summary>
        /// The healing of 'Honey' or 'RoyalJelly' (each tunable on its own), or none at all. Matched on
        /// the item's prefab and never on its name — items are localized, and the healing must not
        /// depend on the player's language.
        /// </summary>
        private static float HealingOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }

            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (prefab == "Honey")       return SvermConfig.HoneyHealing;
            if (prefab == "RoyalJelly")  return SvermConfig.RoyalJellyHealing;
            return 0f;
        }

        /// <summary>
        /// The Sverm's own kind within reach under the player's cursor: a worker, or an insect of its
        /// raised troop.
        /// </summary>
        private static Character HoveredInsect(Player player)
        {
            var creature = HarmonyLib.Traverse.Create(player).Field("m_hoveringCreature").GetValue<Character>();
            if (creature == null || creature.IsDead() || Vector3.Distance(player.transform.position, creature.transform.position) > Reach)
            {
                return null;
            }

            if (creature.GetComponent<SvermWorkerBehaviour>() != null)
            {
                return creature;
            }

            var raised = creature.GetComponent<RaisedThrall>();
            return raised != null && !string.IsNullOrEmpty(raised.Kind) && raised.Kind.StartsWith("SvermTroop_") ? creature : null;
        }
    }
}
