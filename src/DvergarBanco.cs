using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// The Dvergar contract board.
///
/// A carved stand, built out of black marble, where a Dvergar commander signs
/// new crewmen onto the books for a fixed coin cost.
/// </summary>
public static class DvergarBanco
{
    public const string PieceName = "DvergarContractBank";
    public const string PieceDisplayName = "$rov_piece_dvergar_contractbank_name";

    public const string RaceId = "Dvergar";

    public const string UpgradeItem = "QueenDrop";

    public const int UpgradeProgressionState = 7;

    public const int MaxTroops = 5;

    /// <summary>
    /// One key for the whole bank so the men march as one, kept apart from every
    /// other follower anywhere.
    /// </summary>
    public const string KeyGroup = "RoV_dvergarGroup";
    public const float LeashRange = 12f;
    public const float WitherSeconds = 60f;
    public const float HomeCheckRange = 25f;

    public const int MaxFollowers = -1;

    /// <summary>
    /// Once a commander has one bank working he does not need a second.
    /// </summary>
    public const int MaxBanksInRange = 1;
    public const float DensityAreaKm2 = 1f;

    // The bank is a shrunken cartography table with a pile of coin on it.
    private const float TableScale = 0.8f;
    private const float PileHeight = 1.05f;
    private const float PileSize = 0.45f;

    // ------------------------------------------------------------------ THE CONTRACTS

    public class Troop
    {
        public string Id;
        public string Display;
        public int Price;
        public bool NeedsUpgrade;
        public string Icon;

        /// <summary>Vanilla prefab name → how many of those to sign on, in draw order.</summary>
        public KeyValuePair<string, int>[] Members;
    }

    /// <summary>
    /// The troops the bank will sell, in the order the menu lists them.
    /// </summary>
    public static readonly Troop[] Troops =
    {
        new Troop
        {
            Id = "escort",
            Display = "$rov_troop_dvergar_escort",
            Price = 400,
            NeedsUpgrade = false,
            Icon = "TrophyDvergr",
            Members = new[]
            {
                new KeyValuePair<string, int>("Dverger", 1),
                new KeyValuePair<string, int>("SeekerBrood", 2),
            },
        },
        new Troop
        {
            Id = "yard_patrol",
            Display = "$rov_troop_dvergar_yard_patrol",
            Price = 700,
            NeedsUpgrade = false,
            Icon = "TrophyDvergr",
            Members = new[]
            {
                new KeyValuePair<string, int>("Dverger", 2),
                new KeyValuePair<string, int>("SeekerBrood", 2),
            },
        },
        new Troop
        {
            Id = "fire_crew",
            Display = "$rov_troop_dvergar_fire_crew",
            Price = 1000,
            NeedsUpgrade = false,
            Icon = "TrophyDvergr",
            Members = new[]
            {
                new KeyValuePair<string, int>("Dverger", 1),
                new KeyValuePair<string, int>("DvergerMageFire", 1),
                new KeyValuePair<string, int>("SeekerBrood", 3),
            },
        },
        new Troop
        {
            Id = "runic_crew",
            Display = "$rov_troop_dvergar_runic_crew",
            Price = 1500,
            NeedsUpgrade = true,
            Icon = "TrophyDvergr",
            Members = new[]
            {
                new KeyValuePair<string, int>("Dverger", 2),
                new KeyValuePair<string, int>("DvergerMageIce", 1),
                new KeyValuePair<string, int>("DvergerMageSupport", 1),
            },
        },
        new Troop
        {
            Id = "ash_guard",
            Display = "$rov_troop_dvergar_ash_guard",
            Price = 2000,
            NeedsUpgrade = true,
            Icon = "TrophySeekerBrute",
            Members = new[]
            {
                new KeyValuePair<string, int>("DvergerAshlands", 2),
                new KeyValuePair<string, int>("DvergerMageSupport", 1),
                new KeyValuePair<string, int>("SeekerBrute", 1),
            },
        },
    };

    /// <summary>Vanilla prefab name → registered Jotunn prefab name of the hired clone.</summary>
    private static readonly Dictionary<string, string> HiredPrefabs = new();

    /// <summary>The clone names, for telling a hired man from a wild one.</summary>
    private static readonly HashSet<string> HiredNames = new();

    /// <summary>A troop by id, or null where the id does not name one.</summary>
    public static Troop Find(string id)
    {
        foreach (Troop troop in Troops)
        {
            if (troop.Id == id)
            {
                return troop;
            }
        }

        return null;
    }

