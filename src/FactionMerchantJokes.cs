/*
 * Maps each joke category named in FactionMerchantCatalog to ten localization tokens that a
 * merchant may speak when its store window closes. PickJokeLine reads this table by the shop's
 * JokeCategory and picks one token at random. A category missing here makes the merchant say
 * nothing.
 */
using System.Collections.Generic;

namespace RacesOfValheim;

public static class FactionMerchantJokes
{
    /// <summary>
    /// The index initializer assigns rather than adds, so a repeated key would silently replace the
    /// earlier array instead of throwing. An empty array is allowed, because PickJokeLine then
    /// returns null. With ten tokens, Random.Range(0, 10) gives an index from 0 to 9, each equally
    /// likely. New tokens need matching localization entries to read properly.
    /// </summary>
    public static readonly Dictionary<string, string[]> Lines = new Dictionary<string, string[]>
    {
        [FactionMerchantCatalog.JokeScheletro] = new[]
        {
            "$rov_joke_scheletro_01", "$rov_joke_scheletro_02", "$rov_joke_scheletro_03",
            "$rov_joke_scheletro_04", "$rov_joke_scheletro_05", "$rov_joke_scheletro_06",
            "$rov_joke_scheletro_07", "$rov_joke_scheletro_08", "$rov_joke_scheletro_09",
            "$rov_joke_scheletro_10",
        },
        [FactionMerchantCatalog.JokeNonMortoZombie] = new[]
        {
            "$rov_joke_nonmortozombie_01", "$rov_joke_nonmortozombie_02", "$rov_joke_nonmortozombie_03",
            "$rov_joke_nonmortozombie_04", "$rov_joke_nonmortozombie_05", "$rov_joke_nonmortozombie_06",
            "$rov_joke_nonmortozombie_07", "$rov_joke_nonmortozombie_08", "$rov_joke_nonmortozombie_09",
            "$rov_joke_nonmortozombie_10",
        },
        [FactionMerchantCatalog.JokeFantasma] = new[]
        {
            "$rov_joke_fantasma_01", "$rov_joke_fantasma_02", "$rov_joke_fantasma_03",
            "$rov_joke_fantasma_04", "$rov_joke_fantasma_05", "$rov_joke_fantasma_06",
            "$rov_joke_fantasma_07", "$rov_joke_fantasma_08", "$rov_joke_fantasma_09",
            "$rov_joke_fantasma_10",
        },
        [FactionMerchantCatalog.JokeTroll] = new[]
        {
            "$rov_joke_troll_01", "$rov_joke_troll_02", "$rov_joke_troll_03",
            "$rov_joke_troll_04", "$rov_joke_troll_05", "$rov_joke_troll_06",
            "$rov_joke_troll_07", "$rov_joke_troll_08", "$rov_joke_troll_09",
            "$rov_joke_troll_10",
        },
        [FactionMerchantCatalog.JokeNano] = new[]
        {
            "$rov_joke_nano_01", "$rov_joke_nano_02", "$rov_joke_nano_03",
            "$rov_joke_nano_04", "$rov_joke_nano_05", "$rov_joke_nano_06",
            "$rov_joke_nano_07", "$rov_joke_nano_08", "$rov_joke_nano_09",
            "$rov_joke_nano_10",
        },
        [FactionMerchantCatalog.JokeLupoLicantropo] = new[]
        {
            "$rov_joke_lupolicantropo_01", "$rov_joke_lupolicantropo_02", "$rov_joke_lupolicantropo_03",
            "$rov_joke_lupolicantropo_04", "$rov_joke_lupolicantropo_05", "$rov_joke_lupolicantropo_06",
            "$rov_joke_lupolicantropo_07", "$rov_joke_lupolicantropo_08", "$rov_joke_lupolicantropo_09",
            "$rov_joke_lupolicantropo_10",
        },
        [FactionMerchantCatalog.JokeStrega] = new[]
        {
            "$rov_joke_strega_01", "$rov_joke_strega_02", "$rov_joke_strega_03",
            "$rov_joke_strega_04", "$rov_joke_strega_05", "$rov_joke_strega_06",
            "$rov_joke_strega_07", "$rov_joke_strega_08", "$rov_joke_strega_09",
            "$rov_joke_strega_10",
        },
        [FactionMerchantCatalog.JokeLegnoFalegname] = new[]
        {
            "$rov_joke_legnofalegname_01", "$rov_joke_legnofalegname_02", "$rov_joke_legnofalegname_03",
            "$rov_joke_legnofalegname_04", "$rov_joke_legnofalegname_05", "$rov_joke_legnofalegname_06",
            "$rov_joke_legnofalegname_07", "$rov_joke_legnofalegname_08", "$rov_joke_legnofalegname_09",
            "$rov_joke_legnofalegname_10",
        },
        [FactionMerchantCatalog.JokeGoblin] = new[]
        {
            "$rov_joke_goblin_01", "$rov_joke_goblin_02", "$rov_joke_goblin_03",
            "$rov_joke_goblin_04", "$rov_joke_goblin_05", "$rov_joke_goblin_06",
            "$rov_joke_goblin_07", "$rov_joke_goblin_08", "$rov_joke_goblin_09",
            "$rov_joke_goblin_10",
        },
    };
}
