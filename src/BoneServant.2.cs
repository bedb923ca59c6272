/*
 * Builds two bone servants and a buildable table for each. Register clones the unarmed skeleton
 * into a servant prefab, and only when that clone succeeds does it clone the cartography table
 * into a hammer piece. It then adds a spacing limit and a race gate for that piece. Each table
 * records the prefab name and family of its servant, and the servant's AI carries the same family.
 * The Player.OnSpawned postfix calls EnsureKnown for the local player, which adds both pieces to
 * that player's known pieces by reflection. EnsureKnown can only find the pieces after Register
 * has added them; if it runs first, it adds nothing.
 */
namespace RacesOfValheim;

using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Bone servants: a smith and a cook cloned from the unarmed skeleton, each
/// with a buildable table that names its servant prefab.
/// </summary>
public static class BoneServant
{
    /// <summary>
    /// SmithName is the servant's prefab name and is also stored on the smith table as its servant
    /// prefab. SmithTableName is the piece name that the density limit, the gate and LearnPiece
    /// look up.
    /// </summary>
    public const string SmithName = "BoneServant";
    public const string SmithTableName = "ServantTable";
    public const string SmithDisplay = "$rov_creature_bonesmith_name";
    public const string SmithTableDisplay = "$rov_piece_smithtable_name";

    public const string CookName = "BoneCook";
    public const string CookTableName = "CookTable";
    public const string CookDisplay = "$rov_creature_bonecook_name";
    public const string CookTableDisplay = "$rov_piece_cooktable_name";

    /// <summary>
    /// Both servants are cloned from this one prefab.
    /// </summary>
    private const string ServantSource = "Skeleton_NoArcher";

    /// <summary>
    /// Written into the m_health field of each servant clone.
    /// </summary>
    public const float Health = 100f;

    /// <summary>Density-limit spacing for each table kind.</summary>
    public const float TableSpacing = 40f;

    /// <summary>The table's root scale.</summary>
    private const float TableScale = 0.8f;

    /// <summary>
    /// A new array is built on each call, so the two tables never share requirement objects. Each
    /// table costs one TrophySkeleton, one Wishbone and eight Stone.
    /// </summary>
    private static RequirementConfig[] Recipe()
    {
        return new[]
        {
            new RequirementConfig("TrophySkeleton", 1, 0, true),
            new RequirementConfig("Wishbone", 1, 0, true),
            new RequirementConfig("Stone", 8, 0, true)
        };
    }