    /// <summary>
    /// What the men cost, after the current trader discount.
    /// </summary>
    public static int PriceFor(Troop troop)
    {
        if (troop == null)
        {
            return 0;
        }

        float discount = Mathf.Clamp01(DvergarProgression.Current.TraderBuyDiscount);
        return Mathf.Max(1, Mathf.RoundToInt(troop.Price * (1f - discount)));
    }

    /// <summary>The Jotunn name a wild band member signs on as, or null.</summary>
    public static string HiredNameFor(string vanillaPrefab)
    {
        return HiredPrefabs.TryGetValue(vanillaPrefab, out string name) ? name : null;
    }

    /// <summary>True for a man signed on by a bank, not one wandering in off a dig.</summary>
    public static bool IsHiredName(string prefabName)
    {
        return !string.IsNullOrEmpty(prefabName) && HiredNames.Contains(prefabName);
    }

    // -------------------------------------------------------------- Registration

    public static void Register()
    {
        // One clone per man the lists ask for, so two squads of the same kind
        // share one prefab instead of each building their own copy.
        HashSet<string> members = new HashSet<string>();
        foreach (Troop troop in Troops)
        {
            foreach (KeyValuePair<string, int> member in troop.Members)
            {
                members.Add(member.Key);
            }
        }

        foreach (string source in members)
        {
            RegisterHired(source);
        }

        RegisterPiece();
        PieceDensityLimit.Register(PieceName, PieceDensityLimit.RadiusForArea(DensityAreaKm2), MaxBanksInRange,
            "rov_msg_build_limit_dvergar_contractbank");
    }

    private static void RegisterHired(string source)
    {
        string name = "DvergarMerc_" + source;
        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);

        if (clone == null)
        {
            Jotunn.Logger.LogWarning($"[Dvergar] Could not clone {source}; that crew member cannot be hired. The rest of its band still signs on without it.");
            return;
        }

