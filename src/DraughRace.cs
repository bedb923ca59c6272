/*
 * Registers the Draugh race's items and keeps the local Draugh player's aura and food eitr up to
 * date. CreateModAssets registers the spawner and human meat content. For each raw-to-cooked
 * mapping, it also adds an "EdibleUncooked_" item built from the cooked prefab but shown with the
 * raw meat's name and icons. Each frame, Update checks whether the local player's custom data
 * marks them as "Draugh". It turns the aura on or off, and every two seconds it polls boss
 * progression to switch eitr on those uncooked items. Two coroutines run timed deaths: one drains
 * the player's eitr while the static isUndying flag holds, and one kills a brood creature after a
 * delay.
 */
using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace RacesOfValheim
{
    public class DraughRace : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if several instances exist, the last one to wake is the one reachable
        /// here.
        /// </summary>
        public static DraughRace Instance;
        /// <summary>
        /// Last progression state applied to food eitr; the items are rewritten only when a poll
        /// returns a different state.
        /// </summary>
        private int lastProgressionState = -1;

        /// <summary>
        /// Read on every UndyingWillRoutine tick; clearing it from elsewhere ends the drain loop
        /// without killing the player.
        /// </summary>
        public static bool isUndying = false;
        public static float lastUndyingWillTime = -1000f;
        public static float lastSeekerSpawnTime = -1000f;

        /// <summary>
        /// Passed by reference to DraughVisuals.EnsureAura, so that call can create or clear the
        /// aura object and keep it between frames.
        /// </summary>
        private GameObject draughVFX;
        /// <summary>
        /// Accumulates frame time so progression is polled every two seconds instead of every
        /// frame.
        /// </summary>
        private float foodCheckTimer = 0f;

        private void Awake()
        {
            Instance = this;
        }

        public void CreateModAssets()
        {
            DraughSpawner.Register();
            DraughHumanMeat.Register();

            foreach (var mapping in DraughFoodPatches.rawToCookedMapping)
            {
                string rawName = mapping.Key;
                string cookedName = mapping.Value;

                // A mapping is skipped without a message unless both prefabs are in Jotunn's cache
                // and both carry an ItemDrop.
                GameObject rawPrefab = PrefabManager.Cache.GetPrefab<GameObject>(rawName);
                GameObject cookedPrefab = PrefabManager.Cache.GetPrefab<GameObject>(cookedName);

                if (rawPrefab != null && cookedPrefab != null)
                {
                    var rawItem = rawPrefab.GetComponent<ItemDrop>();
                    var cookedItem = cookedPrefab.GetComponent<ItemDrop>();
                    if (rawItem != null && cookedItem != null)
                    {
                        string uncookedName = "EdibleUncooked_" + rawName;
                        // Built from the cooked prefab, so its food stats come from the cooked
                        // item while its name, description and icons are copied from the raw one
                        // below.
                        var customItem = new CustomItem(uncookedName, cookedName);
                        var drop = customItem.ItemDrop;

                        // Name, description and icons come from the raw meat.
                        drop.m_itemData.m_shared.m_name = rawItem.m_itemData.m_shared.m_name;
                        drop.m_itemData.m_shared.m_description = rawItem.m_itemData.m_shared.m_description;
                        drop.m_itemData.m_shared.m_icons = rawItem.m_itemData.m_shared.m_icons;
                        
                        // Make it burn slower
                        drop.m_itemData.m_shared.m_foodBurnTime *= 1.5f;

                        // Example: if the cooked item burns for 1200 seconds, the uncooked copy is
                        // registered burning for 1800.
                        ItemManager.Instance.AddItem(customItem);
                    }
                }
            }
        }

        public static bool IsDraugh()
        {
            // The null and ContainsKey checks guard the indexer; a player with no "Race" entry
            // counts as not Draugh.
            return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey("Race") && Player.m_localPlayer.m_customData["Race"] == "Draugh";
        }

        private void Update()
        {
            if (Player.m_localPlayer == null) return;

            if (IsDraugh() && !Player.m_localPlayer.IsDead())
            {
                // Called every frame; a dead or non-Draugh local player gets the aura turned off
                // in the else branch.
                EnsureVFX(true);

                foodCheckTimer += Time.deltaTime;
                // The timer is reset to zero rather than reduced by 2, so any overshoot is
                // dropped; at 60 fps a poll happens roughly every 120 frames.
                if (foodCheckTimer >= 2.0f)
                {
                    foodCheckTimer = 0f;
                    int state = BossProgressionManager.GetCurrentProgressionState();
                    if (state != lastProgressionState)
                    {
                        lastProgressionState = state;
                        // States of 6 and above give the uncooked items eitr; lower states set it
                        // back to zero.
                        bool enableEitr = state >= 6;
                        UpdateFoodEitr(enableEitr);
                    }
                }
            }
            else
            {
                EnsureVFX(false);
            }
        }

        private void UpdateFoodEitr(bool enableEitr)
        {
            // Returns without change when ObjectDB is not loaded.
            if (ObjectDB.instance == null) return;

            foreach (var mapping in DraughFoodPatches.rawToCookedMapping)
            {
                // Uses the same "EdibleUncooked_" name that CreateModAssets registered, so only
                // those items are touched.
                string uncookedName = "EdibleUncooked_" + mapping.Key;
                GameObject uncookedPrefab = ObjectDB.instance.GetItemPrefab(uncookedName);
                if (uncookedPrefab != null)
                {
                    var itemDrop = uncookedPrefab.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                    {
                        if (enableEitr)
                        {
                            // Eitr is half the item's food value: an item with m_food 40 gets 20
                            // eitr.
                            itemDrop.m_itemData.m_shared.m_foodEitr = itemDrop.m_itemData.m_shared.m_food / 2f;
                        }
                        else
                        {
                            itemDrop.m_itemData.m_shared.m_foodEitr = 0f;
                        }
                    }
                }
            }
        }

        private void EnsureVFX(bool enable)
        {
            DraughVisuals.EnsureAura(Player.m_localPlayer, enable, ref draughVFX);
        }

        public IEnumerator UndyingWillRoutine(Player p)
        {
            // Shown once when the routine starts, before the drain loop.
            p.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_zombie_ritual_activated_borrowed_time"));
            
            var visEq = p.GetComponent<VisEquipment>();
            if (visEq != null)
            {
                // Calls VisEquipment's UpdateVisuals and UpdateColors through reflection on entry,
                // and again after the loop ends.
                Traverse.Create(visEq).Method("UpdateVisuals").GetValue();
                Traverse.Create(visEq).Method("UpdateColors").GetValue();
            }

            // Each pass drains the configured eitr and then waits the configured interval. For
            // example, a drain of 5 every 1 second empties 50 eitr in about 10 seconds.
            while (isUndying)
            {
                // Checked before draining, so death comes on the tick after eitr reaches zero; the
                // flag is cleared first so the loop does not resume.
                if (p.GetEitr() <= 0f)
                {
                    isUndying = false;
                    HitData killHit = new HitData();
                    killHit.m_damage.m_damage = 99999f;
                    killHit.m_point = p.transform.position;
                    p.Damage(killHit);
                    break;
                }
                p.UseEitr(DraughConfig.UndyingWillEitrDrainPerTick.Value);
                yield return new WaitForSeconds(DraughConfig.UndyingWillTickInterval.Value);
            }

            // Unity's null check also covers a player destroyed while the routine was waiting.
            if (p != null && p.GetComponent<VisEquipment>() != null)
            {
                Traverse.Create(p.GetComponent<VisEquipment>()).Method("UpdateVisuals").GetValue();
                Traverse.Create(p.GetComponent<VisEquipment>()).Method("UpdateColors").GetValue();
            }
        }

        public IEnumerator KillBroodAfterTime(Character brood, float time)
        {
            yield return new WaitForSeconds(time);
            // The brood may have died or been destroyed during the wait; in that case no hit is
            // sent.
            if (brood != null && !brood.IsDead())
            {
                HitData hit = new HitData();
                hit.m_damage.m_damage = 9999f;
                hit.m_point = brood.transform.position;
                brood.Damage(hit);
            }
        }
    }
}
