/*
 * Builds and registers the Prismavard tower from the charred ballista. Register clones the
 * ballista, retargets its turret to enemies only and swaps in a lightning bolt made by
 * RegisterAmmo. It then scales health and size from config, strips the drops, tints the clone and
 * adds the Alfar marker, shield and tower components before adding the piece to the hammer. A
 * placement gate keyed on the piece name then limits who may place it and where. A missing
 * ballista, turret or clone ends Register early and leaves the tower unregistered, while a missing
 * bolt only leaves the ballista's own ammo in place.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Prismavard: the charred ballista cloned into a hammer piece that shoots lightning bolts,
    /// placeable only by an Alf and only inside a Nexus.
    /// </summary>
    public static class AlfarTowers
    {
        /// <summary>
        /// Prefab name of the clone; it is also the key for the placement gate and the entry added
        /// to AlfarPieces.Extra.
        /// </summary>
        public const string PieceName = "AlfarPrismavard";
        public const string PieceDisplay = "$rov_piece_alfar_prismavard_name";
        public const string AmmoName = "AlfarPrismBolt";
        public const string ProjectileName = "AlfarPrismProjectile";

        public static void Register()
        {
            var basis = PrefabManager.Cache.GetPrefab<GameObject>("piece_Charred_Balista");
            if (basis == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] No 'piece_Charred_Balista': the Prismavard is not registered.");
                return;
            }

            var prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, basis);
            if (prefab == null)
            {
                return;
            }

            var turret = prefab.GetComponent<Turret>();
            if (turret == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] The charred ballista has no Turret component: no Prismavard.");
                return;
            }

            // Targets enemies only, never players or tamed creatures.
            turret.m_targetPlayers = false;
            turret.m_targetTamed = false;
            turret.m_targetEnemies = true;
            turret.m_returnAmmoOnDestroy = false;

            var boltPrefab = RegisterAmmo(turret);
            // When no bolt could be made, the turret keeps the ballista's ammo.
            if (boltPrefab != null)
            {
                var drop = boltPrefab.GetComponent<ItemDrop>();
                turret.m_defaultAmmo = drop;
                if (turret.m_allowedAmmo != null && turret.m_allowedAmmo.Count > 0)
                {
                    // The entry is read, changed and stored back, so the change holds even if the
                    // entry type is a struct; only the first allowed entry is replaced.
                    var entry = turret.m_allowedAmmo[0];
                    entry.m_ammo = drop;
                    turret.m_allowedAmmo[0] = entry;
                }
            }

            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Health is scaled before the shield reads it; for example, a health of 1000 with
                // a factor of 1.5 gives 1500 for both the tower and its shield.
                wear.m_health *= AlfarNexusConfig.TowerHealthFactor.Value;
            }
            // A destroyed tower drops nothing.
            foreach (var dropOnDestroyed in prefab.GetComponentsInChildren<DropOnDestroyed>(true))
            {
                if (dropOnDestroyed != null)
                {
                    // DestroyImmediate removes the component from the prefab at once.
                    UnityEngine.Object.DestroyImmediate(dropOnDestroyed);
                }
            }

            prefab.transform.localScale = Vector3.one * AlfarNexusConfig.TowerScale.Value;
            var nview = prefab.GetComponent<ZNetView>();
            if (nview != null)
            {
                // Syncs the initial scale through the network view, so placed copies keep the
                // configured size.
                nview.m_syncInitialScale = true;
            }

            AlfarConstructs.Tint(prefab, new Color(0.85f, 0.58f, 0.28f, 1f));
            prefab.AddComponent<AlfarMark>().Role = "tower";
            var shield = prefab.AddComponent<AlfarPieceShield>();
            // Without a WearNTear the shield maximum is 100; the shield starts full.
            shield.Max = wear != null ? wear.m_health : 100f;
            shield.Shield = shield.Max;
            prefab.AddComponent<AlfarTower>();

            // The icon falls back from Crystal to Bronze and stays null if neither is found.
            var gemIcon = AlfarNexus.BorrowIcon("Crystal") ?? AlfarNexus.BorrowIcon("Bronze");
            var piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            // The piece's own station and cost are cleared; the real cost comes from the
            // PieceConfig below.
            piece.m_craftingStation = null;
            piece.m_resources = Array.Empty<Piece.Requirement>();
            piece.m_name = PieceDisplay;
            piece.m_canBeRemoved = true;
            piece.m_icon = gemIcon;
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;

            var workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbench != null && workbench.m_placeEffect != null)
            {
                // The workbench's place effect is borrowed only when both the workbench and its
                // effect exist.
                piece.m_placeEffect = workbench.m_placeEffect;
            }

            // Costs Bronze and Crystal in the configured amounts, both marked recoverable, and
            // needs no crafting station.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
            {
                Name = PieceDisplay,
                Description = "$rov_piece_alfar_prismavard_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Icon = gemIcon,
                Requirements = new[]
                {
                    new RequirementConfig("Bronze", AlfarNexusConfig.TowerBronze.Value, 0, true),
                    new RequirementConfig("Crystal", AlfarNexusConfig.TowerCrystal.Value, 0, true),
                },
            }));

            // Only an Alf may place it, and only inside a Nexus.
            PieceDensityLimit.RegisterGate(PieceName, (player, position) =>
            {
                // The race is checked before the Nexus; a null player still blocks placement, just
                // without a message.
                if (!AlfarRace.IsLocalAlfar())
                {
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_only_alfar"));
                    }
                    return false;
                }
                // Placement passes only at a position that some Nexus covers.
                if (AlfarNexusBehaviour.Covering(position) == null)
                {
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_tower_needs_nexus"));
                    }
                    return false;
                }
                return true;
            });

            AlfarPieces.Extra.Add(PieceName);
        }

        /// <summary>
        /// Clones the ballista's default ammo into a lightning bolt with its own projectile.
        /// </summary>
        private static GameObject RegisterAmmo(Turret turret)
        {
            // The bolt is cloned from the ballista's default ammo, so without that ammo no bolt is
            // made.
            var basisBolt = turret.m_defaultAmmo;
            if (basisBolt == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] The ballista has no default ammo to copy.");
                return null;
            }

            var ammoPrefab = PrefabManager.Instance.CreateClonedPrefab(AmmoName, basisBolt.gameObject);
            if (ammoPrefab == null)
            {
                return null;
            }

            var shared = ammoPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$rov_item_alfar_prismbolt_name";
            // The damage is replaced whole, leaving lightning as the only type; for example, a
            // TowerDamage of 30 gives 30 lightning and no pierce or any other type.
            shared.m_damages = new HitData.DamageTypes { m_lightning = AlfarNexusConfig.TowerDamage.Value };

            // Without an attack or projectile the bolt is registered with its projectile
            // unchanged.
            var projectile = shared.m_attack?.m_attackProjectile;
            if (projectile != null)
            {
                // The bolt's own projectile spares friends and buildings.
                var ownProjectile = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, projectile);
                var definition = ownProjectile != null ? ownProjectile.GetComponent<Projectile>() : null;
                if (definition != null)
                {
                    definition.m_hitFriendly = false;
                    definition.m_noDamageFriendly = true;
                    definition.m_aoeSkipWearNTear = true;
                    // The clone is registered and put on the bolt's attack only once its
                    // Projectile component was configured; otherwise the attack keeps the
                    // ballista's projectile.
                    PrefabManager.Instance.AddPrefab(ownProjectile);
                    shared.m_attack.m_attackProjectile = ownProjectile;
                }
            }

            // The bolt is registered as an item and returned so Register can load it into the
            // turret.
            ItemManager.Instance.AddItem(new CustomItem(ammoPrefab, false));
            return ammoPrefab;
        }
    }
}
