/*
 * Registers two servant creatures cloned from a skeleton, and a buildable table for each; a table
 * is tied to its servant by prefab name and ButlerFamily. A table is registered only if its
 * servant was, and each table gets a density limit and a build gate. Tables are cartography table
 * clones stripped of their scripts, retextured and dressed with borrowed models, and given a
 * Switch and a ServantTableBehaviour. A Harmony postfix on player spawn teaches both tables to the
 * local player through reflection.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim;

// Skeleton servants, a smith and a cook, each spawned from a table the
// player builds.
public static class BoneServant
{
    public const string SmithName = "BoneServant";
    public const string SmithTableName = "ServantTable";
    public const string SmithDisplay = "$rov_creature_bonesmith_name";
    public const string SmithTableDisplay = "$rov_piece_smithtable_name";
    public const string CookName = "BoneCook";
    public const string CookTableName = "CookTable";
    public const string CookDisplay = "$rov_creature_bonecook_name";
    public const string CookTableDisplay = "$rov_piece_cooktable_name";

    // The servants are clones of this skeleton.
    private const string ServantSource = "Skeleton_NoArcher";
    /// <summary>
    /// Set as m_health on each servant clone.
    /// </summary>
    public const float Health = 100f;

    // At most one table of a kind within this radius; the table is shrunk.
    public const float TableSpacing = 40f;
    private const float TableScale = 0.8f;

    // Height of the table top the props stand on.
    private const float CoverTop = 1.05f;

    // Prop sizes on the table.
    private const float AnvilSize = 0.75f;
    private const float MealSize = 0.6f;
    private const float SkullSize = 0.45f;

    // The cost of either table.
    private static RequirementConfig[] Recipe()
    {
        // A new array on every call; the final true marks each item to be given back when the
        // piece is removed.
        return new[]
        {
            new RequirementConfig("TrophySkeleton", 1, 0, true),
            new RequirementConfig("Wishbone", 1, 0, true),
            new RequirementConfig("Stone", 8, 0, true),
        };
    }

    public static void Register()
    {
        // If the smith clone fails, its table, density limit and gate are all left unregistered.
        if (RegisterServant(SmithName, SmithDisplay, ButlerFamily.Forge))
        {
            RegisterTable(SmithTableName, SmithTableDisplay, SmithName,
                ButlerFamily.Forge,
                "$rov_piece_smithtable_desc", "Coal");

            // One smith table per TableSpacing.
            PieceDensityLimit.Register(SmithTableName, TableSpacing, 1,
                "rov_msg_build_limit_smithtable");

            // Only skeletons and Skadi may build the smith table; everybody
            // else is told why.
            PieceDensityLimit.RegisterGate(SmithTableName, (Player player,
                Vector3 position) =>
            {
                if (SkeletonRace.IsSkeleton() ||
                    SkadiRace.IsLocalSkadi())
                {
                    // True allows placement; false refuses it.
                    return true;
                }

                // The player can be null; placement is refused either way, and the message is
                // shown only when there is a player.
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center,
                        ModText.Get("rov_msg_butler_bones_do_not_answer_blood"));
                }

                return false;
            });
        }

        if (RegisterServant(CookName, CookDisplay, ButlerFamily.Kitchen))
        {
            RegisterTable(CookTableName, CookTableDisplay, CookName,
                ButlerFamily.Kitchen,
                "$rov_piece_cooktable_desc", "CookedMeat");

            // One cook table per TableSpacing.
            PieceDensityLimit.Register(CookTableName, TableSpacing, 1,
                "rov_msg_build_limit_cooktable");

            // Only Skadi may build the cook table.
            PieceDensityLimit.RegisterGate(CookTableName, (Player player,
                Vector3 position) =>
            {
                if (SkadiRace.IsLocalSkadi())
                {
                    return true;
                }

                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center,
                        ModText.Get("rov_msg_butler_only_skadi_s_hearth_kept"));
                }

                return false;
            });
        }
    }

    private static bool RegisterServant(string prefabName, string displayName,
        ButlerFamily family)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
            prefabName, ServantSource);
        // Null when the source skeleton prefab cannot be found.
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning("[Butler] Could not clone " + ServantSource +
                "; " + displayName + " is not registered.");
            return false;
        }

        var character = prefab.GetComponent<Character>();
        if (character != null)
        {
            character.m_name = displayName;
            character.m_health = Health;

            // On the players' side.
            character.m_faction = Character.Faction.Players;
        }

        var humanoid = prefab.GetComponent<Humanoid>();
        if (humanoid != null)
        {
            // Empty arrays so the clone spawns without the gear or random loadout of the source
            // skeleton.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
        }

        var ai = prefab.GetComponent<BaseAI>();
        if (ai != null)
        {
            // He stands where he was put and does not flee fire.
            ai.m_randomMoveRange = 0f;
            ai.m_avoidFire = false;
            // With m_randomMoveRange at 0 the clone has no range to wander in.
            ai.m_afraidOfFire = false;
        }

        foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
        {
            if (drop != null)
            {
                // Every CharacterDrop, on inactive children too, is removed, so killing a servant
                // drops nothing.
                UnityEngine.Object.DestroyImmediate(drop);
            }
        }

        prefab.AddComponent<SkeletonSentryBehaviour>();
        // The family tells the AI which kind of servant it is.
        prefab.AddComponent<BoneServantAI>().m_family = family;

        // Added to PrefabManager so the servant can be found by prefabName.
        PrefabManager.Instance.AddPrefab(prefab);
        return true;
    }

    private static void RegisterTable(string pieceName, string displayName,
        string servantPrefab, ButlerFamily family, string description,
        string iconSource)
    {
        // The table is a cartography table clone.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(pieceName,
            "piece_cartographytable");
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning("[Butler] Could not clone " +
                "piece_cartographytable; the " + displayName +
                " is not registered.");
            return;
        }

        // Every script but the piece, the network view and the wear goes, so
        // the Switch is the only thing the player interacts with.
        foreach (MonoBehaviour script in prefab.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // GetComponentsInChildren(true) includes inactive children; the Switch and
            // ServantTableBehaviour are added after this loop, so they survive.
            if (script == null || script is Piece || script is ZNetView ||
                script is WearNTear)
            {
                continue;
            }

            UnityEngine.Object.DestroyImmediate(script);
        }

        // A uniform scale of 0.8 on the whole table.
        prefab.transform.localScale = Vector3.one * TableScale;
        Dress(prefab, family);

        ServantTableBehaviour table = prefab.AddComponent<ServantTableBehaviour>();

        // The table keeps a reference to its Switch, which carries the display name.
        table.m_switch = prefab.AddComponent<Switch>();
        table.m_switch.m_name = displayName;

        table.m_title = displayName;

        table.m_servantPrefab = servantPrefab;
        table.m_family = family;

        // The icon is borrowed from an item, with the skeleton trophy as the
        // fallback.
        Sprite icon = BorrowIcon(iconSource) ?? BorrowIcon("TrophySkeleton");

        // Adds a Piece only if the clone has none.
        Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
        piece.m_craftingStation = null;
        // The build cost is given by Recipe through the PieceConfig below.
        piece.m_resources = new Piece.Requirement[0];
        piece.m_name = displayName;
        piece.m_canBeRemoved = true;
        piece.m_groundPiece = false;
        piece.m_groundOnly = false;
        piece.m_icon = icon;

        Piece benchPrefab =
            Jotunn.Managers.PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
        // If the workbench or its effect is missing, the cloned table keeps whatever place effect
        // it already had.
        if (benchPrefab != null && benchPrefab.m_placeEffect != null)
        {
            piece.m_placeEffect = benchPrefab.m_placeEffect;
        }

        var customPiece = new CustomPiece(prefab, false, new PieceConfig
        {
            Name = displayName,
            Description = description,
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            Icon = icon,
            Requirements = Recipe(),
        });

        PieceManager.Instance.AddPiece(customPiece);
    }

    // Retextures the table and sets the props on it: an anvil or a meat
    // platter, and a skeleton trophy.
    private static void Dress(GameObject prefab, ButlerFamily family)
    {
        // Forge gets the "SmithMail" set with a metallic map; Kitchen gets "CookCloth" without
        // one.
        LayCover(prefab, family == ButlerFamily.Forge ? "SmithMail" : "CookCloth",
            family == ButlerFamily.Forge);

        // k scales every prop by 1.25: the anvil to 0.9375, the meal to 0.75 and the skull to
        // 0.5625.
        float k = 1.25f;
        if (family == ButlerFamily.Forge)
        {
            ModelBorrow.Attach(prefab.transform, "TableAnvil", "forge_ext2", TradeSpot,
                Quaternion.identity, AnvilSize * k, "Butler", true);
        }
        else
        {
            ModelBorrow.Attach(prefab.transform, "TableMeal", "MeatPlatter",
                TradeSpot, Quaternion.identity, MealSize * k, "Butler",
                true);
        }

        ModelBorrow.Attach(prefab.transform, "TableSkull", "TrophySkeleton",
            SkullSpot, Quaternion.Euler(0f, SkullYaw, 0f), SkullSize * k,
            "Butler", true);
    }

    // Swaps the cartography table's textures for the set's own; only the
    // metal set has a metallic map.
    private static void LayCover(GameObject prefab, string @set, bool metal)
    {
        System.Collections.Generic.Dictionary<string, Texture> cover =
            new System.Collections.Generic.Dictionary<string, Texture>();
        // For example set "SmithMail" loads "SmithMail_d.png" in place of "Cartographer_d"; the
        // normal and metallic maps are loaded as linear, the colour maps are not.
        AddCover(cover, "Cartographer_d", @set + "_d.png", false);
        AddCover(cover, "Cartographer_worn_d", @set + "_worn_d.png", false);
        AddCover(cover, "Cartographer_n", @set + "_n.png", true);
        if (metal)
        {
            AddCover(cover, "Cartographer_m", @set + "_m.png", true);
        }

        PieceLook.Retexture(prefab.transform, cover);
    }

    private static void AddCover(
        System.Collections.Generic.Dictionary<string, Texture> cover,
        string vanilla, string resource, bool linear)
    {
        Texture2D t = PieceLook.LoadTexture(resource, linear);
        // If a texture fails to load, that cartography texture is left in place.
        if (t != null)
        {
            cover[vanilla] = t;
        }
    }

    // Prop positions on the table top.
    private static readonly Vector3 TradeSpot = new Vector3(-0.75f, CoverTop, 0.2f);
    /// <summary>
    /// Both spots sit at CoverTop in the table's local space; the skull is also turned -150 degrees
    /// around the up axis.
    /// </summary>
    private static readonly Vector3 SkullSpot = new Vector3(-1.55f, CoverTop, 0.35f);
    private const float SkullYaw = -150f;


    // Teaches the player both tables and refreshes the build list.
    public static void EnsureKnown(Player player)
    {
        if (player == null)
        {
            return;
        }

        // Traverse reaches the Player methods AddKnownPiece and UpdateAvailablePiecesList through
        // reflection.
        Traverse playerTraverse = Traverse.Create(player);
        LearnPiece(playerTraverse, SmithTableName);
        LearnPiece(playerTraverse, CookTableName);
        // Refreshed once, after both tables are learned, so the build menu lists them.
        playerTraverse.Method("UpdateAvailablePiecesList").GetValue();
    }

    private static void LearnPiece(Traverse player, string pieceName)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(pieceName);
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        // A table that was never registered, such as when its servant clone failed, is skipped.
        if (piece == null)
        {
            return;
        }

        player.Method("AddKnownPiece", piece).GetValue();
    }

    // Item icons for the build menu.
    private static Sprite BorrowIcon(string prefabName)
    {
        ItemDrop item = Jotunn.Managers.PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
        // Any missing link gives null, and so does an empty icon array; otherwise the first icon
        // is used.
        Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ?
            item.m_itemData.m_shared.m_icons : null;
        return icons != null && icons.Length > 0 ? icons[0] : null;
    }

}

// The tables are known from the first spawn on.
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class BoneServantKnownPatch
{
    public static void Postfix(Player __instance)
    {
        // OnSpawned runs for every Player object, so remote players are ignored.
        if (__instance != Player.m_localPlayer)
        {
            return; // each client teaches its own player
        }

        BoneServant.EnsureKnown(__instance);
    }
}
