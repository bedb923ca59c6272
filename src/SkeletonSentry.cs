/*
 * Registers a stationary, tamed skeleton sentry and a hammer-built seed piece that raises it.
 * Register first clones the ranged thrall into the sentry prefab and builds the seed piece only if
 * that succeeded, because the seed spawns the sentry by name from ZNetScene. When a seed is
 * placed, its owning peer instantiates the sentry at the seed's spot, tames it and destroys the
 * seed. The sentry counts seconds since it last took damage, and the Character.Damage postfix
 * resets that count. On death it drops the same soul stone, skeleton trophy and bone fragments
 * that the piece cost.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    /// <summary>
    /// The Skeleton Sentry: a stationary skeleton raised from a buildable piece. It
    /// gives back what it was built from when it dies.
    /// </summary>
    public static class SkeletonSentry
    {
        /// <summary>
        /// Prefab name of the cloned thrall. The seed looks it up in ZNetScene by this name.
        /// </summary>
        public const string SentryName = "SkeletonSentry";
        public const string SeedPieceName = "SkeletonSentrySeed";
        public const string DisplayName = "$rov_creature_skeleton_sentry_name";

        /// <summary>
        /// Seconds without damage before healing starts. It is compared against a counter that
        /// grows by 1 on each one-second tick.
        /// </summary>
        public const float RegenDelay = 10f;
        /// <summary>
        /// Fraction of max health healed per tick: a sentry with 500 max health heals 10 per
        /// second.
        /// </summary>
        public const float RegenPerSecond = 0.02f;

        /// <summary>
        /// Bone fragments charged by the piece and returned on death, so the build cost and the
        /// drop stay equal.
        /// </summary>
        public const int BoneCost = 10;

        public static void Register()
        {
            // The seed piece is skipped when the sentry clone fails, so players are never offered
            // a piece that would raise nothing.
            if (BuildSentry() != null)
                BuildSeedPiece();
        }

        private static GameObject BuildSentry()
        {
            GameObject sentry = PrefabManager.Instance.CreateClonedPrefab(SentryName, "SkeletonThrall_Ranged");
            if (sentry == null)
            {
                Logger.LogWarning("[Skeleton] Could not clone SkeletonThrall_Ranged; the sentry is not registered.");
                return null;
            }

            Character character = sentry.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = DisplayName;

                // A stand rather than a minion: it does not move.
                character.m_speed = 0f;
                character.m_walkSpeed = 0f;
                character.m_runSpeed = 0f;
                character.m_acceleration = 0f;
                character.m_jumpForce = 0f;
            }

            BaseAI ai = sentry.GetComponent<BaseAI>();
            if (ai != null)
                ai.m_randomMoveRange = 0f;

            // Give back exactly what it was made from, instead of whatever the cloned
            // thrall drops.
            foreach (CharacterDrop dropper in sentry.GetComponentsInChildren<CharacterDrop>(true))
            {
                if (dropper != null)
                    UnityEngine.Object.DestroyImmediate(dropper);
            }

            // A fresh CharacterDrop replaces the removed ones. Its list is created here so that
            // AddDrop can append to it.
            CharacterDrop relicDrop = sentry.AddComponent<CharacterDrop>();
            relicDrop.m_drops = new List<CharacterDrop.Drop>();
            AddDrop(relicDrop, "SoulStone", 1);
            AddDrop(relicDrop, "TrophySkeleton", 1);
            AddDrop(relicDrop, "BoneFragments", BoneCost);

            sentry.AddComponent<SkeletonSentryBehaviour>();
            PrefabManager.Instance.AddPrefab(sentry);
            return sentry;
        }

        /// <summary>
        /// Adds a guaranteed drop of a fixed amount: min and max are equal, chance is 1, and
        /// neither level nor scaling changes the count. A missing prefab is skipped with a warning,
        /// so the other drops still register.
        /// </summary>
        private static void AddDrop(CharacterDrop drops, string prefabName, int amount)
        {
            // The manager also knows the prefabs made earlier in this pass (the SoulStone).
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Logger.LogWarning($"[Skeleton] Sentry: no '{prefabName}' to give back; that part is lost on death.");
                return;
            }

            drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = amount,
                m_amountMax = amount,
                m_chance = 1f,
                m_levelMultiplier = false,
                m_dontScale = true,
                m_onePerPlayer = false,
            });
        }

        private static void BuildSeedPiece()
        {
            GameObject seed = PrefabManager.Instance.CreateClonedPrefab(SeedPieceName, "ArmorStand");
            if (seed == null)
            {
                Logger.LogWarning("[Skeleton] Could not clone ArmorStand; the sentry cannot be built.");
                return;
            }

            // Keep only the model, Piece, ZNetView and WearNTear from the cloned stand.
            foreach (MonoBehaviour behaviour in seed.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Piece, ZNetView and WearNTear survive. Every other script on the cloned stand is
                // destroyed before the seed behaviour is added.
                if (behaviour == null || behaviour is Piece || behaviour is ZNetView || behaviour is WearNTear)
                    continue;

                UnityEngine.Object.DestroyImmediate(behaviour);
            }

            seed.AddComponent<SkeletonSentrySeed>();

            // Adds a Piece only if the clone had none.
            Piece piece = seed.GetComponent<Piece>() ?? seed.AddComponent<Piece>();
            piece.m_craftingStation = null;
            // The Piece itself gets no resources; the build cost is given by the requirements in
            // the PieceConfig below.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = DisplayName;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_icon = BorrowIcon("TrophySkeleton");
            PieceManager.Instance.AddPiece(new CustomPiece(seed, false, new PieceConfig
            {
                Name = DisplayName,
                Description = "$rov_piece_skeleton_sentry_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = BorrowIcon("TrophySkeleton"),
                Requirements = new[]
                {
                    new RequirementConfig("SoulStone", 1, 0, true),
                    new RequirementConfig("TrophySkeleton", 1, 0, true),
                    new RequirementConfig("BoneFragments", BoneCost, 0, true),
                },
            }));
        }

        /// <summary>
        /// Adds the seed piece to the player's known pieces and refreshes the
        /// available build pieces.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null)
                return;

            // Returns quietly when the seed prefab was never registered or carries no Piece.
            GameObject seedPrefab = PrefabManager.Instance.GetPrefab(SeedPieceName);
            Piece piece = seedPrefab != null ? seedPrefab.GetComponent<Piece>() : null;
            if (piece == null)
                return;

            // Both methods are called by reflection. The available-pieces refresh runs after the
            // seed is added, so the newly known piece is included in that list.
            Traverse traverse = Traverse.Create(player);
            traverse.Method("AddKnownPiece", piece).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        private static Sprite BorrowIcon(string prefabName)
        {
            // Takes the first icon from the item's shared data. Returns null when the prefab, its
            // item or shared data, or the icon array is missing or empty.
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons
                : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }

    /// <summary>
    /// Placing the piece raises the sentry in its place and removes the piece. Only
    /// the owner of the piece does this.
    /// </summary>
    public class SkeletonSentrySeed : MonoBehaviour
    {
        private void Start()
        {
            ZNetView nview = GetComponent<ZNetView>();
            // Only the owner raises the sentry, so one placed piece yields one sentry rather than
            // one per peer that loads it.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            GameObject sentryPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SkeletonSentry.SentryName) : null;
            if (sentryPrefab == null)
            {
                Logger.LogWarning($"[Skeleton] No '{SkeletonSentry.SentryName}' in ZNetScene; nothing was raised.");
                return;
            }

            GameObject sentry = Instantiate(sentryPrefab, transform.position, transform.rotation);

            // Tamed so it stays friendly to players.
            MonsterAI monsterAI = sentry.GetComponent<MonsterAI>();
            if (monsterAI != null)
                monsterAI.MakeTame();

            Character character = sentry.GetComponent<Character>();
            if (character != null)
                character.SetTamed(true);

            // The seed is removed through ZNetScene after the sentry exists, so its networked
            // object is destroyed as well.
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Sentry upkeep: after ten seconds without damage it heals 2% of its max health
    /// per second.
    /// </summary>
    public class SkeletonSentryBehaviour : MonoBehaviour
    {
        private Character m_character;
        private ZNetView m_nview;
        private float m_sinceDamage;

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_nview = GetComponent<ZNetView>();

            // Once a second is fine for ten-second waits and 2%-per-second repairs.
            InvokeRepeating(nameof(TickRegen), 1f, 1f);
        }

        /// <summary>
        /// Called from the Character.Damage postfix; any damage resets the clock.
        /// </summary>
        public void NoteDamage() => m_sinceDamage = 0f;

        /// <summary>
        /// Each call stands for one second. After damage the counter is 0, and the tenth tick
        /// raises it to 10. Healing starts on that tick and repeats every second while health is
        /// below max.
        /// </summary>
        private void TickRegen()
        {
            if (m_character == null || m_character.IsDead())
                return;

            // Only the owning peer heals.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
                return;

            m_sinceDamage += 1f;
            if (m_sinceDamage < SkeletonSentry.RegenDelay)
                return;

            float max = m_character.GetMaxHealth();
            // At full health nothing is healed, but the counter keeps growing, so the next damage
            // starts a fresh ten-second wait from zero.
            if (m_character.GetHealth() >= max)
                return;

            // Heal without showing the floating number.
            m_character.Heal(max * SkeletonSentry.RegenPerSecond, false);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class SkeletonSentryDamagePatch
    {
        /// <summary>
        /// Runs after every Character.Damage call. Only characters carrying the sentry behaviour
        /// have their regen counter reset.
        /// </summary>
        public static void Postfix(Character __instance)
        {
            if (__instance == null)
                return;

            SkeletonSentryBehaviour sentry = __instance.GetComponent<SkeletonSentryBehaviour>();
            if (sentry != null)
                sentry.NoteDamage();
        }
    }
}