        BaseAI ai = clone.GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.m_randomMoveRange = LeashRange;
        }

        // A hired man drops nothing when he falls.
        foreach (CharacterDrop drop in clone.GetComponentsInChildren<CharacterDrop>(true))
        {
            if (drop != null)
            {
                UnityEngine.Object.DestroyImmediate(drop);
            }
        }

        RaisedThrall thrall = clone.AddComponent<RaisedThrall>();
        thrall.m_kind = name;
        thrall.m_commandingRace = RaceId;

        // No follower cap on the thrall itself.
        thrall.m_maxFollowers = MaxFollowers;
        thrall.m_witherSeconds = WitherSeconds;
        thrall.m_homeCheckRange = HomeCheckRange;
        thrall.m_refusalMessage = "$rov_msg_thrall_refusal_dvergar";

        clone.AddComponent<SkeletonSentryBehaviour>();

        PrefabManager.Instance.AddPrefab(clone);
        HiredPrefabs[source] = name;
        HiredNames.Add(name);
    }

    private static void RegisterPiece()
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, "piece_cartographytable");

        if (prefab == null)
        {
            Jotunn.Logger.LogWarning("[Dvergar] Could not clone piece_cartographytable; the contract bank is not registered.");
            return;
        }

        // ---- Not a working table
        //
        // A cloned piece keeps every component its source had. Everything but
        // the Piece, ZNetView and WearNTear goes.
        foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (component == null || component is Piece || component is ZNetView || component is WearNTear)
            {
                continue;
            }

            UnityEngine.Object.DestroyImmediate(component);
        }

        AswidBloodRefinery.StripOffensive(prefab, PieceName);

        prefab.transform.localScale = Vector3.one * TableScale;

        // ---- Switch and trader
        //
        // The switch carries the interaction and the trader the ordering.
        // The trader stays disabled; the bank drives it.
        DvergarBancoBehaviour bank = prefab.AddComponent<DvergarBancoBehaviour>();

        foreach (Switch oldSwitch in prefab.GetComponentsInChildren<Switch>(true))
        {
            if (oldSwitch != null)
            {
                UnityEngine.Object.DestroyImmediate(oldSwitch);
            }
        }

        bank.m_switch = prefab.AddComponent<Switch>();
        bank.m_switch.m_name = PieceDisplayName;

        Trader trader = prefab.GetComponent<Trader>() ?? prefab.AddComponent<Trader>();
        trader.m_name = PieceDisplayName;
        trader.enabled = false;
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

        // ---- The payment
        //
        // The coin pile on the ledger is a visual only; it starts hidden.
        bank.m_coinPile = ModelBorrow.Attach(prefab.transform, "BankCoinPile", "treasure_pile",
            new Vector3(0f, PileHeight, 0f), Quaternion.identity, PileSize, RaceId);
        bank.m_coinPile.SetActive(false);

        // ---- Piece
        Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
        piece.m_craftingStation = null;
        piece.m_resources = Array.Empty<Piece.Requirement>();
        piece.m_name = PieceDisplayName;
        piece.m_canBeRemoved = true;

        piece.m_groundPiece = false;
        piece.m_groundOnly = false;

        piece.m_icon = BorrowIcon("TrophyDvergr");

        // Borrow the workbench's place effect.
        Piece vanilla = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
        if (vanilla != null && vanilla.m_placeEffect != null)
        {
            piece.m_placeEffect = vanilla.m_placeEffect;
        }

        CustomPiece custom = new CustomPiece(prefab, false, new PieceConfig
        {
            Name = PieceDisplayName,
            Description = "$rov_piece_dvergar_contractbank_desc",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            Icon = BorrowIcon("TrophyDvergr"),
            Requirements = new[]
            {
                new RequirementConfig("BlackMarble", 10, 0, true),
                new RequirementConfig("YggdrasilWood", 5, 0, true),
                new RequirementConfig("Sap", 2, 0, true),
                new RequirementConfig("Coins", 100, 0, true),
            },
        });

        PieceManager.Instance.AddPiece(custom);
    }

    /// <summary>
    /// Makes the contract bank a known piece for the player.
    /// </summary>
    public static void EnsureKnown(Player player)
    {
        if (player == null)
        {
            return;
        }

        GameObject prefab = PrefabManager.Instance.GetPrefab(PieceName);
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;

        if (piece == null)
        {
            return;
        }

        Traverse traverse = Traverse.Create(player);
        traverse.Method("AddKnownPiece", new object[] { piece }).GetValue();
        traverse.Method("UpdateAvailablePiecesList").GetValue();
    }

    private static Sprite BorrowIcon(string prefabName)
    {
        ItemDrop drop = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
        Sprite[] icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
            ? drop.m_itemData.m_shared.m_icons
            : null;

        return icons is { Length: > 0 } ? icons[0] : null;
    }
}

/// <summary>
/// Makes the contract bank known to the local player on spawn.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
public static class DvergarBancoKnownPatch
{
    public static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        DvergarBanco.EnsureKnown(__instance);
    }
}

/// <summary>
/// Only a Dvergar can place the contract bank.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player), "PlacePiece", new[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
public static class DvergarBancoRaceLockPatch
{
    public static bool Prefix(Player __instance, Piece __0)
    {
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }

        if (__0 == null)
        {
            return true;
        }

        if (Utils.GetPrefabName(__0.gameObject) != DvergarBanco.PieceName)
        {
            return true;
        }

        if (DvergarRace.IsDvergar())
        {
            return true;
        }

        __instance.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_contract_runic_do_not_sign"));
        return false;
    }
}

/// <summary>
/// A contracted Dvergar crewman and a wild Dvergr are not enemies to each other.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
public static class DvergarMercenaryTrucePatch
{
    public static void Postfix(Character a, Character b, ref bool __result)
    {
        if (!__result)
        {
            return;
        }

        if (a == null || b == null)
        {
            return;
        }

        if (IsTruce(a, b) || IsTruce(b, a))
        {
            __result = false;
        }
    }

    /// <summary>True where a contracted crewman is standing face to face with a wild Dvergr.</summary>
    private static bool IsTruce(Character mercenary, Character other)
    {
        RaisedThrall thrall = mercenary.GetComponent<RaisedThrall>();
        if (thrall == null || thrall.m_commandingRace != DvergarBanco.RaceId)
        {
            return false;
        }

        return WildDvergr.Contains(Utils.GetPrefabName(other.gameObject));
    }

    /// <remarks>
    /// The spawn names of the wild Dvergr; a hired clone carries its own
    /// Jotunn name, which this list does not hold.
    /// </remarks>
    private static readonly HashSet<string> WildDvergr = new HashSet<string>
    {
        "Dverger", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "DvergerAshlands",
    };
}
