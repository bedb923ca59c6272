/*
 * Holds the static data for faction merchants: a table from string keys to shop definitions, each
 * with a display token, a joke category and a list of prefab names with coin prices. Shop lists
 * are built at type initialization, most of them through WithDefaults, which appends the shared
 * basic goods. Several keys point to the same ShopDefinition instance, so a change to its Items
 * shows for every one of those keys. The sell panel walks a shop's Items in list order to build
 * its rows and pays Price coins per unit sold, while JokeCategory selects the line pool in
 * FactionMerchantJokes. Adding the same key twice to Shops makes the dictionary initializer throw,
 * which fails type initialization.
 */
using System.Collections.Generic;

namespace RacesOfValheim;

// Definizione dei mercanti di ogni fazione
//
// Aggiunta di un prodotto:
//   aggiungi un new CatalogEntry(prefab, prezzo) alla lista Items dello ShopDefinition.
//
// Aggiunta di un mercante per una fazione:
//   - Registrare il creature prefab nel dizionario Shops
public static class FactionMerchantCatalog
{
    /// <summary>
    /// One sellable good. PrefabName is matched against the name of an inventory item's drop
    /// prefab, and Price is the number of coins paid for each unit sold. For example, selling 3
    /// Flint at 5 pays 15 coins.
    /// </summary>
    public class CatalogEntry
    {
        public string PrefabName;
        public int Price;

        public CatalogEntry(string prefabName, int price)
        {
            PrefabName = prefabName;
            Price = price;
        }
    }

    /// <summary>
    /// Describes one merchant's shop. DisplayName holds a localization token. JokeCategory must
    /// match a key in FactionMerchantJokes.Lines, or the merchant speaks no line on close. Items
    /// gives the order of the rows in the sell column.
    /// </summary>
    public class ShopDefinition
    {
        public string DisplayName;
        public string JokeCategory;
        public List<CatalogEntry> Items;
    }

    /// <summary>
    /// Category keys shared by the shops below and by FactionMerchantJokes.Lines. Two shops can use
    /// the same category, as the Fuling and shaman shops do, and then they draw from one pool of
    /// lines.
    /// </summary>
    public const string JokeLegnoFalegname = "LegnoFalegname";
    public const string JokeGoblin = "Goblin";
    public const string JokeTroll = "Troll";
    public const string JokeLupoLicantropo = "LupoLicantropo";
    public const string JokeNano = "Nano";
    public const string JokeStrega = "Strega";
    public const string JokeScheletro = "Scheletro";
    public const string JokeNonMortoZombie = "NonMortoZombie";
    public const string JokeFantasma = "Fantasma";

    // articoli da aggiungere ad ogni shop come base
    private static readonly List<CatalogEntry> DefaultItems = new List<CatalogEntry>
    {
        new CatalogEntry("Wood",     1),
        new CatalogEntry("Stone",    1),
        new CatalogEntry("FineWood", 5),
        new CatalogEntry("Flint",    5),
        new CatalogEntry("RoundLog", 10),
    };

    /// <summary>
    /// Returns a new list that starts with the shop's own entries in their order and then adds each
    /// default whose prefab name is not already listed, so a shop can override a default price. For
    /// example, a list holding Wood at 3 keeps Wood at 3, and only Stone, FineWood, Flint and
    /// RoundLog are appended. The appended entries are the same CatalogEntry objects in every shop.
    /// Static fields initialize in textual order, so DefaultItems must stay declared above the
    /// first shop that calls this method; placed below, it would still be null here.
    /// </summary>
    private static List<CatalogEntry> WithDefaults(List<CatalogEntry> items)
    {
        var merged = new List<CatalogEntry>(items);
        foreach (var defaultEntry in DefaultItems)
        {
            if (!merged.Exists(e => e.PrefabName == defaultEntry.PrefabName))
            {
                merged.Add(defaultEntry);
            }
        }

        return merged;
    }

