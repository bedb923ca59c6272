/*
 * Turns a clone of the cartography table into the Ljoskjarne, the Nexus piece. It strips the
 * table's own behaviours, gives the piece a look or a tint, and attaches AlfarNexusBehaviour with
 * a Switch and an inert Trader. It then registers the piece on the hammer with a density limit and
 * an Alfar-only gate. AlfarPieces gathers the Nexus name together with the names other registers
 * add to Extra, and the OnSpawned postfix passes that list to EnsureKnown, which teaches each
 * piece to the local Alfar player. A piece registered after a spawn is taught only at the next
 * spawn.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Ljoskjarne as a placeable piece, cloned from the vanilla
    /// cartography table. Built on the ground, it becomes the Nexus
    /// of its area. Only an Alfar can build it.
    /// </summary>
    public static class AlfarNexus
    {
        /// <summary>
        /// The piece's prefab name.
        /// </summary>
        public const string PieceName = "AlfarNexus";
        public const string PieceDisplay = "$rov_piece_alfar_nexus_name";

        /// <summary>
        /// The Ljoskjarne as a piece, cloned from the vanilla cartography
        /// table.
        /// </summary>
        public static void Register()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, "piece_cartographytable");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] Could not clone piece_cartographytable; the Ljoskjarne is not registered.");
                return;
            }

            // Out of the clone go all the table's behaviours but its
            // Piece, its ZNetView and its WearNTear.
            foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Children are searched too, inactive ones included, so behaviours anywhere in the
                // table's hierarchy are removed.
                if (component == null || component is Piece || component is ZNetView ||
                    component is WearNTear)
                {
                    continue;
                }

                Object.DestroyImmediate(component);
            }

            // Its own look; without it, the table is tinted.
            bool visible = AlfarNexusLook.Build(prefab);
            if (!visible)
            {
                AlfarConstructs.Tint(prefab, new Color(0.62f, 0.8f, 1f, 1f));
            }

            // The Nexus behaviour, with a Switch to interact through.
            AlfarNexusBehaviour nexus = prefab.AddComponent<AlfarNexusBehaviour>();
            nexus.m_switch = prefab.AddComponent<Switch>();
            nexus.m_switch.m_name = PieceDisplay;

            // A Trader, disabled and with every list empty.
            Trader trader = prefab.GetComponent<Trader>() ?? prefab.AddComponent<Trader>();
            trader.m_name = PieceDisplay;

            // Any Trader the table carried was removed by the loop above, so the line before adds
            // a new one, which is kept switched off.
            trader.enabled = false;
            // Each list gets its own new, empty instance, so none of them is left null.
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalk = new List<string>();
            trader.m_randomGreets = new List<string>();
            trader.m_randomGoodbye = new List<string>();
            trader.m_randomStartTrade = new List<string>();
            trader.m_randomBuy = new List<string>();
            trader.m_randomSell = new List<string>();
            trader.m_randomGiveItemNo = new List<string>();
            trader.m_randomUseItemAlreadyRecieved = new List<string>();
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();

            // A custom icon is tried only when the custom look was built. If it was not, or the
            // file gives no icon, the Eitr icon is borrowed, then the Surtling Core one, and the
            // icon can still end up null.
            Sprite icon = visible ? AlfarChests.IconFrom("AlfarNexus_icon.png") : null;
            if (icon == null)
            {
                icon = BorrowIcon("Eitr") ?? BorrowIcon("SurtlingCore");
            }

            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_craftingStation = null;
            // The Piece itself gets no resources. The build cost is given by the PieceConfig
            // requirements below.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = PieceDisplay;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_icon = icon;

            // The workbench's placement effect.
            Piece workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            // The table's own effect is kept when the workbench or its effect is not found.
            if (workbench != null && workbench.m_placeEffect != null)
            {
                piece.m_placeEffect = workbench.m_placeEffect;
            }

            // The piece is registered here with recoverable Bronze and Stone costs. Right after,
            // the density limit computes its radius from a configured density per square kilometre
            // and allows one Nexus within it.
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
            {
                Name = PieceDisplay,
                Description = "$rov_piece_alfar_nexus_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = icon,
                Requirements = new[]
                {
                    new RequirementConfig("Bronze", AlfarNexusConfig.NexusBronze.Value, 0, true),
                    new RequirementConfig("Stone", AlfarNexusConfig.NexusStone.Value, 0, true)
                }
            }));

            // At most one per radius, the radius derived from the
            // configured density.
            PieceDensityLimit.Register(PieceName,
                PieceDensityLimit.RadiusForArea(AlfarNexusConfig.NexusDensityKm2.Value), 1,
                "rov_msg_build_limit_alfar_nexus");

            // Only an Alfar builds it.
            PieceDensityLimit.RegisterGate(PieceName,
                delegate (Player player, Vector3 position)
                {
                    // Unlike the Ljosgard gate, this one checks only the race, so a Nexus can be
                    // placed anywhere the density limit allows.
                    if (AlfarRace.IsLocalAlfar())
                    {
                        return true;
                    }

                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_alfar_only_alfar"));
                    }

                    return false;
                });
        }

        /// <summary>
        /// The first icon of an item prefab, or null.
        /// </summary>
        public static Sprite BorrowIcon(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);

            // Each link is checked, so a missing prefab, item data or shared data gives null
            // instead of an exception.
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons : null;

            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Teaches an Alfar player every Alfar piece and refreshes the
        /// available pieces.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            // A null player or one that is not an Alfar is left alone, so nothing is taught to
            // other races.
            if (player == null || !AlfarVisuals.IsAlfarPlayer(player))
            {
                return;
            }

            // AddKnownPiece and UpdateAvailablePiecesList are called by name through Traverse on
            // this player.
            HarmonyLib.Traverse traverse = HarmonyLib.Traverse.Create(player);
            foreach (string name in AlfarPieces.AllNames())
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;

                // Names whose prefab or Piece cannot be found are skipped without a warning.
                if (piece != null)
                {
                    traverse.Method("AddKnownPiece", new object[] { piece }).GetValue();
                }
            }

            // Called once, after every piece has been added.
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }
    }

    /// <summary>
    /// Names of the Alfar's hammer pieces: the Nexus and the ones the
    /// other registers add.
    /// </summary>
    public static class AlfarPieces
    {
        /// <summary>
        /// The Nexus first, then the extra pieces.
        /// </summary>
        public static IEnumerable<string> AllNames()
        {
            // The Nexus always comes first, followed by the extras in the order their registers
            // added them.
            yield return AlfarNexus.PieceName;
            foreach (string name in Extra)
            {
                yield return name;
            }
        }

        /// <summary>
        /// The extra pieces: filled by the register of each one.
        /// </summary>
        public static readonly List<string> Extra = new List<string>();
    }

    /// <summary>
    /// On spawn, the local player learns the Alfar pieces.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class AlfarKnownPatch
    {
        /// <summary>
        /// OnSpawnedPatch Postfix function.
        /// </summary>
        /// <param name="__instance">
        ///		The current instance.
        /// </param>
        public static void Postfix(Player __instance)
        {
            // Only the local player is handled, and any other Player's spawn is ignored.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            AlfarNexus.EnsureKnown(__instance);
        }
    }
}
