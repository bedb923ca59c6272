/*
 * Runs on each placed nest. As Hoverable and Interactable it builds the hover text from other
 * classes and lets a local Sverm player feed the nest through SvermHiveStore. Update splits in
 * two: every client reapplies the stage scale each frame and refreshes flies, gas and infected
 * beehives every 2 seconds. Only the ZNetView owner digests biomass and settles eggs each second,
 * runs the blister tick, and on each aura sweep hauls chest fuel and may spawn a hauler. The
 * timers store the next due Time.time and start at zero, so each fires on the first owner Update.
 * Awake registers the transform as a RaisedThrall station and OnDestroy unregisters it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// The Brood Nest's behaviour: hover text, feeding by interaction, stage scaling, flies and
    /// gas, and - on the owner only - digesting biomass, settling eggs, the blister tick, the aura
    /// sweep, hauling fuel from nearby chests and spawning haulers.
    public class SvermHiveBehaviour : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// May be null; every check of ownership or validity guards it first.
        /// </summary>
        private ZNetView nview;

        private float nextSweep;
        private float nextHauler;
        private float nextDigest;
        float nextTick;
        float nextVfx;
        private Vector3 builtScale = Vector3.one;
        /// <summary>
        /// -1 never matches a real stage scale, so the first valid ApplyStageScale always writes
        /// the scale.
        /// </summary>
        private float shownScale = -1f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a press is handled; holding does nothing.
            if (hold)
                return false;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer)
                return false;
            if (!SvermVisuals.IsSvermPlayer(player))
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_hive_does_not_know"), 0, null);
                // Returns true after the message, so the press counts as handled even though
                // nothing is fed.
                return true;
            }
            return SvermHiveStore.FeedOneStack(this, player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // The nest accepts no item used on it directly; feeding goes through Interact.
            return false;
        }

        public string GetHoverText()
        {
            int beehives = SvermBeehive.CountInAura(transform.position);
            int infected = SvermBeehive.CountInfectedInAura(transform.position);
            // The arguments fill the hover template in this order: stage name, tank readout,
            // infected count, allowed beehives, beehives in aura, worker readout.
            return ModText.Get("rov_hover_sverm_beehives_taken_allowed_range_feed", SvermHiveStage.NameOf(SvermHiveStage.Of(transform)), SvermHiveReadout.Tank(transform), infected, SvermConfigManagement.Beehives, beehives, SvermWorker.Readout(transform.position));
        }

        public float GetHoverOffset()
        {
            return 0.0f;
        }

        public string GetHoverName()
        {
            return global::Localization.instance.Localize(SvermHiveStage.NameOf(SvermHiveStage.Of(transform)));
        }

        // ----- Behaviour -----

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // Captured once so stage scales multiply the built size instead of compounding on each
            // other.
            builtScale = transform.localScale;
            RaisedThrall.RegisterStation(transform);
            // The network view may not be valid yet; in that case Update keeps retrying every
            // frame.
            ApplyStageScale();
        }

        private void OnDestroy()
        {
            RaisedThrall.UnregisterStation(transform);
        }

        private void ApplyStageScale()
        {
            // Only a nest with a valid network view grows; the scale is applied only when the
            // stage's scale changes.
            if (nview == null || !nview.IsValid())
                return;
            float want = SvermHiveStage.ScaleOf(SvermHiveStage.Of(transform));
            if (Mathf.Approximately(want, shownScale))
                return;
            shownScale = want;
            // E.g. a built scale of (2,2,2) and a stage scale of 1.5 give (3,3,3).
            transform.localScale = builtScale * want;
        }

        private void Update()
        {
            // Everyone, not the owner - clients hover too.
            ApplyStageScale();
            if (Time.time >= nextVfx)
            {
                // The visuals refresh every 2 seconds rather than every frame.
                nextVfx = Time.time + 2f;
                float vfx = SvermConfigManagement.NestVfxScale;
                SvermHiveVfx.EnsureFlies(transform, vfx);
                // Gas while digesting.
                SvermHiveVfx.SetGas(transform, SvermBiomass.Digesting(transform) > 0f, vfx);
                SvermBeehive.DressInfected(transform.position);
            }

            // Everything below changes replicated state, so only the owner runs it.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            // Digest runs before Settle within the same once-per-second step.
            if (Time.time >= nextDigest)
            {
                nextDigest = Time.time + 1f;
                SvermBiomass.Digest(transform);
                SvermBroodEggs.Settle(transform);
            }

            // The respawn tick.
            if (Time.time >= nextTick)
            {
                // The next blister tick is due TickRespawnSeconds from now.
                nextTick = Time.time + SvermConfig.TickRespawnSeconds;
                SvermBlisterTick.Replace(this);
            }

            if (Time.time < nextSweep)
                return;
            // The aura sweep, hauling and the hauler spawn check share this interval.
            nextSweep = Time.time + SvermConfig.HiveAuraSweepInterval;
            SvermBeehive.SweepAura(transform.position);
            Haul();
            // Spawning needs three things at once: the progression stage, the separate hauler
            // timer, and room for another hauler.
            if (BossProgressionManager.GetCurrentProgressionState() >= SvermConfig.HaulerUnlockState
                && Time.time >= nextHauler && SvermWorker.HasRoom(SvermWorker.Job.Hauler))
            {
                nextHauler = Time.time + SvermConfig.WorkerSpawnInterval;
                SvermWorker.Spawn(SvermWorker.Job.Hauler, transform);
            }
        }

        /// Each hauler moves one fuel item from a chest in range into this nest's biomass.
        private void Haul()
        {
            // The hauler count caps the items moved per sweep, e.g. 3 haulers move at most 3 items
            // across all chests.
            int load = SvermWorker.Count(SvermWorker.Job.Hauler);
            if (load <= 0)
                return;

            float range = SvermConfigManagement.ChestRange;
            // Scans every loaded container on each sweep and keeps those within ChestRange of the
            // nest.
            foreach (Container chest in FindObjectsOfType<Container>())
            {
                if (chest == null || Vector3.Distance(chest.transform.position, transform.position) > range)
                    continue;
                Inventory inventory = chest.GetInventory();
                if (inventory == null)
                    continue;

                // Iterates over a copy because RemoveItem changes the inventory's own list.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    // A deposit of zero or less ends the whole haul, not only this chest.
                    if (item == null || item.m_shared == null || !SvermBiomass.IsFuel(item))
                        continue;
                    // Removed from the chest only if the nest took it.
                    if (SvermBiomass.Deposit(transform, item) <= 0f)
                        return;
                    inventory.RemoveItem(item, 1);
                    ZNetView view = chest.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        // Save is called by reflection, only when the chest has a valid network
                        // view, so the removal is written to its stored inventory.
                        HarmonyLib.Traverse.Create(chest).Method("Save").GetValue();
                    }
                    // Each moved item spends one hauler; the last one ends the haul.
                    if (--load <= 0)
                        return;
                }
            }
        }

        /// <summary>
        /// The same beehive count the hover text shows.
        /// </summary>
        public int CountBeehives()
        {
            return SvermBeehive.CountInAura(transform.position);
        }
    }
}