    // negozi di fazioni
    private static readonly ShopDefinition GreydwarfShop = new ShopDefinition
    {
        DisplayName  = "$enemy_greydwarf",
        JokeCategory = JokeLegnoFalegname,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("Resin",            5),
            new CatalogEntry("GreydwarfEye",     5),
            new CatalogEntry("Dandelion",        5),
            new CatalogEntry("Pukeberries",      5),
            new CatalogEntry("Mushroom",         5),
            new CatalogEntry("Blueberries",      5),
            new CatalogEntry("Thistle",          5),
            new CatalogEntry("Carrot",           5),
            new CatalogEntry("CarrotSeeds",     20),
            new CatalogEntry("AncientSeed",     20),
            new CatalogEntry("RotSeed",        500),
            new CatalogEntry("TrophyGreydwarf", 20),
            new CatalogEntry("TrophyGreydwarfBrute",   350),
            new CatalogEntry("TrophyGreydwarfShaman",  350),
        })
    };

    /// <summary>
    /// Built with WithDefaults like the other shops, so its five basic goods follow the
    /// troll-specific entries in the sell list.
    /// </summary>
    private static readonly ShopDefinition TrollShop = new ShopDefinition
    {
        DisplayName  = "$enemy_troll",
        JokeCategory = JokeTroll,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("TrollHide",       1),
            new CatalogEntry("DeerHide",        2),
            new CatalogEntry("DeerMeat",        2),
            new CatalogEntry("LeatherScraps",   5),
            new CatalogEntry("RawMeat",         5),
            new CatalogEntry("NeckTail",        5),
            new CatalogEntry("TrophyNeck",     20),
            new CatalogEntry("TrophyDeer",     20),
            new CatalogEntry("TrophyBoar",     50),
            new CatalogEntry("TrophyForestTroll", 1500),
        })
    };

    /// <summary>
    /// GoblinShamanShop copies this list, so edits here also reach the shaman shop.
    /// </summary>
    private static readonly ShopDefinition FulingShop = new ShopDefinition
    {
        DisplayName  = "$enemy_goblin",
        JokeCategory = JokeGoblin,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("BlackMetalScrap",       1),
            new CatalogEntry("LoxMeat",               1),
            new CatalogEntry("SerpentScale",          1),
            new CatalogEntry("LoxPelt",               2),

            new CatalogEntry("Flax",                  5),
            new CatalogEntry("Barley",                5),
            new CatalogEntry("Cloudberry",            5),
            new CatalogEntry("Tar",                   5),

            new CatalogEntry("Tuna",                 50),
            new CatalogEntry("CoralCod",             70),
            new CatalogEntry("SerpentMeat",         200),

            new CatalogEntry("GoblinTotem",         350),
            new CatalogEntry("TrophyGoblin",        350),
            new CatalogEntry("TrophyGoblinShaman",  350),
            new CatalogEntry("TrophyLox",           350),
            new CatalogEntry("Pufferfish",          350),

            new CatalogEntry("TrophyGrowth",        800),
            new CatalogEntry("TrophyGoblinBrute",  1500),
            new CatalogEntry("TrophySerpent",      1500),
        })
    };

    /// <summary>
    /// Copies FulingShop.Items, which already holds the defaults, and then adds five extra entries,
    /// so WithDefaults is not called again. The copy holds the same entry objects as the Fuling
    /// shop. Because it reads FulingShop during static initialization, this field must stay
    /// declared below FulingShop; otherwise FulingShop would still be null and the copy would
    /// throw.
    /// </summary>
    private static readonly ShopDefinition GoblinShamanShop = new ShopDefinition
    {
        DisplayName  = "$enemy_goblinshaman",
        JokeCategory = JokeGoblin,
        Items = new List<CatalogEntry>(FulingShop.Items)
        {
            new CatalogEntry("CopperFlax",           20),
            new CatalogEntry("TinFlax",              20),
            new CatalogEntry("IronFlax",             50),
            new CatalogEntry("Stoneberry",           20),
            new CatalogEntry("Flintberry",           20),
        }
    };

    /// <summary>
    /// WolfFang also appears in FenringShop as a separate entry object, so its price can differ
    /// between the two shops.
    /// </summary>
    private static readonly ShopDefinition UlvShop = new ShopDefinition
    {
        DisplayName  = "$enemy_ulv",
        JokeCategory = JokeLupoLicantropo,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("WolfFang",      5),
            new CatalogEntry("WolfMeat",      5),
            new CatalogEntry("WolfPelt",      5),
            new CatalogEntry("Onion",         5),
            new CatalogEntry("FreezeGland",   5),

            new CatalogEntry("OnionSeeds",   20),

            new CatalogEntry("TrophyWolf",      350),
            new CatalogEntry("TrophyUlv",       350),
            new CatalogEntry("TrophyHatchling", 350),
        })
    };

    /// <summary>
    /// Only four own entries; the five defaults follow them.
    /// </summary>
    private static readonly ShopDefinition FenringShop = new ShopDefinition
    {
        DisplayName  = "$enemy_fenring",
        JokeCategory = JokeLupoLicantropo,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("WolfFang",           5),

            new CatalogEntry("Ulvsblod",         500),
            new CatalogEntry("GreaterUlvsblod", 1500),

            new CatalogEntry("TrophyFenring",    350),
        })
    };

    private static readonly ShopDefinition CultistShop = new ShopDefinition
    {
        DisplayName  = "$enemy_fenringcultist",
        JokeCategory = JokeStrega,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("JuteRed",         2),

            new CatalogEntry("GreaterFrostHeart", 1500),

            new CatalogEntry("TrophyCultist",   1500),
        })
    };

    /// <summary>
    /// Its DisplayName uses a token from this program's own rov_ set rather than an enemy_ token.
    /// The shop is shared by all five Dverger keys in Shops.
    /// </summary>
    private static readonly ShopDefinition DvergShop = new ShopDefinition
    {
        DisplayName  = "$rov_merchant_dverg_name",
        JokeCategory = JokeNano,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("BlackMarble",    20),

            new CatalogEntry("Softtissue",    250),
            new CatalogEntry("Sap",           250),

            new CatalogEntry("TrophyDvergr",  1500),
        })
    };

    private static readonly ShopDefinition DraugrShop = new ShopDefinition
    {
        DisplayName  = "$enemy_draugr",
        JokeCategory = JokeNonMortoZombie,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("Entrails",   2),
            new CatalogEntry("Mushroom",   5),
            new CatalogEntry("Thistle",    5),
            new CatalogEntry("Turnip",     5),
            new CatalogEntry("Bloodbag",   5),
            new CatalogEntry("Guck",       1),
            new CatalogEntry("Root",       1),

            new CatalogEntry("TurnipSeeds", 20),

            new CatalogEntry("BloodCore",          500),
            new CatalogEntry("CursedBone",         500),
            new CatalogEntry("GreaterCursedBone", 1500),

            new CatalogEntry("TrophyDraugr",       350),
            new CatalogEntry("TrophyLeech",        350),
            new CatalogEntry("TrophyDraugrElite",  800),
            new CatalogEntry("TrophyAbomination", 1500),
        })
    };

    /// <summary>
    /// Mapped to two keys in Shops, so both of those creatures offer this same list.
    /// </summary>
    private static readonly ShopDefinition SkeletonShop = new ShopDefinition
    {
        DisplayName  = "$enemy_skeleton",     // include anche Skeleton_Poison
        JokeCategory = JokeScheletro,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("BoneFragments",      1),
            new CatalogEntry("Ooze",               2),
            new CatalogEntry("IronScrap",         20),

            new CatalogEntry("TrophySkeleton",          350),
            new CatalogEntry("TrophyBlob",              350),
            new CatalogEntry("TrophySkeletonPoison",    800),

            new CatalogEntry("SoulStone",              50),
            new CatalogEntry("CursedSkull",           500),
            new CatalogEntry("GreaterCursedSkull",   1500),
        })
    };

    private static readonly ShopDefinition GhostShop = new ShopDefinition
    {
        DisplayName  = "$enemy_ghost",
        JokeCategory = JokeFantasma,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("Ectoplasm",    2),

            new CatalogEntry("TrophyGhost",  350),
        })
    };

    /// <summary>
    /// Shares the JokeFantasma pool with GhostShop, but has its own goods.
    /// </summary>
    private static readonly ShopDefinition WraithShop = new ShopDefinition
    {
        DisplayName  = "$enemy_wraith",
        JokeCategory = JokeFantasma,
        Items = WithDefaults(new List<CatalogEntry>
        {
            new CatalogEntry("Chain",        5),

            new CatalogEntry("TrophyWraith", 1500),
        })
    };

    // aggancia i mercanti alle fazioni e assegna i prodotti
    public static readonly Dictionary<string, ShopDefinition> Shops = new Dictionary<string, ShopDefinition>
    {
        // ---------- Faggin ----------
        { "Greydwarf",        GreydwarfShop },
        { "Greydwarf_Elite",  GreydwarfShop },
        { "Greydwarf_Shaman", GreydwarfShop },

        { "Troll",            TrollShop },

        { "Goblin",           FulingShop },
        { "GoblinArcher",     FulingShop },
        { "GoblinBrute",      FulingShop },
        { "GoblinShaman",     GoblinShamanShop },

        // ---------- Loki ----------
        { "Ulv",              UlvShop },
        { "Fenring",          FenringShop },
        { "Fenring_Cultist",  CultistShop },

        // ---------- Odino ----------
        { "Dverger",            DvergShop },
        { "DvergerMageFire",    DvergShop },
        { "DvergerMageIce",     DvergShop },
        { "DvergerMageSupport", DvergShop },
        { "DvergerAshlands",    DvergShop },

        // ---------- Kabur ---------
        { "Draugr",           DraugrShop },
        { "Draugr_Elite",     DraugrShop },
        { "Skeleton",         SkeletonShop },
        { "Skeleton_Poison",  SkeletonShop },
        { "Ghost",            GhostShop },
        { "Wraith",           WraithShop }
    };
}
