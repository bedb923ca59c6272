/*
 * Registers a hammer build piece by cloning the workbench prefab, stripping its behaviours, hiding
 * its renderers, and dressing it with the first candidate scenery prefab that passes the hive's
 * safety check. The piece carries a behaviour that opens a store over the nearest hive found
 * within the aura radius. Placement is limited to one per aura radius, and that limit is
 * registered again whenever the radius setting changes. A gate also requires a Sverm player and a
 * hive near the target position. Harmony patches on the store window and on the trader check
 * whether a hive store is active, and if so they hide selling, refuse sell calls and replace the
 * coin readout with the hive's biomass.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    /// <summary>
    /// The Sverm hive market: a build piece dressed in borrowed creep scenery, one per hive radius,
    /// that only a Sverm can raise and only near a hive.
    /// </summary>
    public static class SvermHiveMarketPiece
    {
        public const string PieceName = "SvermHiveMarket";
        public const string DisplayName = "$rov_piece_sverm_hivemarket_name";

        /// <summary>
        /// Scenery the market's model is borrowed from, in order; the first safe one is used.
        /// </summary>
        private static readonly string[] SourceCandidates = new[]
        {
            "CreepProp_egg_hanging01", "CreepProp_egg_hanging02", "Creeppillar_half_shorttendrils", "CreepProp_hanging01"
        };

        public static void Register()
        {
            // The clone brings the workbench's Piece, ZNetView and WearNTear components, which the
            // rest of this method reuses or configures; a failed clone registers nothing.
            var piece = PrefabManager.Instance.CreateClonedPrefab(PieceName, "piece_workbench");
            if (piece == null)
            {
                Logger.LogWarning("[Sverm] Could not clone piece_workbench; the market is not registered.");
                return;
            }

            // Inactive children are included by the true argument. DestroyImmediate removes every
            // other behaviour at once, so the GetComponent calls further down no longer see them.
            foreach (var monoBehaviour in piece.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (monoBehaviour == null || monoBehaviour is Piece || monoBehaviour is ZNetView || monoBehaviour is WearNTear)
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(monoBehaviour);
            }

            // The workbench meshes are hidden rather than removed, so only the borrowed model
            // attached below is visible.
            foreach (var renderer in piece.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }

            AswidBloodRefinery.StripOffensive(piece, PieceName);

            string source = null;
            // Candidates are tried in array order: if the first egg prop is missing from the cache
            // or fails IsSafeScenery, the second is tried, and so on; source stays null when none
            // pass.
            foreach (var candidate in SourceCandidates)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(candidate);
                if (prefab != null && SvermHive.IsSafeScenery(prefab, candidate))
                {
                    source = candidate;
                    break;
                }
            }

            if (source == null)
            {
                Logger.LogWarning("[Sverm] No safe scenery to dress the market with (" + string.Join(", ", SourceCandidates) + "); it is registered anyway and will be an invisible counter rather than none.");
            }
            else
            {
                // The model sits at the piece origin with no rotation, sized by the configured
                // market scale.
                ModelBorrow.Attach(piece.transform, "MarketModel", source, Vector3.zero, Quaternion.identity, SvermConfigManagement.MarketSize, "Sverm");
            }

            // The cloned Piece is normally present, and AddComponent is only a fallback. The
            // crafting station is cleared and the resources are emptied here, while the cost is
            // set by the PieceConfig requirements below.
            var native = piece.GetComponent<Piece>() ?? piece.AddComponent<Piece>();
            native.m_craftingStation = null;
            native.m_resources       = new Piece.Requirement[0];
            native.m_name            = DisplayName;
            native.m_description     = "$rov_piece_sverm_hivemarket_desc";
            native.m_groundPiece     = false;
            native.m_groundOnly      = true;
            native.m_canBeRemoved    = true;

            // A WearNTear normally survives from the clone, so these values (500 health, no roof
            // or support wear, empty effects) apply only when the clone lacked one.
            if (piece.GetComponent<WearNTear>() == null)
            {
                var wearNTear = piece.AddComponent<WearNTear>();
                wearNTear.m_health            = 500f;
                wearNTear.m_noRoofWear        = true;
                wearNTear.m_noSupportWear     = true;
                wearNTear.m_destroyedEffect   = new EffectList();
                wearNTear.m_hitEffect         = new EffectList();
            }

            // Marked persistent so the placed stand is kept with the world's saved objects.
            var persistence = piece.GetComponent<ZNetView>() ?? piece.AddComponent<ZNetView>();
            persistence.m_persistent = true;

            // SvermHiveMarket provides the hover text and the interaction for placed copies.
            piece.AddComponent<SvermHiveMarket>();

            // The icon falls through three borrowed item icons in order; if all three are null,
            // Icon is null.
            PieceManager.Instance.AddPiece(new CustomPiece(piece, false, new PieceConfig
            {
                Name        = DisplayName,
                Description = native.m_description,
                PieceTable  = PieceTables.Hammer,
                Category    = "Crafting",
                Icon        = SvermHive.BorrowIcon("TrophySeeker") ?? SvermHive.BorrowIcon("TrophySeekerBrute") ?? SvermHive.BorrowIcon("Honey"),
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 5, Recover = true }
                }
            }));

            // The density limit is registered now and again on every aura radius change, so its
            // radius follows the setting.
            RegisterMarketDensity();
            if (SvermConfigManagement.AuraRadiusValue != null)
            {
                SvermConfigManagement.AuraRadiusValue.SettingChanged += (sender, args) => RegisterMarketDensity();
            }

            // The gate receives the placing player and the target position. It answers false with
            // a centre-screen message when the player is missing, is not a Sverm, or has no hive
            // within the aura radius of that position.
            PieceDensityLimit.RegisterGate(PieceName, delegate (Player player, Vector3 position)
            {
                if (player == null)
                {
                    return false;
                }

                if (!SvermVisuals.IsSvermPlayer(player))
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_only_sverm_can_raise_market"));
                    return false;
                }

                if (SvermHive.NearestNest(position, SvermConfigManagement.AuraRadius) == null)
                {
                    // The radius is formatted with no decimals, so 24.6 shows as "25".
                    player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_market_has_stand_within_metres", SvermConfigManagement.AuraRadius.ToString("0")));
                    return false;
                }

                return true;
            });
            Logger.LogInfo("[Sverm] Registered '" + PieceName + "' from '" + source + "'.");
        }

        /// <summary>
        /// The limit is one market per aura radius, using the given message key.
        /// </summary>
        private static void RegisterMarketDensity()
        {
            PieceDensityLimit.Register(PieceName, SvermConfigManagement.AuraRadius, 1, "rov_msg_build_limit_sverm_market");
        }
    }

    /// <summary>
    /// The market stand: hovering shows the nearest hive's tank, and interacting opens a store
    /// window over that hive for the local Sverm.
    /// </summary>
    public class SvermHiveMarket : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Recomputed on every access, so each hover and interaction searches again and picks up
        /// hives built or removed since.
        /// </summary>
        private SvermHiveBehaviour Nest => SvermHive.NearestNest(transform.position, SvermConfigManagement.AuraRadius);

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a press is handled; a held interact returns false at once.
            if (hold)
            {
                return false;
            }

            // The window opens only for the local player; any other user, or a non-player, gets
            // false.
            if (!(user is Player player) || player != Player.m_localPlayer)
            {
                return false;
            }

            // A non-Sverm gets a message, and true is returned, so the interaction counts as
            // handled even though nothing opens.
            if (!SvermVisuals.IsSvermPlayer(player))
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_hive_does_not_know"));
                return true;
            }

            var hive = Nest;
            if (hive == null)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_no_hive_within_metres_this", SvermConfigManagement.AuraRadius.ToString("0")));
                return true;
            }

            // Whatever SvermHiveStore.Open reports is passed back as the interaction's result.
            return SvermHiveStore.Open(gameObject, hive, player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return "$rov_piece_sverm_hivemarket_name";
        }

        public string GetHoverText()
        {
            var hive = Nest;
            if (hive == null)
            {
                return ModText.Get("rov_hover_sverm_market_no_hive", "$rov_piece_sverm_hivemarket_name", SvermConfigManagement.AuraRadius.ToString("0"));
            }

            // The hover text embeds the tank readout of the hive that Nest found.
            return ModText.Get("rov_hover_sverm_trade_with_hive", "$rov_piece_sverm_hivemarket_name", SvermHiveReadout.Tank(hive.transform));
        }
    }

    /// <summary>
    /// The hive tank, as words: biomass, capacity, what is still digesting, and the brood.
    /// </summary>
    public static class SvermHiveReadout
    {
        /// <summary>
        /// Biomass bank, capacity and digesting amount are formatted with no decimals; the brood
        /// count and cap are passed through unformatted.
        /// </summary>
        public static string Tank(Transform nest)
        {
            return ModText.Get("rov_hover_sverm_tank",
                SvermBiomass.Bank(nest).ToString("0"), SvermBiomass.Capacity(nest).ToString("0"), SvermBiomass.Digesting(nest).ToString("0"),
                SvermBroodEggs.Count(nest), SvermBroodEggs.Cap(nest));
        }
    }

    /// <summary>
    /// The store window the Sverm trades through, showing what the hive has rather than a coin
    /// purse.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), "Update")]
    public static class SvermHiveStoreWindowPatch
    {
        /// <summary>
        /// Runs after every StoreGui frame; ActiveHive gives the hive behind the open window, or
        /// null for an ordinary trader.
        /// </summary>
        public static void Postfix(StoreGui __instance)
        {
            var hive = SvermHiveStore.ActiveHive(__instance);

            // The sell button is wanted only when no hive is active. SetActive is called only on a
            // change, not every frame.
            if (__instance.m_sellButton != null)
            {
                var sell = __instance.m_sellButton.gameObject;
                var wanted = hive == null;
                if (sell.activeSelf != wanted)
                {
                    sell.SetActive(wanted);
                }
            }

            // m_coinText is how vanilla shows the purse; here it is the hive's biomass / capacity,
            // with anything still being digested beside it, overwritten every frame the window is open.
            if (hive == null || __instance.m_coinText == null)
            {
                return;
            }

            var bank      = SvermBiomass.Bank(hive.transform);
            var digesting = SvermBiomass.Digesting(hive.transform);
            var capacity  = SvermBiomass.Capacity(hive.transform);
            // With bank 120.4, capacity 300 and digesting 15.6, this shows "120 / 300  (+16)";
            // with digesting 0 it shows "120 / 300".
            __instance.m_coinText.text = digesting > 0f ? $"{bank:0} / {capacity:0}  (+{digesting:0})" : $"{bank:0} / {capacity:0}";
        }
    }

    /// <summary>
    /// Selling is refused while a hive window is open.
    /// </summary>
    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    public static class SvermHiveStoreSellItemPatch
    {
        /// <summary>
        /// Returning false skips the game's SellItem whenever a hive store is active, while
        /// ordinary traders sell normally.
        /// </summary>
        public static bool Prefix(StoreGui __instance)
        {
            return SvermHiveStore.ActiveHive(__instance) == null;
        }
    }

    /// <summary>
    /// The trader's own update is skipped on the hive's shop.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Update")]
    public static class SvermHiveStoreTraderUpdatePatch
    {
        /// <summary>
        /// Trader.Update is skipped for any trader that carries a SvermHiveShop, and runs unchanged
        /// for all others.
        /// </summary>
        public static bool Prefix(Trader __instance)
        {
            return __instance.GetComponent<SvermHiveShop>() == null;
        }
    }
}
