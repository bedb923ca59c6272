/*
 * Binds the five Factions settings and exposes each one through a static accessor that the faction
 * patches read at the moment they need it. Bind has to run before the config file's values take
 * effect. Until then every ConfigEntry field is null and the accessors fall back to fixed
 * defaults.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
  public static class FactionsConfig
  {
    public static ConfigEntry<bool> HostilityEnabled;
    public static ConfigEntry<bool> MerchantsEnabled;
    public static ConfigEntry<float> GrudgeDuration;
    public static ConfigEntry<bool> GrudgeSpreadEnabled;
    public static ConfigEntry<float> GrudgeSpreadRange;
    /// <summary>
    /// Each accessor reads the entry's Value again on every call, so a change made while the game
    /// is running is seen at the next read. While the entry is still null, the accessor returns the
    /// same default that Bind registers: true, true, 60 seconds, true, 20 meters.
    /// </summary>
    public static bool Hostility => HostilityEnabled?.Value ?? true;
    public static bool Merchants => MerchantsEnabled?.Value ?? true;
    public static float GrudgeSeconds => GrudgeDuration?.Value ?? 60f;
    public static bool GrudgeSpreads => GrudgeSpreadEnabled?.Value ?? true;
    public static float GrudgeSpreadMeters => GrudgeSpreadRange?.Value ?? 20f;

    /// <summary>
    /// Assigns every ConfigEntry field from the given ConfigFile, all under the "Factions" section.
    /// Only the description text differs per entry; the key names are what end up in the file.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
      HostilityEnabled = config.Bind("Factions", "Faction truce", true,
        new ConfigDescription(
          "Mobs your race is at peace with leave you alone - they will not open a fight, " +
          "hunt you during events, or smash structures while you are nearby, and raids made only of " +
          "them are not sent at you. Turn this off and every creature treats you exactly as vanilla " +
          "would. " +
          "Covers BOTH halves, because both answer the same BaseAI.IsEnemy and a switch over only one " +
          "of them changes nothing for most races: the faction rules in FactionHostilityPatch, and the " +
          "per-race passives in RaceHostilityManager - Fenrir's wolves, Aswid's progression list, the " +
          "Draugh's undead, the Trenta's Black Forest, the Sverm's invertebrates. Switching this off " +
          "gives those five races up along with the faction truce. " +
          "Hitting a mob still starts a fight: see Faction grudge below, which is what makes that true."));
      // The AcceptableValueRange limits the grudge to 0 to 600 seconds.
      GrudgeDuration = config.Bind("Factions", "Faction grudge", 60f,
        new ConfigDescription(
          "Seconds a creature stays angry at a player of its own faction who hit it. Without this the " +
          "truce is absolute in both directions: MonsterAI.UpdateTarget throws away any target " +
          "BaseAI.IsEnemy calls a non-enemy, so a truced mob could not fight back even after being " +
          "struck - it stood still, or fled because it was hurt and had no enemy it was allowed to have. " +
          "The grudge is per attacker and per creature, on whichever machine runs that creature's AI. " +
          "0 restores the old absolute truce.",
          new AcceptableValueRange<float>(0f, 600f)));
      GrudgeSpreadEnabled = config.Bind("Factions", "Faction grudge spreads", true,
        new ConfigDescription(
          "A struck creature drags the rest of its kind nearby into its grudge against the player who hit it."));
      // Spread range is limited to 0 to 100 meters. With 0, only kin standing at the struck
      // creature's exact position would be inside it.
      GrudgeSpreadRange = config.Bind("Factions", "Faction grudge spread range", 20f,
        new ConfigDescription(
          "Meters around the struck creature within which its kin join the grudge.",
          new AcceptableValueRange<float>(0f, 100f)));
      // This entry has a description and no value range, as a plain bool entry needs none.
      MerchantsEnabled = config.Bind("Factions", "Faction merchants", true,
        new ConfigDescription(
          "Certain mobs of your own faction can be traded with - 'E - Talk' opens a shop where you sell " +
          "them what their kind wants. Turn this off and they are ordinary creatures again. Takes effect " +
          "immediately for the prompt, the trade window and the no-hit protection; the hidden Trader " +
          "component already grafted onto mobs that woke up earlier stays until they unload, but nothing " +
          "will read it."
          ));
    }
  }
}