    public static void Register()
    {
        // A table is registered only when its servant prefab was created, so a failed clone leaves
        // out the table, its spacing limit and its gate as well.
        if (RegisterServant(SmithName, SmithDisplay, ButlerFamily.Forge))
        {
            RegisterTable(SmithTableName, SmithTableDisplay, SmithName, ButlerFamily.Forge,
                "$rov_piece_smithtable_desc", "Coal");
            PieceDensityLimit.Register(SmithTableName, BoneServant.TableSpacing, 1,
                "rov_msg_build_limit_smithtable");
            // Only skeletons and Skadi may build the smith table.
            PieceDensityLimit.RegisterGate(SmithTableName, (player, position) =>
            {
                // The decision rests on the local player's race. The player argument is used only
                // for the refusal message, and when it is null the refusal is silent; position is
                // not read.
                if (SkeletonRace.IsSkeleton() || SkadiRace.IsLocalSkadi())
                {
                    return true;
                }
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
            RegisterTable(CookTableName, CookTableDisplay, CookName, ButlerFamily.Kitchen,
                "$rov_piece_cooktable_desc", "CookedMeat");
            PieceDensityLimit.Register(CookTableName, BoneServant.TableSpacing, 1,
                "rov_msg_build_limit_cooktable");
            // Only Skadi may build the cook table.
            PieceDensityLimit.RegisterGate(CookTableName, (player, position) =>
            {
                // The same shape as the smith gate, except that only the local Skadi check lets
                // the cook table be built.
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

    /// <summary>Clones the unarmed skeleton into a servant: renamed, without
    /// gear or drops, and kept in place.</summary>
    private static bool RegisterServant(string prefabName, string displayName, ButlerFamily family)
    {
        // A null clone logs a warning and returns false, which makes Register skip the matching
        // table.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, ServantSource);
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning("[Butler] Could not clone " + ServantSource +
                "; " + displayName + " is not registered.");
            return false;
        }

        Character character = prefab.GetComponent<Character>();
        if (character != null)
        {
            character.m_name = displayName;
            character.m_health = Health;
            // Putting the clone in the Players faction puts it on the players' side instead of the
            // skeleton's own.
            character.m_faction = Character.Faction.Players;
        }
        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        if (humanoid != null)
        {
            // Strip the skeleton's loadout.
            humanoid.m_defaultItems = new GameObject[] { };
            humanoid.m_randomWeapon = new GameObject[] { };
            humanoid.m_randomArmor = new GameObject[] { };
            humanoid.m_randomShield = new GameObject[] { };
            humanoid.m_randomSets = new Humanoid.ItemSet[] { };
        }
        // No wandering, and no reaction to fire.
        BaseAI ai = prefab.GetComponent<BaseAI>();
        if (ai != null)
        {
            // A zero move range keeps the servant at its spawn point.
            ai.m_randomMoveRange = 0f;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
        }

        // Passing true includes inactive children, so every CharacterDrop on the clone is removed.
        // They are destroyed immediately, before AddPrefab registers the prefab.
        foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
        {
            if (drop != null)
            {
                UnityEngine.Object.DestroyImmediate(drop);
            }
        }

        // The family given to RegisterServant is stored on the AI, and it matches the family
        // handed to the servant's table.
        prefab.AddComponent<SkeletonSentryBehaviour>();
        prefab.AddComponent<BoneServantAI>().m_family = family;

        PrefabManager.Instance.AddPrefab(prefab);
        return true;
    }

    /// <summary>Clones the cartography table into a servant table, built
    /// with the hammer.</summary>
    private static void RegisterTable(string pieceName, string displayName, string servantPrefab,
        ButlerFamily family, string description, string iconSource)
    {
        GameObject table = PrefabManager.Instance.CreateClonedPrefab(pieceName,
            "piece_cartographytable");
        if (table == null)
        {
            Jotunn.Logger.LogWarning("[Butler] Could not clone piece_cartographytable; the" +
                " " + displayName + " is not registered.");
            return;
        }

        // Only the Piece, ZNetView and WearNTear of the clone are kept.
        foreach (MonoBehaviour mb in table.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // The null check also passes over missing script slots. Every other MonoBehaviour, on
            // any child and active or not, is destroyed.
            if (mb == null || mb is Piece || mb is ZNetView || mb is WearNTear)
            {
                continue;
            }
            UnityEngine.Object.DestroyImmediate(mb);
        }

        table.transform.localScale = Vector3.one * TableScale;
        // The table's title and its Switch name both use the display token. The servant's prefab
        // name and family are passed in from Register.
        ServantTableBehaviour behaviour = table.AddComponent<ServantTableBehaviour>();
        behaviour.m_switch = table.AddComponent<Switch>();
        behaviour.m_switch.m_name = displayName;
        behaviour.m_title = displayName;
        behaviour.m_servantPrefab = servantPrefab;
        behaviour.m_family = family;

        // The table uses the first icon of the given item, or else the skeleton trophy's icon, or
        // else null. For example, the smith table takes Coal's icon.
        Sprite icon = BorrowIcon(iconSource) ?? BorrowIcon("TrophySkeleton");
        Piece piece = table.GetComponent<Piece>() ?? table.AddComponent<Piece>();
        // The cloned piece's own station and resources are cleared. The build cost comes from the
        // Requirements in the PieceConfig below, which Recipe supplies.
        piece.m_craftingStation = null;
        piece.m_resources = new Piece.Requirement[0];
        piece.m_name = displayName;
        piece.m_canBeRemoved = true;
        piece.m_groundPiece = false;
        piece.m_groundOnly = false;
        piece.m_icon = icon;

        // The workbench's place effect is copied only when the cached workbench prefab exists and
        // has one; otherwise the clone keeps its own.
        Piece workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
        // Borrow the workbench's place effect.
        if (workbench != null && workbench.m_placeEffect is not null)
        {
            piece.m_placeEffect = workbench.m_placeEffect;
        }

        // The table goes into the hammer's Crafting category, with the same icon that was set on
        // the Piece.
        PieceManager.Instance.AddPiece(new CustomPiece(table, false, new PieceConfig
        {
            Name = displayName,
            Description = description,
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            Icon = icon,
            Requirements = Recipe()
        }));
    }

    /// <summary>Makes both servant tables known to the player.</summary>
    public static void EnsureKnown(Player player)
    {
        if (player == null)
        {
            return;
        }

        // Traverse calls the methods by name. Both pieces are learned first, and then the
        // available pieces list is refreshed once.
        Traverse traverse = Traverse.Create(player);
        LearnPiece(traverse, SmithTableName);
        LearnPiece(traverse, CookTableName);
        traverse.Method("UpdateAvailablePiecesList").GetValue();
    }

    private static void LearnPiece(Traverse player, string pieceName)
    {
        // A piece that was never registered, because its clone failed, is skipped without a
        // message.
        GameObject prefab = PrefabManager.Instance.GetPrefab(pieceName);
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null)
        {
            return;
        }

        player.Method("AddKnownPiece", piece).GetValue();
    }

    /// <summary>The first icon of an item prefab, or null.</summary>
    private static Sprite BorrowIcon(string prefabName)
    {
        // Each link of the chain is checked for null, so a missing prefab, item data or shared
        // data, or an empty icon list, gives null.
        ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
        Sprite[] icons = item != null && item.m_itemData is not null && item.m_itemData.m_shared is not null
            ? item.m_itemData.m_shared.m_icons
            : null;
        return icons is not null && icons.Length > 0 ? icons[0] : null;
    }
}

/// <summary>Teaches the local player the servant tables on spawn.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
public static class BoneServantKnownPatch
{
    public static void Postfix(Player __instance)
    {
        // Only the local player is taught the tables; spawns of other players are ignored.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        BoneServant.EnsureKnown(__instance);
    }
}
