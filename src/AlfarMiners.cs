/*
 * Casts the Grafvaettir power. Throw finds the point the player is looking at, then checks
 * cooldown, materials, eitr and the drone prefab in that order. Only after all of these pass does
 * it spend the costs and start the cooldown. It spawns the configured number of drones around that
 * point, assigns each one the area to mine through AlfarMiner.Assign, and tames it. The cooldown
 * is held in one static field, so it is shared by every caller in the process.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Grafvaettir power: for stone, flint and eitr, throws tamed
    /// mining drones at the point the player is looking at.
    /// </summary>
    public static class AlfarMiners
    {
        /// <summary>
        /// Time at which the power is ready again.
        /// </summary>
        static float readyAt;

        /// <summary>
        /// </summary>
        /// <param name="player">
        ///		Who is casting. Type 'Player'
        /// </param>
        public static void Tick(Player player)
        {
        }

        /// <summary>
        /// Makes the power ready at once (the alfarreset command).
        /// </summary>
        public static void ResetCooldown()
        {
            readyAt = 0f;
        }

        /// <summary>
        /// Casting Grafvaettir.
        /// </summary>
        /// <param name="player">
        ///		Who is casting.
        /// </param>
        public static void Throw(Player player)
        {
            // readyAt starts at 0, so the first cast is never held back. The message rounds the
            // remaining time up, so 2.3 seconds left shows as 3.
            if (Time.time < readyAt)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_alfar_graf_cooldown", Mathf.CeilToInt(readyAt - Time.time)));
                return;
            }

            // Without a game camera, the player's own transform gives the origin and direction.
            Transform look = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            Vector3 from = look.position;
            Vector3 dir = look.forward;
            float range = AlfarPowerConfig.GrafRange.Value;

            // The nearest hit along the look, ignoring the player himself;
            // the full range when nothing is hit.
            Vector3 destination = from + dir * range;
            // RaycastAll returns hits in no set order, so a hit is kept only if it is closer than
            // the current destination. With range 30 and hits at 12 and 7, the destination ends at
            // 7 whatever the order.
            foreach (RaycastHit hit in Physics.RaycastAll(from, dir, range, Physics.AllLayers,
                                                          QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<Player>() == player ||
                    Vector3.Distance(from, hit.point) >= Vector3.Distance(from, destination))
                {
                    continue;
                }

                destination = hit.point;
            }

            string stone  = SharedName("Stone");
            string flint  = SharedName("Flint");
            int stoneCost = AlfarPowerConfig.GrafStone.Value;
            int flintCost = AlfarPowerConfig.GrafFlint.Value;
            float eitrCost = AlfarPowerConfig.GrafEitr.Value;

            Inventory inventory = player.GetInventory();
            // Items are counted by their shared item name, which is why SharedName is used instead
            // of the prefab name.
            if (inventory.CountItems(stone) < stoneCost ||
                inventory.CountItems(flint) < flintCost)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_alfar_graf_materials", stoneCost, flintCost));
                return;
            }

            if (player.GetEitr() < eitrCost)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_no_eitr"));
                return;
            }

            // The prefab is looked up last, so a missing prefab ends the cast before anything has
            // been taken.
            GameObject grafvaetur = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("AlfarGrafvaettir") : null;
            if (grafvaetur == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] No 'AlfarGrafvaettir' in ZNetScene: the mining drones cannot be thrown.");
                return;
            }

            // The costs are taken only once everything has been checked.
            inventory.RemoveItem(stone, stoneCost);
            inventory.RemoveItem(flint, flintCost);
            AlfarEitr.Spend(player, eitrCost);
            // The cooldown starts only on a successful cast. Every earlier return leaves readyAt
            // unchanged.
            readyAt = Time.time + AlfarPowerConfig.GrafCooldown.Value;
            AlfarStatusEffects.ShowTimer("graf", AlfarPowerConfig.GrafCooldown.Value);
            int count = AlfarPowerConfig.GrafCount.Value;

            // The drones are scattered around the destination, each one
            // given the area to mine and tamed.
            for (int i = 0; i < count; i++)
            {
                Vector2 scatter = Random.insideUnitCircle * 1.5f;
                // Each drone appears within 1.5 units of the destination horizontally and slightly
                // higher than the one before. With three drones, they are 1.5, 1.7 and 1.9 above
                // it.
                Vector3 at = destination + new Vector3(scatter.x, 1.5f + i * 0.2f, scatter.y);
                GameObject spawned = Object.Instantiate(grafvaetur, at, Quaternion.identity);

                AlfarMiner miner = spawned.GetComponent<AlfarMiner>();
                if (miner != null)
                {
                    // All drones receive the same centre, the destination, not their own scattered
                    // spawn point.
                    miner.Assign(destination, AlfarPowerConfig.GrafRadius.Value,
                                 AlfarPowerConfig.GrafSeconds.Value);
                }

                MonsterAI monsterAI = spawned.GetComponent<MonsterAI>();
                Character character = spawned.GetComponent<Character>();
                if (monsterAI != null)
                {
                    // A drone lacking either component is still spawned, just without that part of
                    // the setup.
                    monsterAI.MakeTame();
                }

                if (character != null)
                {
                    character.SetTamed(true);
                }
            }

            AlfarFx.Spawn("fx_JotunWitch_LightningBolt_Explosion", destination);
            Jotunn.Logger.LogInfo(string.Format("[Alfar] Grafvaettir thrown: {0} at {1}.", count, destination));
        }

        /// <summary>
        /// The shared item name of a prefab, which the inventory counts
        /// and removes by; the prefab name when it is not found.
        /// </summary>
        static string SharedName(string prefabName)
        {
            // Either lookup can fail. In that case the prefab name is returned as it is and used
            // for counting and removal.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared.m_name : prefabName;
        }
    }
}
