/*
 * Builds the per-race compendium page for one player and stores it in that player's known-texts
 * dictionary, which the code reaches through Harmony's Traverse. UpdateCompendiumText first strips
 * every race page that any earlier race may have written. It then reads the player's race string
 * from the networked ZDO and the shared boss-progression state, and hands both to the matching
 * Generate method. Each Generate method assembles localized lines from ModText keys and config
 * values, adding more lines as the state rises, and writes the result under PageKey(race).
 * AppendWarVulture runs last because it reads that freshly written page back and extends it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Static entry point with no instance state; everything it produces lives in the dictionary
    /// owned by the Player passed in.
    /// </summary>
    public static class RaceCompendium
    {
        /// <summary>
        /// The race names here serve only the cleanup loop: each one's page key and "&lt;race&gt;
        /// Secrets" key is removed before a new page is written. The dispatch chain in
        /// UpdateCompendiumText compares its own string literals, so a race added here and not
        /// there is cleared but never regenerated.
        /// </summary>
        private static readonly string[] Races =
        {
            "Aswid", "Fenrir", "Skadi", "Skeleton", "Furling",
            "Trol", "Draugh", "Dvergar", "Trenta", "Sverm"
        };

        /// <summary>
        /// Builds the dictionary key for a race's page, e.g. "Sverm" becomes
        /// "$rov_compendium_sverm_title". The lower-casing means the key does not depend on the
        /// casing of the race string, while the dispatch comparisons further down do.
        /// </summary>
        private static string PageKey(string race)
            => "$rov_compendium_" + race.ToLowerInvariant() + "_title";

        /// <summary>
        /// Regenerates the compendium page for the player's current race and boss-progression
        /// state. Nothing is appended to old text: every page is rebuilt from scratch.
        /// </summary>
        public static void UpdateCompendiumText(Player player)
        {
            // A null player ends the call before any page is touched, so the Generate methods can
            // assume a non-null player (Furling relies on this).
            if (player == null) return;

            // m_knownTexts is read by field name through reflection rather than through a public
            // member. The returned reference is the player's own dictionary, so the removals and
            // writes below act on it directly.
            var knownTexts = Traverse.Create(player).Field("m_knownTexts").GetValue<Dictionary<string, string>>();
            // Without the dictionary there is nowhere to clear or write, so the method stops here.
            if (knownTexts == null) return;

            // clear everything a previous race's window wrote, so a game
            // that has held several races never shows mixed pages
            foreach (string oldRace in Races)
            {
                // Dictionary.Remove returns false instead of throwing when the key is absent, so
                // it is fine to run this for races the player never had.
                knownTexts.Remove(PageKey(oldRace));
                // Besides the current page key, the older "<race> Secrets" key form is dropped, so
                // pages stored under that name also disappear.
                knownTexts.Remove(oldRace + " Secrets");
            }

            // This check runs after the cleanup, so a player whose view is missing or invalid ends
            // up with every race page removed and none written.
            ZNetView netView = player.GetComponent<ZNetView>();
            // GetZDO is only used once IsValid has passed, so the ZDO lookup below has a live
            // object to read.
            if (netView == null || !netView.IsValid()) return;

            // When the ZDO has no race string the result is "Human". That value, like any
            // unrecognized string, matches no branch below, so no page is generated.
            string race = netView.GetZDO().GetString("RacesOfValheim_Race", "Human");
            // One global progression number drives every race. The Generate methods treat it as a
            // threshold: a line gated on state >= N also appears at every higher state.
            int globalState = BossProgressionManager.GetCurrentProgressionState();

            // Exact, case-sensitive string comparisons pick exactly one generator. Furling, Trol
            // and Draugh are the only ones that also receive the player; the rest read
            // configuration and state alone.
            if (race == "Aswid") GenerateAswidText(knownTexts, globalState);
            else if (race == "Fenrir") GenerateFenrirText(knownTexts, globalState);
            else if (race == "Skadi") GenerateSkadiText(knownTexts, globalState);
            else if (race == "Skeleton") GenerateSkeletonText(knownTexts, globalState);
            else if (race == "Furling") GenerateFurlingText(knownTexts, globalState, player);
            else if (race == "Trol") GenerateTrolText(knownTexts, globalState, player);
            else if (race == "Draugh") GenerateDraughText(knownTexts, globalState, player);
            else if (race == "Dvergar") GenerateDvergarText(knownTexts, globalState);
            else if (race == "Trenta") GenerateTrentaText(knownTexts, globalState);
            else if (race == "Sverm") GenerateSvermText(knownTexts, globalState);

            // This must follow the generator call because AppendWarVulture only extends a page
            // that already exists under PageKey(race).
            AppendWarVulture(knownTexts, race);
        }

        /// <summary>
        /// Adds the War Vulture notes to the end of the current race's page, but only when the
        /// config is present, the race is allowed, and a page was written this call or survived the
        /// cleanup.
        /// </summary>
        private static void AppendWarVulture(Dictionary<string, string> knownTexts, string race)
        {
            // Only CruiseSpeed is null-checked. The sprint, recharge and stamina-bar entries read
            // later are used without their own checks.
            if (WarVultureConfig.CruiseSpeed == null) return;

            // Surfaced only where it functions.
            if (!WarVultureConfig.RaceAllowed(race)) return;

            // Looks the page up under the same key the generator used, e.g.
            // "$rov_compendium_fenrir_title" for "Fenrir".
            string key = PageKey(race);
            // A recognized race always has a page after the dispatch. An unrecognized one such as
            // "Human" normally has none, so the method quits without writing.
            if (!knownTexts.TryGetValue(key, out string baseText)) return;

            // The StringBuilder starts from the existing page text, so the vulture lines follow
            // the race's own lines instead of replacing them.
            var notes = new StringBuilder(baseText);
            notes.AppendLine(ModText.Get("rov_compendium_warvulture_war_vulture"));
            notes.AppendLine(ModText.Get("rov_compendium_warvulture_vulture_s_head_kept_stick"));
            // Speeds use "0.#", keeping at most one decimal (e.g. 12.34 becomes "12.3"). The two
            // durations use "0" and are rounded to whole seconds (e.g. 4.6 becomes "5").
            notes.AppendLine(ModText.Get("rov_compendium_warvulture_goes_where_look_goes_as",
                WarVultureConfig.CruiseSpeed.Value.ToString("0.#"),
                WarVultureConfig.SprintSpeed.Value.ToString("0.#"),
                WarVultureConfig.SprintSeconds.Value.ToString("0"),
                WarVultureConfig.RechargeSeconds.Value.ToString("0")));
            // This line is included only when the stamina bar is enabled, so the page matches what
            // the game shows.
            if (WarVultureConfig.ShowStaminaBar.Value) notes.AppendLine(ModText.Get("rov_compendium_warvulture_what_bird_has_left_bar"));

            // The page is overwritten with the extended text. Calling this method twice without
            // regenerating the page would append the notes twice.
            knownTexts[key] = notes.ToString();
        }

        /// <summary>
        /// Writes the Sverm page: trait lines driven by the progression rules for this state, then
        /// a colony section that is a single line below state 3 and the full set of colony
        /// mechanics from state 3 on.
        /// </summary>
        private static void GenerateSvermText(Dictionary<string, string> knownTexts, int state)
        {
            // Every per-state number and flag on this page comes from this one rules object,
            // except the colony section, which reads SvermConfig, SvermConfigManagement,
            // SvermHiveStage and ButlerConfig directly.
            var r = SvermProgression.GetRules(state);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_sverm_sverm_s_colony"));
            builder.AppendLine(ModText.Get("rov_compendium_sverm_chitin_plating_do_not_dress"));
            // A positive FireWeakness picks the text variant that also shows a fire figure. Both
            // values are fractions turned into whole percentages, e.g. a BluntWeakness of 0.25
            // shows "25".
            builder.AppendLine(r.FireWeakness > 0
                ? ModText.Get("rov_compendium_sverm_toxin_immunity_fire", (r.BluntWeakness * 100f).ToString("0"), (r.FireWeakness * 100f).ToString("0"))
                : ModText.Get("rov_compendium_sverm_toxin_immunity_nofire", (r.BluntWeakness * 100f).ToString("0")));
            builder.AppendLine(ModText.Get("rov_compendium_sverm_hive_pheromones_no_invertebrate_will"));
            builder.AppendLine(ModText.Get("rov_compendium_sverm_insect_metabolism_eat_everything_anyone"));
            // A ClawDamagePercent of 1.2, for example, is shown as "120".
            builder.AppendLine(ModText.Get("rov_compendium_sverm_chitin_claws_hands_are_weapon", (r.ClawDamagePercent * 100f).ToString("0")));

            // Each of these trait lines is printed only when its rule flag is set or its value is
            // above zero. A zero value hides the line rather than showing a zero.
            if (r.MetabolicSurge) builder.AppendLine(ModText.Get("rov_compendium_sverm_metabolic_surge_running_jumping_cost"));
            if (r.CarryWeightBonus > 0) builder.AppendLine(
                ModText.Get("rov_compendium_sverm_ventral_pouches_carry_more", r.CarryWeightBonus.ToString("0")));
            if (r.SeedsEdible) builder.AppendLine(ModText.Get("rov_compendium_sverm_grinding_mandibles_seeds_are_food"));
            if (r.SensoryAntennae) builder.AppendLine(
                ModText.Get("rov_compendium_sverm_sensory_antennae_feel_what_lives"));
            if (r.VenomOnHit > 0) builder.AppendLine(
                ModText.Get("rov_compendium_sverm_venom_glands_every_blow_land", r.VenomOnHit.ToString("0.#")));
            if (r.AcidHemolymph > 0) builder.AppendLine(
                ModText.Get("rov_compendium_sverm_acid_hemolymph_whoever_strikes_melee", r.AcidHemolymph.ToString("0.#")));

            // The wings line keys off FallDamageModifier being zero or negative, not off a
            // separate flag.
            if (r.FallDamageModifier <= 0) builder.AppendLine(ModText.Get("rov_compendium_sverm_vestigial_wings_small_wings_no"));
            // The ravager line shows the configured key binding's value, so remapping the key
            // changes the text on the next rebuild.
            if (r.RavagerForm) builder.AppendLine(
                ModText.Get("rov_compendium_sverm_ravager_strain_key_become_seeker", SvermConfigManagement.RavagerKey.Value));

            // Any BodyScale above 1, not one specific size, triggers the larger-body line.
            if (r.BodyScale > 1f) builder.AppendLine(ModText.Get("rov_compendium_sverm_surrenal_glands_stand_tenth_larger"));

            // "0.##" keeps up to two decimals, e.g. a regeneration rate of 0.125 shows "0.13".
            if (r.CarapaceRegenPerSecond > 0)
                builder.AppendLine(ModText.Get("rov_compendium_sverm_carapace_regeneration_knit_yourself_back", r.CarapaceRegenPerSecond.ToString("0.##")));
            if (r.Emberform) builder.AppendLine(ModText.Get("rov_compendium_sverm_annealed_chitin_emberform_eight_tiers"));

            builder.AppendLine(ModText.Get("rov_compendium_sverm_colony"));

            // Below state 3 the colony section is a single line. Every colony mechanic line below
            // is reached only from state 3 on.
            if (state < 3)
            {
                builder.AppendLine(ModText.Get("rov_compendium_sverm_colony_will_not_wake_until"));
            }
            else
            {
                // The nest count is passed as it stands, while the radius is rounded to a whole
                // number.
                builder.AppendLine(ModText.Get("rov_compendium_sverm_brood_mound_hammer_nest_no", SvermConfigManagement.NestMax, SvermConfigManagement.NestRadius.ToString("0")));
                builder.AppendLine(ModText.Get("rov_compendium_sverm_digestion_what_feed_not_yours", SvermConfigManagement.DigestRate.ToString("0.#")));
                // The second value is the literal 6, not a config setting, so only this line
                // changes it.
                builder.AppendLine(ModText.Get("rov_compendium_sverm_brood_eggs_nest_lays_one", SvermConfig.EggInterval.ToString("0"), 6));
                builder.AppendLine(ModText.Get("rov_compendium_sverm_hive_market_hammer_counter_raised", SvermConfigManagement.AuraRadius.ToString("0")));
                // The growth line lists stages 2 to 4, each paired with the price to leave the
                // stage before it, e.g. NameOf(2) goes with PriceToLeave(1).
                builder.AppendLine(ModText.Get("rov_compendium_sverm_growth_each_one_costs_that",
                    SvermHiveStage.NameOf(2), SvermHiveStage.PriceToLeave(1).ToString("0"),
                    SvermHiveStage.NameOf(3), SvermHiveStage.PriceToLeave(2).ToString("0"),
                    SvermHiveStage.NameOf(4), SvermHiveStage.PriceToLeave(3).ToString("0")));

                // One fragment is built per roster entry, in roster order, and each gives the
                // brood's display name, price, required stage name and cap. The combined text
                // becomes one argument to the troops line.
                var troops = new StringBuilder();
                foreach (SvermBrood.Kind kind in SvermBrood.Roster)
                {
                    troops.Append(
                        ModText.Get("rov_compendium_sverm_from_at_most", kind.Display, kind.Price.ToString("0"), SvermHiveStage.NameOf(kind.Stage), kind.Cap));
                }
                builder.AppendLine(ModText.Get("rov_compendium_sverm_troops_they_follow_when_ask", troops));
                // Workers are reported only from state 4 on. At state 3 the "none" variant is used
                // instead.
                string workers = state >= 4
                    ? ModText.Get("rov_compendium_sverm_workers_up_to", SvermConfigManagement.Haulers)
                    : ModText.Get("rov_compendium_sverm_workers_none");

                // Starts with the raw configured item name, which is what the text shows if any
                // step of the lookup below fails.
                string sigil = ButlerConfig.SigilItem.Value;
                // ObjectDB.instance can be null (for example before the object database exists),
                // so the prefab lookup is skipped and the raw name kept.
                GameObject sigilPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(sigil) : null;
                ItemDrop sigilDrop = sigilPrefab != null ? sigilPrefab.GetComponent<ItemDrop>() : null;
                // The name is swapped for its localized display form only when the prefab, its
                // ItemDrop, its shared data and the Localization instance are all present.
                if (sigilDrop != null && sigilDrop.m_itemData?.m_shared != null && Localization.instance != null)
                    sigil = Localization.instance.Localize(sigilDrop.m_itemData.m_shared.m_name);

                builder.AppendLine(ModText.Get("rov_compendium_sverm_seeker_workers_free_always_free", workers, sigil, ButlerConfig.WorkRadius.Value.ToString("0")));
                // The tick price and respawn time are rounded to whole numbers for display.
                builder.AppendLine(ModText.Get("rov_compendium_sverm_blister_tick_buys_slot_forever", SvermConfig.TickPrice.ToString("0"), SvermConfig.TickRespawnSeconds.ToString("0")));
                builder.AppendLine(ModText.Get("rov_compendium_sverm_surrenal_glands_hyperplasia_everything_hatched"));
                // This line reuses the aura radius from the hive-market line, so both lines always
                // show the same radius.
                builder.AppendLine(ModText.Get("rov_compendium_sverm_beehives_raise_vanilla_hives_inside",
                    SvermConfigManagement.AuraRadius.ToString("0"), SvermConfigManagement.Beehives,
                    SvermConfig.HoneyHealing.ToString("0"), SvermConfig.RoyalJellyHealing.ToString("0")));
            }

            // Written even below state 3, so a Sverm player always gets a page, just a shorter
            // one.
            knownTexts[PageKey("Sverm")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Dvergar page. All figures come from DvergarProgression rules for the state,
        /// DvergarConfig constants or the configured key bindings.
        /// </summary>
        private static void GenerateDvergarText(Dictionary<string, string> knownTexts, int state)
        {
            var r = DvergarProgression.GetRules(state);
            // Turns the visual scale into "percent shorter", e.g. a VisualScale of 0.85 gives
            // RoundToInt(15.0) = 15.
            int shrink = Mathf.RoundToInt((1f - DvergarConfig.VisualScale) * 100f);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_dvergar_dvergar_s_craft"));
            builder.AppendLine(ModText.Get("rov_compendium_dvergar_small_stubborn_stand_shorter_than", shrink, r.HealthMalus.ToString("0.#")));
            builder.AppendLine(ModText.Get("rov_compendium_dvergar_runic_spark_runes_blood_earth", r.ElementalDamage.ToString("0.#")));

            // Affinity names are collected first so they can be joined into one comma-separated
            // line, e.g. "Axes, Maces". The line is left out entirely when the list is empty.
            var affinities = new List<string>();
            foreach (DvergarConfig.WeaponAffinity a in r.Affinities) affinities.Add(a.DisplayName);
            if (affinities.Count > 0) builder.AppendLine(
                ModText.Get("rov_compendium_dvergar_weapon_affinity_passive_blows_struck", string.Join(", ", affinities.ToArray())));
            if (r.MiningAffinity) builder.AppendLine(ModText.Get("rov_compendium_dvergar_mining_affinity_passive_pickaxe_answers"));
            // A discount of 0.1 shows as "10". At zero the line is hidden.
            if (r.SmithingDiscount > 0f) builder.AppendLine(
                ModText.Get("rov_compendium_dvergar_smithing_jewelry_passive_waste_nothing", (r.SmithingDiscount * 100f).ToString("0")));
            // The trader line appears if either the buy discount or the sell bonus is positive,
            // and always shows both, so one of them may read "0".
            if (r.TraderBuyDiscount > 0f || r.TraderSellBonus > 0f) builder.AppendLine(
                ModText.Get("rov_compendium_dvergar_kin_traders_passive_haldor_hildir", (r.TraderBuyDiscount * 100f).ToString("0"), (r.TraderSellBonus * 100f).ToString("0")));

            // Both ability lines show the key currently bound in the config alongside cost,
            // duration or multiplier values rounded to whole numbers.
            if (r.RunicPing) builder.AppendLine(
                ModText.Get("rov_compendium_dvergar_runic_ping_key_spend_eitr",
                    DvergarConfigManagement.RunicPingKey.Value, DvergarConfig.RunicPingEitrCost.ToString("0"),
                    DvergarConfig.RunicPingDuration.ToString("0"), DvergarConfig.RunicPingRadius.ToString("0")));
            if (r.RunicOvercharge) builder.AppendLine(
                ModText.Get("rov_compendium_dvergar_runic_overcharge_key_spend_eitr",
                    DvergarConfigManagement.RunicOverchargeKey.Value, DvergarConfig.RunicOverchargeEitrCost.ToString("0"),
                    DvergarConfig.RunicOverchargeMultiplier.ToString("0"), DvergarConfig.RunicOverchargeWindow.ToString("0")));

            // Stored under "$rov_compendium_dvergar_title", where AppendWarVulture can find it.
            knownTexts[PageKey("Dvergar")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Draugh page. Every figure is computed from config before the text is built,
        /// and each boss-state threshold then adds one more line.
        /// </summary>
        private static void GenerateDraughText(Dictionary<string, string> knownTexts, int state, Player player)
        {
            // A damage multiplier becomes the percent of damage removed, e.g. 0.6 gives 40.
            int phys = Mathf.RoundToInt((1f - DraughConfig.PhysicalResistMultiplier.Value) * 100f);
            // A weakness multiplier becomes the percent of extra damage taken, e.g. 1.5 gives 50.
            // The regeneration and stagger-crit values use the same minus-1 conversion.
            int fire = Mathf.RoundToInt((DraughConfig.FireSpiritWeaknessMultiplier.Value - 1f) * 100f);
            int wet = Mathf.RoundToInt((DraughConfig.WetHealthRegenMultiplier.Value - 1f) * 100f);
            int poisonPct = Mathf.RoundToInt(DraughConfig.PoisonOnHitPercent.Value * 100f);
            int poisonDmg = Mathf.RoundToInt(DraughConfig.PoisonSplashDamage.Value);
            int staggerCrit = Mathf.RoundToInt((DraughConfig.StaggerCritMultiplier.Value - 1f) * 100f);
            int auraRadius = Mathf.RoundToInt(DraughConfig.DeathAuraRadius.Value);
            int nwCd = Mathf.RoundToInt(DraughConfig.NorthWindCooldown.Value);
            int nwRadius = Mathf.RoundToInt(DraughConfig.NorthWindRadius.Value);
            int nwDamage = Mathf.RoundToInt(DraughConfig.NorthWindFrostDamage.Value);
            // Converts the cooldown from seconds to whole minutes, e.g. 600 seconds gives 10.
            int zombieCd = Mathf.RoundToInt(DraughConfig.UndyingWillCooldown.Value / 60f);
            // Divides the drain per tick by the tick interval to get drain per second, e.g. 2 per
            // 0.5 s gives 4.
            int zombieDrain = Mathf.RoundToInt(DraughConfig.UndyingWillEitrDrainPerTick.Value / DraughConfig.UndyingWillTickInterval.Value);
            int swarmCount = DraughConfig.SwarmSpawnCount.Value;
            int swarmCd = Mathf.RoundToInt(DraughConfig.SwarmSpawnCooldown.Value);
            int stealHeal = Mathf.RoundToInt(DraughConfig.StealBreathHealPercent.Value * 100f);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_draugh_draugh_s_awakening"));
            builder.AppendLine(ModText.Get("rov_compendium_draugh_born_dead_buried_alive_take", phys, fire));
            // The thresholds build on each other: at state 5, for example, the lines for 2, 3, 4
            // and 5 all appear, while the base line at the top shows at every state.
            if (state >= 2)
                builder.AppendLine(ModText.Get("rov_compendium_draugh_slowly_we_rot_passive_being", wet));
            if (state >= 3)
                builder.AppendLine(ModText.Get("rov_compendium_draugh_rotting_edge_passive_parry_physical", poisonPct, poisonDmg));
            if (state >= 4)
                builder.AppendLine(ModText.Get("rov_compendium_draugh_undead_fortitude_passive_poison_can", staggerCrit, auraRadius));
            if (state >= 5)
                builder.AppendLine(ModText.Get("rov_compendium_draugh_grave_chill_passive_parry_frost", nwDamage, nwRadius, nwCd));
            if (state >= 6)
                builder.AppendLine(ModText.Get("rov_compendium_draugh_zombie_ritual_passive_survival_when", zombieDrain, zombieCd));
            if (state >= 7)
            {
                // The brood lifetime keeps one decimal. The count and cooldown are already whole
                // numbers.
                builder.AppendLine(
                    ModText.Get("rov_compendium_draugh_swarm_terror_retaliation_whenever_are", swarmCount, DraughConfig.SwarmBroodLifetime.Value.ToString("0.#"), swarmCd));
            }
            if (state >= 8)
            {
                builder.AppendLine(ModText.Get("rov_compendium_draugh_steal_their_breath_execution_while", stealHeal));
            }

            knownTexts[PageKey("Draugh")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Trol page: three base lines, one of them showing the fire weakness, then one
        /// fixed line per state from 2 to 8. Apart from the fire figure, no values are passed into
        /// the text.
        /// </summary>
        private static void GenerateTrolText(Dictionary<string, string> knownTexts, int state, Player player)
        {
            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_trol_trol_s_heritage"));
            builder.AppendLine(ModText.Get("rov_compendium_trol_base_passive_are_natively_larger"));
            // A multiplier of 1.25 shows as "25", the extra fire damage taken as a percent.
            builder.AppendLine(ModText.Get("rov_compendium_trol_base_weakness_kindling_fire_finds",
                ((TrolConfig.FireWeaknessMultiplier.Value - 1f) * 100f).ToString("0")));
            builder.AppendLine(ModText.Get("rov_compendium_trol_base_passive_black_forest_kin"));

            // Each threshold adds exactly one line, so the number of state lines grows with the
            // state: at state 8 all seven are present.
            if (state >= 2)
                builder.AppendLine(ModText.Get("rov_compendium_trol_eikthyr_defeated_increased_xp_gain"));
            if (state >= 3)
                builder.AppendLine(ModText.Get("rov_compendium_trol_elder_defeated_unlocked_rock_throwing"));
            if (state >= 4)
                builder.AppendLine(ModText.Get("rov_compendium_trol_bonemass_defeated_size_carry_weight"));
            if (state >= 5)
                builder.AppendLine(ModText.Get("rov_compendium_trol_moder_defeated_unlocked_true_form"));
            if (state >= 6)
                builder.AppendLine(ModText.Get("rov_compendium_trol_yagluth_defeated_size_carry_weight"));
            if (state >= 7)
                builder.AppendLine(ModText.Get("rov_compendium_trol_queen_defeated_unlocked_log_weapon"));
            if (state >= 8)
                builder.AppendLine(ModText.Get("rov_compendium_trol_fader_defeated_wielded_trees_can"));

            knownTexts[PageKey("Trol")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Aswid page. The base stats grow linearly with the state, and ability lines
        /// are added at states 2, 3 and 5 through 8. States 4 and 5 share the same lines except for
        /// what state 5 adds.
        /// </summary>
        private static void GenerateAswidText(Dictionary<string, string> knownTexts, int state)
        {
            // Per-state bonuses are multiplied by the state before rounding, e.g. 2.5 armor per
            // state at state 4 gives 10.
            int armor = Mathf.RoundToInt(AswidConfig.ArmorBonusPerState.Value * state);
            int dmg = Mathf.RoundToInt(AswidConfig.DamageBonusPerState.Value * state);
            // The speed bonus is a fraction per state turned into a percent, e.g. 0.02 at state 4
            // gives RoundToInt(8.0) = 8.
            int spd = Mathf.RoundToInt(AswidConfig.SpeedBonusPerState.Value * state * 100f);
            // Stamina is fixed at 2 per state with no config entry, e.g. 16 at state 8.
            int stam = state * 2;

            int auraDay = Mathf.RoundToInt(AswidConfig.AuraRadiusDay.Value);
            int auraNight = Mathf.RoundToInt(AswidConfig.AuraRadiusNight.Value);
            int auraExec = Mathf.RoundToInt(AswidConfig.AuraExecuteThreshold.Value * 100f);
            int sensesRadius = Mathf.RoundToInt(AswidConfig.SensesRadius.Value);
            // Cooldowns configured in seconds are shown in whole minutes. Durations and lifetimes
            // stay in seconds.
            int eclipseCd = Mathf.RoundToInt(AswidConfig.EclipseCooldown.Value / 60f);
            int eclipseDur = Mathf.RoundToInt(AswidConfig.EclipseDuration.Value);
            int enslaveCd = Mathf.RoundToInt(AswidConfig.EnslaveCooldown.Value / 60f);
            int thrallLife = Mathf.RoundToInt(AswidConfig.ThrallLifetime.Value);
            int surtlingBonus = Mathf.RoundToInt(AswidConfig.SurtlingFormDamageBonus.Value);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_aswid_aswid_s_curse"));
            builder.AppendLine(ModText.Get("rov_compendium_aswid_benedictus_et_afflictus"));
            builder.AppendLine(ModText.Get("rov_compendium_aswid_take_no_fall_damage_physical", armor, dmg, spd, stam, AswidConfig.BloodMagicSkillGainMultiplier.Value.ToString("0.#")));

            builder.AppendLine(ModText.Get("rov_compendium_aswid_vampiric_aura_passive_toggle"));
            builder.AppendLine(ModText.Get("rov_compendium_aswid_always_active_every_form_with", auraDay, auraNight, auraExec));
            // The claw damage figure comes from SvermClaws, the same source the Fenrir page uses,
            // so both races show the same figure at a given state.
            builder.AppendLine(ModText.Get("rov_compendium_aswid_claws_beast_s_grows_blackened", RaceClawsConfig.DurationSeconds.Value.ToString("0"), (SvermClaws.GetDamagePercent(state) * 100f).ToString("0")));

            // Two separate state-2 checks add the bat-form and taming lines one after the other.
            if (state >= 2)
                builder.AppendLine(ModText.Get("rov_compendium_aswid_bat_form_g_key_night"));

            if (state >= 2)
                builder.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_tame_boar"));

            if (state >= 3)
                builder.AppendLine(ModText.Get("rov_compendium_aswid_bat_form_now_answers_by"));

            // State 5 adds five lines at once; from here on each threshold adds a block of lines.
            if (state >= 5)
            {
                builder.AppendLine(ModText.Get("rov_compendium_aswid_freezing_blood_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_gain_permanent_immunity_freezing_status"));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_superhuman_senses_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_sense_every_untamed_creature_within", sensesRadius));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_wolves_join"));
            }

            if (state >= 6)
            {
                builder.AppendLine(ModText.Get("rov_compendium_aswid_eclipse_j_key_day_only"));
                // The cast time keeps one decimal, while the duration and cooldown were already
                // rounded to whole numbers above.
                builder.AppendLine(ModText.Get("rov_compendium_aswid_second_cast_that_forces_night", AswidConfig.EclipseCastTime.Value.ToString("0.#"), eclipseDur, eclipseCd));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_dominate_native_interact_key"));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_target_non_tameable_non_boss", thrallLife, enslaveCd));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_lox_join"));
            }

            if (state >= 7)
            {
                builder.AppendLine(ModText.Get("rov_compendium_aswid_weight_shadows_h_key_toggle"));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_transform_into_elusive_mist_become"));
            }

            if (state >= 8)
            {
                builder.AppendLine(ModText.Get("rov_compendium_aswid_asmund_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_hair_beard_turn_as_dark", surtlingBonus));
                builder.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_asksvin_join"));
            }

            // Stored under the Aswid page key that AppendWarVulture reads back.
            knownTexts[PageKey("Aswid")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Fenrir page: scaled physical stats and claws at every state, form lines from
        /// state 3 to 8, and a closing line that is always present.
        /// </summary>
        private static void GenerateFenrirText(Dictionary<string, string> knownTexts, int state)
        {
            // Speed and jump are fractions per state turned into percents, e.g. 0.03 at state 5
            // gives 15.
            int spd = Mathf.RoundToInt(FenrirConfig.SpeedBonusPerState.Value * state * 100f);
            int jump = Mathf.RoundToInt(FenrirConfig.JumpBonusPerState.Value * state * 100f);
            int armor = Mathf.RoundToInt(FenrirConfig.ArmorBonusPerState.Value * state);
            int dmg = Mathf.RoundToInt(FenrirConfig.DamageBonusPerState.Value * state);
            // The fall modifier is negated to show a reduction as a positive percent, e.g. -0.3
            // gives 30.
            int fallReduction = Mathf.RoundToInt(-FenrirProgression.GetFallDamageModifier(state) * 100f);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_fenrir_curse_pack"));
            builder.AppendLine(ModText.Get("rov_compendium_fenrir_beast_within_physical_stats_scale", armor, dmg, spd, jump, fallReduction));

            builder.AppendLine(ModText.Get("rov_compendium_fenrir_cursed_claws_s_wolf_s", RaceClawsConfig.DurationSeconds.Value.ToString("0"), (SvermClaws.GetDamagePercent(state) * 100f).ToString("0")));

            if (state >= 3)
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_wolf_form_g_key_night"));

            if (state >= 4)
            {
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_wolf_form_now_answers_by"));
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_ulv_form_h_key_night"));
            }

            if (state >= 5)
            {
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_g_now_calls_ulv_form"));
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_fenring_form_h_key_night"));
            }

            if (state >= 6)
            {
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_cultist_form_j_key_night"));
            }

            if (state >= 7)
            {
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_fenring_form_now_answers_by"));
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_cultist_form_s_cooldown_falls"));
            }

            if (state >= 8)
            {
                builder.AppendLine(ModText.Get("rov_compendium_fenrir_cultist_form_now_answers_by"));
            }

            // Appended after all state blocks, so it is always the last line of the page.
            builder.AppendLine(ModText.Get("rov_compendium_fenrir_sunrise_breaks_any_night_bound"));

            knownTexts[PageKey("Fenrir")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Skadi page: ice-affinity lines that grow with the state, then a Crystal Golem
        /// section that switches from a single line to three lines at state 5.
        /// </summary>
        private static void GenerateSkadiText(Dictionary<string, string> knownTexts, int state)
        {
            int stam = state * 2;
            // The bolt damage is linear with no config entry, e.g. state 3 gives 15 + 24 = 39.
            int boltDmg = 15 + (8 * state);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_skadi_secrets_winter"));
            builder.AppendLine(ModText.Get("rov_compendium_skadi_ice_affinity"));
            builder.AppendLine(ModText.Get("rov_compendium_skadi_cold_cannot_touch_frost_answers", stam));

            if (state >= 2)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_cold_spell_middle_mouse"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_hurl_shard_ice_at_whatever", boltDmg));
            }

            if (state >= 3)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_drake_form_g_key"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_take_shape_frost_drake_right"));
            }

            if (state >= 4)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_winter_s_welcome_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_killing_gales_mountains_soften_mere"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_drake_breath_left_mouse"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_drake_form_may_now_spit"));
            }

            if (state >= 5)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_moder_form_h_key"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_become_great_frost_dragon_herself"));
            }

            if (state >= 6)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_heart_winter_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_freezing_can_no_longer_reach"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_improved_cold_spell"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_cold_spell_scatters_into_ten"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_moder_form_now_answers_again"));
            }

            if (state >= 7)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_winter_incarnate_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_frost_cannot_wound_at_all"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_moder_form_may_now_held"));
            }

            if (state >= 8)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_skeleton_dragon_form_j_key"));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_bones_dragon_rise_at_call"));
            }

            builder.AppendLine(ModText.Get("rov_compendium_skadi_crystal_golem"));
            // Below state 5 only one golem line is shown. From state 5 on it is replaced by three
            // lines.
            if (state < 5)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skadi_tear_cold_nothing_wakes_stone"));
            }
            else
            {
                // The values here are literals rather than config reads, so editing them changes
                // only this text.
                builder.AppendLine(ModText.Get("rov_compendium_skadi_cut_one_at_stonecutter_stone", 10));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_bound_stonecutter_that_shaped_may", 20f.ToString("0")));
                builder.AppendLine(ModText.Get("rov_compendium_skadi_one_stonecutter_holds_them_no", 2, 10, 60f.ToString("0")));
            }

            knownTexts[PageKey("Skadi")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Skeleton page. Lifesteal and the summon cap come from the SkeletonProgression
        /// rules for the state, and each state from 2 to 8 adds a headed pair of lines.
        /// </summary>
        private static void GenerateSkeletonText(Dictionary<string, string> knownTexts, int state)
        {
            var rules = SkeletonProgression.GetRules(state);
            float hpBonus = SkeletonProgression.GetMaxHealthBonus(state);
            // A LifestealPercent of 0.15, for example, shows as 15.
            int lifesteal = Mathf.RoundToInt(rules.LifestealPercent * 100f);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_skeleton_secrets_crypt"));
            // A state of 1 or less gets the opening variant. Higher states show the state number
            // and the boss token that BossProgressionManager gives for that state.
            builder.AppendLine(state <= 1
                ? ModText.Get("rov_compendium_skeleton_stand_at_first_eight_standings")
                : ModText.Get("rov_compendium_skeleton_stand_at_eight_standings_earned", state, BossProgressionManager.GetBossTokenForState(state)));
            builder.AppendLine(ModText.Get("rov_compendium_skeleton_undead_diet"));
            // The health bonus is shown as a whole number.
            builder.AppendLine(ModText.Get("rov_compendium_skeleton_no_hunger_moves_no_meal", hpBonus.ToString("0")));

            builder.AppendLine(ModText.Get("rov_compendium_skeleton_bones_blades"));
            builder.AppendLine(ModText.Get("rov_compendium_skeleton_blades_points_find_little_cut"));

            if (state >= 2)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_green_rot"));
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_poison_has_nothing_left_poison", lifesteal));
            }

            if (state >= 3)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_first_blow"));
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_first_strike_out_dark_staggers"));
            }

            if (state >= 4)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_rotten_touch"));
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_what_strike_sicken_every_blow"));
            }

            if (state >= 5)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_bones_alight"));
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_frame_remade_harder_cast_fire"));
            }

            if (state >= 6)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_risen_again"));
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_killing_blow_no_longer_ends"));
            }

            if (state >= 7)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_crypt_answers"));
                // The summon cap appears again in the state-8 line, so both lines always show the
                // same count.
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_every_enemy_put_down_rises", rules.MaxSummons));
            }

            if (state >= 8)
            {
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_host_own"));
                builder.AppendLine(ModText.Get("rov_compendium_skeleton_dead_now_follow_harm_deal", rules.MaxSummons, lifesteal));
            }

            knownTexts[PageKey("Skeleton")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Furling page. The player is needed only to pick gendered titles for the state
        /// 5 to 7 passives, and the rest is built from FurlingConfig.
        /// </summary>
        private static void GenerateFurlingText(Dictionary<string, string> knownTexts, int state, Player player)
        {
            int runSpeed = Mathf.RoundToInt(FurlingConfig.RunSpeedBonus.Value * 100f);
            // The skill XP multiplier is rounded to a whole number, so 1.5 would show as 2.
            int xpMult = Mathf.RoundToInt(FurlingConfig.WeaponSkillXPMultiplier.Value);
            int noiseRange = Mathf.RoundToInt(FurlingConfig.StealthNoiseRangeThreshold.Value);
            // A resist multiplier of 0.7 becomes 30, the percent of damage removed. The poison
            // figure uses the same conversion.
            int fireResist = Mathf.RoundToInt((1f - FurlingConfig.WickermanFireResistMultiplier.Value) * 100f);
            int poisonResist = Mathf.RoundToInt((1f - FurlingConfig.PoisonResistMultiplier.Value) * 100f);
            int fireArrowMin = Mathf.RoundToInt(FurlingConfig.FireArrowMinDamage.Value);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_furling_secrets_hoard"));
            builder.AppendLine(ModText.Get("rov_compendium_furling_combat_mastery"));
            builder.AppendLine(ModText.Get("rov_compendium_furling_all_weapon_combat_skills_gain", xpMult, runSpeed));

            if (state >= 2)
            {
                builder.AppendLine(ModText.Get("rov_compendium_furling_master_shadows_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_furling_footsteps_small_movements_no_longer", noiseRange));
            }

            if (state >= 3)
            {
                builder.AppendLine(ModText.Get("rov_compendium_furling_wickerman_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_furling_take_less_fire_damage_less", fireResist, poisonResist, fireArrowMin));
            }

            if (state >= 4)
            {
                builder.AppendLine(ModText.Get("rov_compendium_furling_dance_dead_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_furling_every_mead_potion_wine_bomb"));
            }

            if (state >= 5)
            {
                // Reads the model index through reflection on the VisEquipment component. An index
                // of 1 picks the female title and any other value the male one. These titles are
                // hard-coded strings, not looked up through ModText.
                string title = Traverse.Create(player.GetComponent<VisEquipment>()).Field<int>("m_modelIndex").Value == 1
                    ? "The Woman on the Silver Mountain"
                    : "The Man on the Silver Mountain";
                builder.AppendLine(ModText.Get("rov_compendium_furling_passive", title));
                builder.AppendLine(ModText.Get("rov_compendium_furling_whenever_normal_enemy_dies_within"));
            }

            if (state >= 6)
            {
                // The model index is read again in each block rather than cached, so all three
                // titles follow the same model.
                string title = Traverse.Create(player.GetComponent<VisEquipment>()).Field<int>("m_modelIndex").Value == 1
                    ? "The King is Dead, Hail to the Queen"
                    : "The King is Dead, Hail to the King";
                builder.AppendLine(ModText.Get("rov_compendium_furling_passive_2", title));
                builder.AppendLine(ModText.Get("rov_compendium_furling_while_are_plains_biome_x"));
            }

            if (state >= 7)
            {
                string title = Traverse.Create(player.GetComponent<VisEquipment>()).Field<int>("m_modelIndex").Value == 1
                    ? "In the Mist She Was Standing"
                    : "In the Mist He Was Standing";
                builder.AppendLine(ModText.Get("rov_compendium_furling_passive_3", title));
                builder.AppendLine(ModText.Get("rov_compendium_furling_blue_foods_those_that_restore"));
            }

            if (state >= 8)
            {
                builder.AppendLine(ModText.Get("rov_compendium_furling_through_fire_flames_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_furling_are_permanently_wreathed_flames_are"));
            }

            knownTexts[PageKey("Furling")] = builder.ToString();
        }

        /// <summary>
        /// Writes the Trenta page. All figures are computed from config before the text is built,
        /// and each state from 2 to 8 adds a headed pair of lines.
        /// </summary>
        private static void GenerateTrentaText(Dictionary<string, string> knownTexts, int state)
        {
            int stillness = Mathf.RoundToInt(TrentaConfig.PhotosynthesisStillnessSeconds);
            int healSeconds = TrentaConfig.PhotosynthesisHealSeconds;
            int healPercent = Mathf.RoundToInt(TrentaConfig.PhotosynthesisHealPercentPerSecond * 100f);
            // The rest time grows by one per-boss step for each state above 1, e.g. base 10, 5 per
            // boss, state 3 gives 10 + 5 × 2 = 20.
            int restMinutes = Mathf.RoundToInt(TrentaConfig.PhotosynthesisRestBaseMinutes + TrentaConfig.PhotosynthesisRestMinutesPerBoss * (state - 1));
            int foodMult = Mathf.RoundToInt(TrentaConfig.FoodDurationMultiplier);
            int rainRadius = Mathf.RoundToInt(TrentaConfig.PurpleRainRadius);
            int rainHeal = Mathf.RoundToInt(TrentaConfig.PurpleRainHealAmount);
            int rainPoison = Mathf.RoundToInt(TrentaConfig.PurpleRainPoisonDamage);
            // Both Purple Rain cooldowns come from configurable entries, and both appear in the
            // state-3 line.
            int rainCd = Mathf.RoundToInt(TrentaConfigManagement.PurpleRainCooldown.Value);
            int muspellRainCd = Mathf.RoundToInt(TrentaConfigManagement.MuspellPurpleRainCooldown.Value);
            int lastStandArmor = Mathf.RoundToInt(TrentaConfig.LastStandMaxArmorBonus * 100f);
            int thorns = Mathf.RoundToInt(TrentaConfig.ThornsReflectPercent * 100f);
            // The portal cooldown is converted from seconds to whole minutes. The portal lifetime
            // stays in seconds.
            int portalCd = Mathf.RoundToInt(TrentaConfig.PortalCooldown / 60f);
            int portalLife = Mathf.RoundToInt(TrentaConfig.PortalLifetime);
            int hornetDamage = Mathf.RoundToInt(TrentaConfig.HornetsNestDamagePerTick);
            int hornetTick = Mathf.RoundToInt(TrentaConfig.HornetsNestTickInterval);
            int hornetRadius = Mathf.RoundToInt(TrentaConfig.HornetsNestEngageRadius);
            int stompDamage = Mathf.RoundToInt(TrentaConfig.MuspellStompDamage);
            int spikeDamage = Mathf.RoundToInt(TrentaConfig.MuspellSpikeDamage);

            var builder = new StringBuilder();
            builder.AppendLine(ModText.Get("rov_compendium_trenta_secrets_heartwood"));
            builder.AppendLine(ModText.Get("rov_compendium_trenta_heartwood"));
            builder.AppendLine(ModText.Get("rov_compendium_trenta_sap_heartwood_conduct_lightning_turn", foodMult));
            builder.AppendLine(ModText.Get("rov_compendium_trenta_photosynthesis"));
            builder.AppendLine(ModText.Get("rov_compendium_trenta_stand_still_daylight_roof_over", stillness, healSeconds, healPercent, restMinutes));

            if (state >= 2)
            {
                builder.AppendLine(ModText.Get("rov_compendium_trenta_awakened_seeds_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_every_seed_cone_acorn_self"));
            }

            if (state >= 3)
            {
                builder.AppendLine(ModText.Get("rov_compendium_trenta_purple_rain_g_key"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_spray_toxic_pollen_bursts_out", rainRadius, rainHeal, rainPoison, rainCd, muspellRainCd));
            }

            if (state >= 4)
            {
                builder.AppendLine(ModText.Get("rov_compendium_trenta_deep_roots_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_swamp_has_nothing_left_spoil"));
            }

            if (state >= 5)
            {
                builder.AppendLine(ModText.Get("rov_compendium_trenta_last_stand_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_closer_come_falling_harder_bark", lastStandArmor));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_thorns_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_every_hit_take_returns_its", thorns));
            }

            if (state >= 6)
            {
                builder.AppendLine(ModText.Get("rov_compendium_trenta_homecoming_portal_h_key"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_open_linked_pair_portals_one", portalLife, portalCd));
            }

            if (state >= 7)
            {
                builder.AppendLine(ModText.Get("rov_compendium_trenta_hornet_s_nest_passive"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_swarm_hornets_has_made_its", hornetRadius, hornetDamage, hornetTick));
            }

            if (state >= 8)
            {
                builder.AppendLine(ModText.Get("rov_compendium_trenta_muspell_j_key_toggle"));
                builder.AppendLine(ModText.Get("rov_compendium_trenta_take_shape_young_elder_root", stompDamage, spikeDamage));
            }

            // Stored under the Trenta page key, completing the set of pages the dispatch chain can
            // write.
            knownTexts[PageKey("Trenta")] = builder.ToString();
        }
    }
}
