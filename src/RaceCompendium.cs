/*
 * Rebuilds the in-game lore page for the player's race from live settings and boss progress,
 * writing straight into the player's known-text dictionary. UpdateCompendiumText is the only entry
 * point. It removes every race's entries, reads the race name from the player's ZDO and the
 * progression state, then hands the dictionary to one per-race generator. Each generator builds a
 * fresh text from ModText.Get lookups, adds more lines as the state rises, and stores the result
 * under PageKey of its race. AppendWarVulture runs last and extends the page just written, so it
 * must follow the generator in the same call.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Holds no state of its own, and every call recomputes the page from current config values.
    /// Calling UpdateCompendiumText again after a setting or progress change is therefore what
    /// keeps the page current.
    /// </summary>
    public static class RaceCompendium
    {
        /// <summary>
        /// These names drive the clearing loop and must match the race strings stored in the ZDO
        /// and passed to PageKey. A race missing from this list would keep a stale page after the
        /// player changes race.
        /// </summary>
        private static readonly string[] Races = { "Aswid", "Fenrir", "Skadi", "Skeleton", "Furling", "Trol", "Draugh", "Dvergar", "Trenta", "Sverm", "Alfar" };

        // A label's title key follows the shared compendium_<race> pattern,
        // lower-cased (Aswid→aswid, Skadi→skadi, Fenrir→fenrir, Furling→furling).
        private static string PageKey(string race)
        {
            // For example, "Skeleton" yields "$rov_compendium_skeleton_title", and
            // ToLowerInvariant keeps the key the same under any machine culture. The clearing
            // loop, every generator and AppendWarVulture all build keys here, so they always agree
            // on the key.
            return "$rov_compendium_" + race.ToLowerInvariant() + "_title";
        }

        // Clears any existing race text, then re-applies it for the player's current race state.
        public static void UpdateCompendiumText(Player player)
        {
            if (player == null) return;
            // Harmony's Traverse reads Player's private m_knownTexts field. The dictionary
            // returned is the player's own instance, so the removals and assignments below change
            // the player's known texts directly. If the field can't be read, nothing is touched.
            var knownTextsDict = Traverse.Create(player).Field("m_knownTexts").GetValue<Dictionary<string, string>>();
            if (knownTextsDict == null) return;

            // Every race's page is removed before the current one is written, so after a race
            // change only the new race's page remains; each generator only ever adds its own key.
            // Remove on a missing key just returns false, so the first run is harmless.
            foreach (string race in Races)
            {
                knownTextsDict.Remove(PageKey(race));
                // Entries keyed by the race name plus " Secrets" are removed as well, so nothing
                // under that name is left beside the title-keyed page.
                knownTextsDict.Remove(race + " Secrets");
            }

            ZNetView nview = player.GetComponent<ZNetView>();
            // The clearing above has already happened, so a player without a valid network view is
            // left with no race page at all until a later call succeeds.
            if (nview == null || !nview.IsValid()) return;

            // "Human" is the fallback when no race was stored. Neither it nor any other name
            // unmatched below runs a generator, and AppendWarVulture then adds text only if a page
            // already exists under that name's key.
            string race_name = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
            // Every generator receives this state, and thresholds from 2 to 8 gate their lines.
            // The Trol keys tie 2 to Eikthyr and each step up to 8 to the next boss, ending with
            // Fader.
            int state = BossProgressionManager.GetCurrentProgressionState();
            // The comparison is exact and case-sensitive, so the stored race string must match
            // these literals. Only Furling, Trol and Draugh also receive the player.
            if (race_name == "Aswid")
            {
                GenerateAswidText(knownTextsDict, state);
            }
            else if (race_name == "Fenrir")
            {
                GenerateFenrirText(knownTextsDict, state);
            }
            else if (race_name == "Skadi")
            {
                GenerateSkadiText(knownTextsDict, state);
            }
            else if (race_name == "Skeleton")
            {
                GenerateSkeletonText(knownTextsDict, state);
            }
            else if (race_name == "Furling")
            {
                GenerateFurlingText(knownTextsDict, state, player);
            }
            else if (race_name == "Trol")
            {
                GenerateTrolText(knownTextsDict, state, player);
            }
            else if (race_name == "Draugh")
            {
                GenerateDraughText(knownTextsDict, state, player);
            }
            else if (race_name == "Dvergar")
            {
                GenerateDvergarText(knownTextsDict, state);
            }
            else if (race_name == "Trenta")
            {
                GenerateTrentaText(knownTextsDict, state);
            }
            else if (race_name == "Sverm")
            {
                GenerateSvermText(knownTextsDict, state);
            }
            else if (race_name == "Alfar")
            {
                GenerateAlfarText(knownTextsDict, state);
            }

            // This runs after the generator so the bird's lines land beneath the freshly built
            // lore. The page was just rebuilt from scratch, so repeated calls don't stack
            // duplicate bird sections on a listed race's page.
            AppendWarVulture(knownTextsDict, race_name);
        }

        // Appends the War Vulture's stats to the race's own compendium page, beneath its lore.
        // Nothing is added while the config is unbound, when the race isn't allowed the bird,
        // or when the race has no page.
        private static void AppendWarVulture(Dictionary<string, string> knownTexts, string race)
        {
            // Only CruiseSpeed is checked; the other WarVultureConfig entries read below are used
            // on the assumption that they are bound together with it.
            if (WarVultureConfig.CruiseSpeed == null) return;              // config not yet bound
            // Which races may have the bird is decided in WarVultureConfig. A race that may not
            // have it keeps its page exactly as the generator wrote it.
            if (!WarVultureConfig.RaceAllowed(race)) return;

            string key = PageKey(race);
            if (!knownTexts.TryGetValue(key, out string current)) return;  // the race's page isn't there

            // Beneath the race's text.
            var sb = new StringBuilder(current);
            // The builder is seeded with the existing text, so the bird header follows the lore
            // directly. Every generator ends with AppendLine, so this header starts on a fresh
            // line.
            sb.AppendLine(ModText.Get("rov_compendium_warvulture_war_vulture"));
            sb.AppendLine(ModText.Get("rov_compendium_warvulture_vulture_s_head_kept_stick"));
            // Speeds keep one optional decimal with "0.#": 12 shows as "12" and 12.46 as "12.5".
            // Sprint and recharge durations are rounded to whole seconds, so 7.6 shows as "8". The
            // four values fill the format slots in this order.
            sb.AppendLine(ModText.Get("rov_compendium_warvulture_goes_where_look_goes_as", WarVultureConfig.CruiseSpeed.Value.ToString("0.#"), WarVultureConfig.SprintSpeed.Value.ToString("0.#"), WarVultureConfig.SprintSeconds.Value.ToString("0"), WarVultureConfig.RechargeSeconds.Value.ToString("0")));
            // The stamina-bar line appears only when that bar is switched on, so the page
            // describes only what the player will actually see.
            if (WarVultureConfig.ShowStaminaBar.Value)
                sb.AppendLine(ModText.Get("rov_compendium_warvulture_what_bird_has_left_bar"));

            // The extended text replaces the page under the same key, which TryGetValue has
            // already shown to exist.
            knownTexts[key] = sb.ToString();
        }

        /// <summary>
        /// Fixed traits come first, then powers gated by state, then the Nexus section, which shows
        /// at every state. No rules object is read here; every number comes straight from
        /// AlfarConfig, AlfarPowerConfig and AlfarNexusConfig.
        /// </summary>
        private static void GenerateAlfarText(Dictionary<string, string> knownTexts, int state)
        {
            // F0 rounds to a whole number and F1 keeps at most one decimal, so 2.46 gives "2" and
            // "2.5" respectively.
            string F0(float v) => v.ToString("0");
            string F1(float v) => v.ToString("0.#");
            // Only the shortcut's main key is shown, so modifier keys bound with it don't appear
            // in the text.
            string Key(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry)
                => entry.Value.MainKey.ToString();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_alfar_the_alfar_light"));
            // ShieldRate is a fraction shown as a percent: 0.25 becomes "25". The conductive
            // multiplier keeps one decimal.
            sb.AppendLine(ModText.Get("rov_compendium_alfar_eitr_shield", F0(AlfarConfig.ShieldRate.Value * 100f), F1(AlfarConfig.ConductiveMultiplier.Value)));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_diet"));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_soft_fall"));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_levitation", F1(AlfarPowerConfig.LevitationCostPerSecond.Value)));
            // The base Heimkall duration and the durations used after Yagluth and after Fader are
            // listed side by side, followed by the invulnerable seconds.
            sb.AppendLine(ModText.Get("rov_compendium_alfar_heimkall", F0(AlfarConfig.HeimkallMinutes.Value), F0(AlfarConfig.HeimkallMinutesAfterYagluth.Value), F0(AlfarConfig.HeimkallMinutesAfterFader.Value), F0(AlfarConfig.HeimkallInvulnerableSeconds.Value)));

            // Powers appear as progression advances.
            sb.AppendLine(ModText.Get("rov_compendium_alfar_powers"));
            // Skrid and Grafvaettir both unlock at state 2, each under its own test. The later
            // powers open one per state from 3 to 8.
            if (state >= 2)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_skrid", Key(AlfarPowerConfig.SkridKey), F0(AlfarPowerConfig.SkridDistance.Value), F0(AlfarPowerConfig.SkridCooldown.Value)));
            // GrafStone and GrafFlint are passed as their raw config values, without the F0 or F1
            // formatting used for the times.
            if (state >= 2)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_grafvaettir", Key(AlfarPowerConfig.GrafvaettirKey), F0(AlfarPowerConfig.GrafSeconds.Value), AlfarPowerConfig.GrafStone.Value, AlfarPowerConfig.GrafFlint.Value, F0(AlfarPowerConfig.GrafCooldown.Value)));
            if (state >= 3)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_utsog", F0(AlfarPowerConfig.UtsogPercent.Value)));
            if (state >= 4)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_kall", Key(AlfarPowerConfig.KallKey), F0(AlfarPowerConfig.KallRadius.Value), F0(AlfarPowerConfig.KallCooldown.Value)));
            if (state >= 5)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_ljosstorm", Key(AlfarPowerConfig.LjosstormKey), F0(AlfarPowerConfig.StormRadius.Value), F0(AlfarPowerConfig.StormSeconds.Value), F0(AlfarPowerConfig.StormCooldown.Value)));
            if (state >= 6)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_geisli", Key(AlfarPowerConfig.GeisliKey), F0(AlfarPowerConfig.BeamRange.Value), F0(AlfarPowerConfig.BeamMaxSeconds.Value)));
            if (state >= 7)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_kyrr", Key(AlfarPowerConfig.KyrrKey), F0(AlfarPowerConfig.StasisSeconds.Value), F0(AlfarPowerConfig.StasisBossSeconds.Value)));
            // ArchonThreshold is a fraction turned into a percent, so 0.3 gives "30".
            if (state >= 8)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_sameining", Key(AlfarPowerConfig.SameiningKey), F0(AlfarPowerConfig.ArchonThreshold.Value * 100f), F0(AlfarPowerConfig.ArchonSeconds.Value)));
            // The more-to-come line shows until state 8, the last power, and disappears once every
            // power is listed.
            if (state < 8)
                sb.AppendLine(ModText.Get("rov_compendium_alfar_more_to_come"));

            // The Nexus block has no state test, so its numbers appear from the very first state.
            sb.AppendLine(ModText.Get("rov_compendium_alfar_nexus_title"));
            // The radius is shown whole and the density per square kilometre keeps one decimal.
            // The bronze cost and the caps in the following lines are passed as raw config values.
            sb.AppendLine(ModText.Get("rov_compendium_alfar_nexus", F0(AlfarNexusConfig.NexusRadius.Value), F1(AlfarNexusConfig.NexusDensityKm2.Value), AlfarNexusConfig.NexusBronze.Value));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_drones", AlfarNexusConfig.DroneCap.Value, AlfarNexusConfig.DroneBronze.Value));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_constructs", AlfarNexusConfig.NeistCap.Value, AlfarNexusConfig.EldingCap.Value, AlfarNexusConfig.SteinCap.Value));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_crystals", AlfarNexusConfig.CrystalCap.Value, AlfarNexusConfig.UpgradeCrystals.Value));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_ljosgard"));
            sb.AppendLine(ModText.Get("rov_compendium_alfar_towers"));

            knownTexts[PageKey("Alfar")] = sb.ToString();
        }

        /// <summary>
        /// Every trait line comes from the SvermRules for this state, so the page follows whatever
        /// SvermProgression unlocks rather than fixed thresholds. Only the Colony section applies a
        /// state test of its own.
        /// </summary>
        private static void GenerateSvermText(Dictionary<string, string> knownTexts, int state)
        {
            SvermProgression.SvermRules rules = SvermProgression.GetRules(state);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_sverm_sverm_s_colony"));
            sb.AppendLine(ModText.Get("rov_compendium_sverm_chitin_plating_do_not_dress"));
            // There are two wordings. With a fire weakness, both percents are shown; otherwise
            // only the blunt one is. For example, BluntWeakness 0.3 and FireWeakness 0.2 give "30"
            // and "20", while FireWeakness 0 picks the nofire line.
            sb.AppendLine(rules.FireWeakness > 0f
                ? ModText.Get("rov_compendium_sverm_toxin_immunity_fire", (rules.BluntWeakness * 100f).ToString("0"), (rules.FireWeakness * 100f).ToString("0"))
                : ModText.Get("rov_compendium_sverm_toxin_immunity_nofire", (rules.BluntWeakness * 100f).ToString("0")));
            sb.AppendLine(ModText.Get("rov_compendium_sverm_hive_pheromones_no_invertebrate_will"));
            sb.AppendLine(ModText.Get("rov_compendium_sverm_insect_metabolism_eat_everything_anyone"));
            // Claw damage is a fraction shown as a percent, so 1.5 becomes "150".
            sb.AppendLine(ModText.Get("rov_compendium_sverm_chitin_claws_hands_are_weapon", (rules.ClawDamagePercent * 100f).ToString("0")));
            // Each trait from here on appears only once its rule flag is on or its value is above
            // zero, so early states show a short list.
            if (rules.MetabolicSurge)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_metabolic_surge_running_jumping_cost"));
            if (rules.CarryWeightBonus > 0f)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_ventral_pouches_carry_more", rules.CarryWeightBonus.ToString("0")));
            if (rules.SeedsEdible)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_grinding_mandibles_seeds_are_food"));
            if (rules.SensoryAntennae)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_sensory_antennae_feel_what_lives"));
            if (rules.VenomOnHit > 0f)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_venom_glands_every_blow_land", rules.VenomOnHit.ToString("0.#")));
            if (rules.AcidHemolymph > 0f)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_acid_hemolymph_whoever_strikes_melee", rules.AcidHemolymph.ToString("0.#")));
            // A fall damage modifier of zero or below is what brings in the wings line.
            if (rules.FallDamageModifier <= 0f)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_vestigial_wings_small_wings_no"));
            if (rules.RavagerForm)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_ravager_strain_key_become_seeker", SvermConfigManagement.RavagerKey.Value));
            // Any body scale above 1 adds this line, and its text takes no value from BodyScale.
            if (rules.BodyScale > 1f)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_surrenal_glands_stand_tenth_larger"));
            // Regeneration keeps up to two decimals because per-second rates can be small: 0.25
            // shows as "0.25" and 0.5 as "0.5".
            if (rules.CarapaceRegenPerSecond > 0f)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_carapace_regeneration_knit_yourself_back", rules.CarapaceRegenPerSecond.ToString("0.##")));
            if (rules.Emberform)
                sb.AppendLine(ModText.Get("rov_compendium_sverm_annealed_chitin_emberform_eight_tiers"));

            // The Colony. Before it unlocks, the page says so plainly instead of listing numbers.
            sb.AppendLine(ModText.Get("rov_compendium_sverm_colony"));
            // Below state 3 the colony is inactive, so a single line says so and no colony numbers
            // appear.
            if (state < 3)
            {
                sb.AppendLine(ModText.Get("rov_compendium_sverm_colony_will_not_wake_until"));
            }
            else
            {
                // NestMax is passed raw and the nest radius as a whole number.
                sb.AppendLine(ModText.Get("rov_compendium_sverm_brood_mound_hammer_nest_no", SvermConfigManagement.NestMax, SvermConfigManagement.NestRadius.ToString("0")));
                sb.AppendLine(ModText.Get("rov_compendium_sverm_digestion_what_feed_not_yours", SvermConfigManagement.DigestRate.ToString("0.#")));
                // The second value is fixed at 6 in this call rather than read from config, while
                // the egg interval comes from SvermConfig.
                sb.AppendLine(ModText.Get("rov_compendium_sverm_brood_eggs_nest_lays_one", SvermConfig.EggInterval.ToString("0"), 6));

                sb.AppendLine(ModText.Get("rov_compendium_sverm_hive_market_hammer_counter_raised", SvermConfigManagement.AuraRadius.ToString("0")));
                // Each growth step pairs the name of the stage reached with the price of leaving
                // the stage before it: NameOf(2) with PriceToLeave(1), NameOf(3) with
                // PriceToLeave(2), and NameOf(4) with PriceToLeave(3).
                sb.AppendLine(ModText.Get("rov_compendium_sverm_growth_each_one_costs_that", SvermHiveStage.NameOf(2), SvermHiveStage.PriceToLeave(1).ToString("0"), SvermHiveStage.NameOf(3), SvermHiveStage.PriceToLeave(2).ToString("0"), SvermHiveStage.NameOf(4), SvermHiveStage.PriceToLeave(3).ToString("0")));

                // The roster is built in Roster order as one string of per-troop fragments, each
                // carrying the name, price, unlocking stage name and cap. That string fills a
                // single slot of the troops line, and an empty roster leaves the slot empty.
                StringBuilder roster = new StringBuilder();
                foreach (SvermBrood.Kind k in SvermBrood.Roster)
                    roster.Append(ModText.Get("rov_compendium_sverm_from_at_most", k.Display, k.Price.ToString("0"), SvermHiveStage.NameOf(k.Stage), k.Cap));
                sb.AppendLine(ModText.Get("rov_compendium_sverm_troops_they_follow_when_ask", roster));

                // Workers unlock one state after the colony, at 4. Before then, the none variant
                // fills the same slot.
                string workers = state >= 4
                    ? ModText.Get("rov_compendium_sverm_workers_up_to", SvermConfigManagement.Haulers)
                    : ModText.Get("rov_compendium_sverm_workers_none");
                // Named by the item's localized display name, falling back to the cfg value.
                string seeker = ButlerConfig.SigilItem.Value;
                // ObjectDB may not exist yet, the configured prefab may not be found, or it may
                // have no ItemDrop. In any of these cases the raw cfg string stands as the name.
                GameObject sigilPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(seeker) : null;
                ItemDrop sigilDrop = sigilPrefab != null ? sigilPrefab.GetComponent<ItemDrop>() : null;
                // The name is replaced only when the item data, its shared data and Localization
                // all exist.
                if (sigilDrop != null)
                    if (sigilDrop.m_itemData?.m_shared != null && Localization.instance != null)
                        seeker = Localization.instance.Localize(sigilDrop.m_itemData.m_shared.m_name);
                sb.AppendLine(ModText.Get("rov_compendium_sverm_seeker_workers_free_always_free", workers, seeker, ButlerConfig.WorkRadius.Value.ToString("0")));
                sb.AppendLine(ModText.Get("rov_compendium_sverm_blister_tick_buys_slot_forever", SvermConfig.TickPrice.ToString("0"), SvermConfig.TickRespawnSeconds.ToString("0")));
                sb.AppendLine(ModText.Get("rov_compendium_sverm_surrenal_glands_hyperplasia_everything_hatched"));
                // The aura radius is the same value used in the market line. Honey and royal jelly
                // healing are rounded to whole numbers.
                sb.AppendLine(ModText.Get("rov_compendium_sverm_beehives_raise_vanilla_hives_inside", SvermConfigManagement.AuraRadius.ToString("0"), SvermConfigManagement.Beehives, SvermConfig.HoneyHealing.ToString("0"), SvermConfig.RoyalJellyHealing.ToString("0")));
            }

            knownTexts[PageKey("Sverm")] = sb.ToString();
        }

        /// <summary>
        /// Lines are chosen from the DvergarRules for this state. The key bindings and eitr costs
        /// of the two runic powers are read from DvergarConfigManagement and DvergarConfig.
        /// </summary>
        private static void GenerateDvergarText(Dictionary<string, string> knownTexts, int state)
        {
            DvergarProgression.DvergarRules rules = DvergarProgression.GetRules(state);
            // The model scale becomes a "how much smaller" percent: VisualScale 0.85 gives (1 −
            // 0.85) × 100 = 15.
            int smallerPct = Mathf.RoundToInt((1f - DvergarConfig.VisualScale) * 100f);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_dvergar_dvergar_s_craft"));
            // HealthMalus keeps one decimal beside the whole-number size percent.
            sb.AppendLine(ModText.Get("rov_compendium_dvergar_small_stubborn_stand_shorter_than", smallerPct, rules.HealthMalus.ToString("0.#")));
            sb.AppendLine(ModText.Get("rov_compendium_dvergar_runic_spark_runes_blood_earth", rules.ElementalDamage.ToString("0.#")));
            List<string> weapons = new List<string>();
            // Weapon names are gathered from the affinities unlocked at this state and joined with
            // commas, so two affinities named A and B print as "A, B". With none, the affinity
            // line is left out.
            foreach (DvergarConfig.WeaponAffinity affinity in rules.Affinities)
                weapons.Add(affinity.DisplayName);
            if (weapons.Count > 0)
                sb.AppendLine(ModText.Get("rov_compendium_dvergar_weapon_affinity_passive_blows_struck", string.Join(", ", weapons.ToArray())));
            if (rules.MiningAffinity)
                sb.AppendLine(ModText.Get("rov_compendium_dvergar_mining_affinity_passive_pickaxe_answers"));
            // The discount fraction is shown as a percent, so 0.1 gives "10".
            if (rules.SmithingDiscount > 0f)
                sb.AppendLine(ModText.Get("rov_compendium_dvergar_smithing_jewelry_passive_waste_nothing", (rules.SmithingDiscount * 100f).ToString("0")));
            // The trader line shows when either side is above zero, and it always prints both
            // percents, so one of them can read "0".
            if (rules.TraderBuyDiscount > 0f || rules.TraderSellBonus > 0f)
                sb.AppendLine(ModText.Get("rov_compendium_dvergar_kin_traders_passive_haldor_hildir", (rules.TraderBuyDiscount * 100f).ToString("0"), (rules.TraderSellBonus * 100f).ToString("0")));
            // Both runic powers print the bound key's value and a whole-number eitr cost, followed
            // by duration and radius or multiplier and window.
            if (rules.RunicPing)
                sb.AppendLine(ModText.Get("rov_compendium_dvergar_runic_ping_key_spend_eitr", DvergarConfigManagement.RunicPingKey.Value, DvergarConfig.RunicPingEitrCost.ToString("0"), DvergarConfig.RunicPingDuration.ToString("0"), DvergarConfig.RunicPingRadius.ToString("0")));
            if (rules.RunicOvercharge)
                sb.AppendLine(ModText.Get("rov_compendium_dvergar_runic_overcharge_key_spend_eitr", DvergarConfigManagement.RunicOverchargeKey.Value, DvergarConfig.RunicOverchargeEitrCost.ToString("0"), DvergarConfig.RunicOverchargeMultiplier.ToString("0"), DvergarConfig.RunicOverchargeWindow.ToString("0")));

            knownTexts[PageKey("Dvergar")] = sb.ToString();
        }

        /// <summary>
        /// Every number comes from DraughConfig and is rounded to a whole number up front. Each
        /// passive is then added at its own state, from 2 to 8.
        /// </summary>
        private static void GenerateDraughText(Dictionary<string, string> knownTexts, int state, Player player)
        {
            // A multiplier below 1 reads as resistance: 0.7 gives (1 − 0.7) × 100 = 30.
            int physicalResistPct = Mathf.RoundToInt((1f - DraughConfig.PhysicalResistMultiplier.Value) * 100f);
            // Multipliers above 1 read as extra, so 1.5 gives (1.5 − 1) × 100 = 50. The regen and
            // stagger figures follow the same rule.
            int fireWeaknessPct = Mathf.RoundToInt((DraughConfig.FireSpiritWeaknessMultiplier.Value - 1f) * 100f);
            int regenBonusPct = Mathf.RoundToInt((DraughConfig.WetHealthRegenMultiplier.Value - 1f) * 100f);
            int poisonOnHitPct = Mathf.RoundToInt(DraughConfig.PoisonOnHitPercent.Value * 100f);
            int poisonSplash = Mathf.RoundToInt(DraughConfig.PoisonSplashDamage.Value);
            int staggerCritPct = Mathf.RoundToInt((DraughConfig.StaggerCritMultiplier.Value - 1f) * 100f);
            int deathAuraRadius = Mathf.RoundToInt(DraughConfig.DeathAuraRadius.Value);
            int northCooldown = Mathf.RoundToInt(DraughConfig.NorthWindCooldown.Value);
            int northRadius = Mathf.RoundToInt(DraughConfig.NorthWindRadius.Value);
            int northDamage = Mathf.RoundToInt(DraughConfig.NorthWindFrostDamage.Value);
            // The cooldown is stored in seconds and shown in minutes, so 1800 gives 30.
            // Mathf.RoundToInt rounds halves to even, so 90 s (1.5) shows 2 and 150 s (2.5) also
            // shows 2.
            int willCooldownMinutes = Mathf.RoundToInt(DraughConfig.UndyingWillCooldown.Value / 60f);
            // Drain per tick divided by the tick interval gives drain per second, so 5 every 0.5 s
            // shows as 10.
            int willPerSecond = Mathf.RoundToInt(DraughConfig.UndyingWillEitrDrainPerTick.Value / DraughConfig.UndyingWillTickInterval.Value);
            int swarmCount = DraughConfig.SwarmSpawnCount.Value;
            int swarmCooldown = Mathf.RoundToInt(DraughConfig.SwarmSpawnCooldown.Value);
            int stealHeal = Mathf.RoundToInt(DraughConfig.StealBreathHealPercent.Value * 100f);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_draugh_draugh_s_awakening"));
            sb.AppendLine(ModText.Get("rov_compendium_draugh_born_dead_buried_alive_take", physicalResistPct, fireWeaknessPct));
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_draugh_slowly_we_rot_passive_being", regenBonusPct));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_draugh_rotting_edge_passive_parry_physical", poisonOnHitPct, poisonSplash));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_draugh_undead_fortitude_passive_poison_can", staggerCritPct, deathAuraRadius));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_draugh_grave_chill_passive_parry_frost", northDamage, northRadius, northCooldown));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_draugh_zombie_ritual_passive_survival_when", willPerSecond, willCooldownMinutes));
            // The brood lifetime keeps one decimal, while the count and cooldown are whole
            // numbers.
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_draugh_swarm_terror_retaliation_whenever_are", swarmCount, DraughConfig.SwarmBroodLifetime.Value.ToString("0.#"), swarmCooldown));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_draugh_steal_their_breath_execution_while", stealHeal));

            knownTexts[PageKey("Draugh")] = sb.ToString();
        }

        /// <summary>
        /// Only the fire weakness reads config. The rest are fixed lines, one per boss from state 2
        /// to 8.
        /// </summary>
        private static void GenerateTrolText(Dictionary<string, string> knownTexts, int state, Player player)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_trol_trol_s_heritage"));
            sb.AppendLine(ModText.Get("rov_compendium_trol_base_passive_are_natively_larger"));
            // The multiplier minus 1 is shown as a percent: 1.5 becomes "50", and a multiplier of
            // 1 gives "0".
            sb.AppendLine(ModText.Get("rov_compendium_trol_base_weakness_kindling_fire_finds", ((TrolConfig.FireWeaknessMultiplier.Value - 1f) * 100f).ToString("0")));
            sb.AppendLine(ModText.Get("rov_compendium_trol_base_passive_black_forest_kin"));

            // Each line's key names the boss tied to its state, so these lines track the
            // progression order one step at a time.
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_trol_eikthyr_defeated_increased_xp_gain"));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_trol_elder_defeated_unlocked_rock_throwing"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_trol_bonemass_defeated_size_carry_weight"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_trol_moder_defeated_unlocked_true_form"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_trol_yagluth_defeated_size_carry_weight"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_trol_queen_defeated_unlocked_log_weapon"));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_trol_fader_defeated_wielded_trees_can"));

            knownTexts[PageKey("Trol")] = sb.ToString();
        }

        /// <summary>
        /// Per-state bonuses grow linearly with the state, and each weakness follows its own enable
        /// switch. Forms and powers are gated from state 2 to 8.
        /// </summary>
        private static void GenerateAswidText(Dictionary<string, string> knownTexts, int state)
        {
            // Per-state values are multiplied by the state, so ArmorBonusPerState 2 at state 4
            // gives 8.
            int armorBonus = Mathf.RoundToInt(AswidConfig.ArmorBonusPerState.Value * state);
            int damageBonus = Mathf.RoundToInt(AswidConfig.DamageBonusPerState.Value * state);
            // Speed is a per-state fraction shown as a percent: 0.02 × 3 × 100 = 6.
            int speedBonus = Mathf.RoundToInt(AswidConfig.SpeedBonusPerState.Value * state * 100f);
            // The gathering bonus is fixed at 2 per state here rather than read from config, so
            // state 5 gives 10.
            int gatherBonus = state * 2;
            int auraDay = Mathf.RoundToInt(AswidConfig.AuraRadiusDay.Value);
            int auraNight = Mathf.RoundToInt(AswidConfig.AuraRadiusNight.Value);
            int auraExecute = Mathf.RoundToInt(AswidConfig.AuraExecuteThreshold.Value * 100f);
            int sensesRadius = Mathf.RoundToInt(AswidConfig.SensesRadius.Value);
            // Eclipse and enslave cooldowns are stored in seconds and shown in minutes, so 600
            // gives 10.
            int eclipseCooldown = Mathf.RoundToInt(AswidConfig.EclipseCooldown.Value / 60f);
            int eclipseDuration = Mathf.RoundToInt(AswidConfig.EclipseDuration.Value);
            int enslaveCooldown = Mathf.RoundToInt(AswidConfig.EnslaveCooldown.Value / 60f);
            int thrallLifetime = Mathf.RoundToInt(AswidConfig.ThrallLifetime.Value);
            int asmundBonus = Mathf.RoundToInt(AswidConfig.SurtlingFormDamageBonus.Value);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_aswid_aswid_s_curse"));
            sb.AppendLine(ModText.Get("rov_compendium_aswid_benedictus_et_afflictus"));
            sb.AppendLine(ModText.Get("rov_compendium_aswid_take_no_fall_damage_physical", armorBonus, damageBonus, speedBonus, gatherBonus, AswidConfig.BloodMagicSkillGainMultiplier.Value.ToString("0.#")));
            // The stamina figure comes from AswidRace.GetStaminaBonus(state), so it matches what
            // the race applies. It is shown beside the per-state rate and the cost multiplier as a
            // percent.
            sb.AppendLine(ModText.Get("rov_compendium_aswid_undead_vigor", Mathf.RoundToInt(AswidRace.GetStaminaBonus(state)), Mathf.RoundToInt(AswidConfig.StaminaBonusPerState.Value), Mathf.RoundToInt(AswidConfig.StaminaCostMultiplier.Value * 100f)));
            sb.AppendLine(ModText.Get("rov_compendium_aswid_devour_diet", Mathf.RoundToInt(AswidConfig.DevourHealthMultiplier.Value * 100f), Mathf.RoundToInt(AswidConfig.EarlyStaminaShare.Value * 100f), Mathf.RoundToInt(AswidConfig.DevourStaminaShare.Value * 100f)));

            // Once the fire weakness no longer applies, the page says it is gone
            // rather than dropping the line without a word.
            bool fireActive = AswidRace.HasFireWeakness(state);
            // fireGone is true only when the fire weakness is enabled but no longer applies at
            // this state. If the weakness is disabled outright, neither fire line is written.
            bool fireGone = AswidConfig.FireWeaknessEnabled.Value && !fireActive;

            // The heading appears whenever any weakness is enabled. A page whose only enabled
            // weakness is a fire weakness that has already passed still shows the heading, above
            // the gone line.
            if (AswidConfig.SunlightEnabled.Value || AswidConfig.FireWeaknessEnabled.Value ||
                AswidConfig.PierceWeaknessEnabled.Value || AswidConfig.RunningWaterEnabled.Value)
                sb.AppendLine(ModText.Get("rov_compendium_aswid_weaknesses"));
            if (AswidConfig.SunlightEnabled.Value)
                sb.AppendLine(ModText.Get("rov_compendium_aswid_weakness_sunlight", Mathf.RoundToInt(AswidConfig.SunHealthRegenPenalty.Value * 100f), Mathf.RoundToInt(AswidConfig.SunStaminaRegenPenalty.Value * 100f), Mathf.RoundToInt(AswidConfig.SunSpeedPenalty.Value * 100f), AswidConfig.SunHealthLossPerSecond.Value.ToString("0.#"), Mathf.RoundToInt(AswidConfig.SunHealthFloor.Value * 100f)));
            if (fireActive)
                sb.AppendLine(ModText.Get("rov_compendium_aswid_weakness_fire", Mathf.RoundToInt(AswidConfig.FireWeakness.Value * 100f)));
            else if (fireGone)
                sb.AppendLine(ModText.Get("rov_compendium_aswid_weakness_fire_gone"));
            if (AswidConfig.PierceWeaknessEnabled.Value)
                sb.AppendLine(ModText.Get("rov_compendium_aswid_weakness_pierce", Mathf.RoundToInt(AswidConfig.PierceWeakness.Value * 100f)));
            if (AswidConfig.RunningWaterEnabled.Value)
                sb.AppendLine(ModText.Get("rov_compendium_aswid_weakness_water", AswidConfig.SwimStaminaMultiplier.Value.ToString("0.#"), AswidConfig.SeaHealthLossPerSecond.Value.ToString("0.#"), AswidConfig.SeaStaminaDrainPerSecond.Value.ToString("0.#")));

            sb.AppendLine(ModText.Get("rov_compendium_aswid_vampiric_aura_passive_toggle"));
            sb.AppendLine(ModText.Get("rov_compendium_aswid_always_active_every_form_with", auraDay, auraNight, auraExecute));
            // There are three outcomes. The bat aura is already on at this state; or it unlocks
            // later, and the line names the boss token for the unlock state; or an unlock state of
            // zero or less selects the never line.
            int batUnlockState = AswidConfig.BatAuraUnlockState.Value;
            if (AswidRace.BatAuraAllowed(state))
                sb.AppendLine(ModText.Get("rov_compendium_aswid_aura_bat_on"));
            else if (batUnlockState > 0)
                sb.AppendLine(ModText.Get("rov_compendium_aswid_aura_bat_locked", BossProgressionManager.GetBossTokenForState(batUnlockState)));
            else
                sb.AppendLine(ModText.Get("rov_compendium_aswid_aura_bat_never"));
            // Claw damage uses SvermClaws.GetDamagePercent, the same source as the Fenrir page, so
            // both races show the same percent at a given state.
            sb.AppendLine(ModText.Get("rov_compendium_aswid_claws_beast_s_grows_blackened", RaceClawsConfig.DurationSeconds.Value.ToString("0"), (SvermClaws.GetDamagePercent(state) * 100f).ToString("0")));
            // Bat form arrives at state 2. Its flight line depends on whether free flight is
            // configured; otherwise both stamina costs per second are shown with one decimal.
            if (state >= 2)
            {
                sb.AppendLine(ModText.Get("rov_compendium_aswid_bat_form_g_key_night"));
                if (AswidConfig.UsesFreeBatFlight())
                    sb.AppendLine(ModText.Get("rov_compendium_aswid_bat_free_flight"));
                else
                    sb.AppendLine(ModText.Get("rov_compendium_aswid_bat_flight", AswidConfig.BatPoweredStaminaPerSecond.Value.ToString("0.#"), AswidConfig.BatSprintStaminaPerSecond.Value.ToString("0.#")));
            }
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_tame_boar"));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_aswid_bat_form_now_answers_by"));
            // From state 5 on, each block adds header and detail lines together, always adding to
            // the earlier blocks and never replacing them.
            if (state >= 5)
            {
                sb.AppendLine(ModText.Get("rov_compendium_aswid_freezing_blood_passive"));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_gain_permanent_immunity_freezing_status"));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_superhuman_senses_passive"));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_sense_every_untamed_creature_within", sensesRadius));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_wolves_join"));
            }
            if (state >= 6)
            {
                sb.AppendLine(ModText.Get("rov_compendium_aswid_eclipse_j_key_day_only"));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_second_cast_that_forces_night", AswidConfig.EclipseCastTime.Value.ToString("0.#"), eclipseDuration, eclipseCooldown));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_dominate_native_interact_key"));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_target_non_tameable_non_boss", thrallLifetime, enslaveCooldown));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_lox_join"));
            }
            if (state >= 7)
            {
                sb.AppendLine(ModText.Get("rov_compendium_aswid_weight_shadows_h_key_toggle"));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_transform_into_elusive_mist_become"));
            }
            if (state >= 8)
            {
                sb.AppendLine(ModText.Get("rov_compendium_aswid_asmund_passive"));
                // The Asmund damage bonus is rounded to a whole number before it fills the line.
                sb.AppendLine(ModText.Get("rov_compendium_aswid_hair_beard_turn_as_dark", asmundBonus));
                sb.AppendLine(ModText.Get("rov_compendium_aswid_tame_u_key_asksvin_join"));
            }

            knownTexts[PageKey("Aswid")] = sb.ToString();
        }

        /// <summary>
        /// Physical bonuses grow with the state, and the claw line shows at every state. Forms
        /// unlock from 3 to 8, with later lines describing changes to earlier forms.
        /// </summary>
        private static void GenerateFenrirText(Dictionary<string, string> knownTexts, int state)
        {
            // Speed and jump are per-state fractions shown as percents: 0.03 × 4 × 100 = 12.
            int speedBonus = Mathf.RoundToInt(FenrirConfig.SpeedBonusPerState.Value * state * 100f);
            int jumpBonus = Mathf.RoundToInt(FenrirConfig.JumpBonusPerState.Value * state * 100f);
            int armorBonus = Mathf.RoundToInt(FenrirConfig.ArmorBonusPerState.Value * state);
            int damageBonus = Mathf.RoundToInt(FenrirConfig.DamageBonusPerState.Value * state);
            // The fall damage modifier is negative when it reduces damage, so it is negated here:
            // −0.4 gives 40.
            int fallReductionPct = Mathf.RoundToInt(-FenrirProgression.GetFallDamageModifier(state) * 100f);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_fenrir_curse_pack"));
            sb.AppendLine(ModText.Get("rov_compendium_fenrir_beast_within_physical_stats_scale", armorBonus, damageBonus, speedBonus, jumpBonus, fallReductionPct));
            sb.AppendLine(ModText.Get("rov_compendium_fenrir_cursed_claws_s_wolf_s", RaceClawsConfig.DurationSeconds.Value.ToString("0"), (SvermClaws.GetDamagePercent(state) * 100f).ToString("0")));
            if (state >= 3)
            {
                sb.AppendLine(ModText.Get("rov_compendium_fenrir_wolf_form_g_key_night"));
                sb.AppendLine(ModText.Get("rov_compendium_fenrir_senses_in_form", Mathf.RoundToInt(FenrirConfig.SensesRadius.Value)));
            }
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_fenrir_wolf_form_now_answers_by"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_fenrir_ulv_form_h_key_night"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_fenrir_g_now_calls_ulv_form"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_fenrir_fenring_form_h_key_night"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_fenrir_cultist_form_j_key_night"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_fenrir_fenring_form_now_answers_by"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_fenrir_cultist_form_s_cooldown_falls"));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_fenrir_cultist_form_now_answers_by"));
            // The sunrise line is written at every state, after any form lines.
            sb.AppendLine(ModText.Get("rov_compendium_fenrir_sunrise_breaks_any_night_bound"));

            knownTexts[PageKey("Fenrir")] = sb.ToString();
        }

        /// <summary>
        /// Both numbers are computed from the state alone, not from config, and the golem section
        /// waits until state 5.
        /// </summary>
        private static void GenerateSkadiText(Dictionary<string, string> knownTexts, int state)
        {
            int winterGather = state * 2;
            // Cold spell damage starts at 15 and grows by 8 per state, so state 4 gives 15 + 32 =
            // 47.
            int coldSpellDamage = 15 + 8 * state;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_skadi_secrets_winter"));
            sb.AppendLine(ModText.Get("rov_compendium_skadi_ice_affinity"));
            sb.AppendLine(ModText.Get("rov_compendium_skadi_cold_cannot_touch_frost_answers", winterGather));

            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_skadi_cold_spell_middle_mouse"));
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_skadi_hurl_shard_ice_at_whatever", coldSpellDamage));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_skadi_drake_form_g_key"));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_skadi_take_shape_frost_drake_right"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_skadi_winter_s_welcome_passive"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_skadi_killing_gales_mountains_soften_mere"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_skadi_drake_breath_left_mouse"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_skadi_drake_form_may_now_spit"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_skadi_moder_form_h_key"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_skadi_become_great_frost_dragon_herself"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_skadi_heart_winter_passive"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_skadi_freezing_can_no_longer_reach"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_skadi_improved_cold_spell"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_skadi_cold_spell_scatters_into_ten"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_skadi_moder_form_now_answers_again"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_skadi_winter_incarnate_passive"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_skadi_frost_cannot_wound_at_all"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_skadi_moder_form_may_now_held"));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_skadi_skeleton_dragon_form_j_key"));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_skadi_bones_dragon_rise_at_call"));

            sb.AppendLine(ModText.Get("rov_compendium_skadi_crystal_golem"));
            // Before state 5 only one line says the golem can't wake. From state 5, the three
            // golem lines use the fixed values 10, 20, 2, 10 and 60 rather than config.
            if (state < 5)
            {
                sb.AppendLine(ModText.Get("rov_compendium_skadi_tear_cold_nothing_wakes_stone"));
            }
            else
            {
                sb.AppendLine(ModText.Get("rov_compendium_skadi_cut_one_at_stonecutter_stone", 10));
                sb.AppendLine(ModText.Get("rov_compendium_skadi_bound_stonecutter_that_shaped_may", 20f.ToString("0")));
                sb.AppendLine(ModText.Get("rov_compendium_skadi_one_stonecutter_holds_them_no", 2, 10, 60f.ToString("0")));
            }

            knownTexts[PageKey("Skadi")] = sb.ToString();
        }

        /// <summary>
        /// Rules come from SkeletonProgression for this state, and the diet lines follow two config
        /// switches. Later lines unlock from state 2 to 8.
        /// </summary>
        private static void GenerateSkeletonText(Dictionary<string, string> knownTexts, int state)
        {
            SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(state);
            // The max health bonus from SkeletonProgression is used for the hunger figures and is
            // shown whole.
            float hungerMax = SkeletonProgression.GetMaxHealthBonus(state);
            // The lifesteal fraction is shown as a percent, so 0.15 gives 15. The same value fills
            // both the state 2 and state 8 lines.
            int stealPct = Mathf.RoundToInt(rules.LifestealPercent * 100f);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_skeleton_secrets_crypt"));
            // At state 1 or below, a first-standing line is shown. Otherwise the state number and
            // the boss token for that state fill the standings line.
            sb.AppendLine(state <= 1
                ? ModText.Get("rov_compendium_skeleton_stand_at_first_eight_standings")
                : ModText.Get("rov_compendium_skeleton_stand_at_eight_standings_earned", state, BossProgressionManager.GetBossTokenForState(state)));

            // The diet lines reflect the player's current settings. When neither
            // control is on, the run is short and says so.
            sb.AppendLine(ModText.Get("rov_compendium_skeleton_undead_diet"));
            bool eatsFood = SkeletonConfig.EatsMortalFood.Value;
            bool feelsFatigue = SkeletonConfig.FeelsFatigue.Value;
            // There are four cases. With neither switch on, one combined line is written.
            // Otherwise a diet half and an effort half are chosen separately; for example, mortal
            // food without fatigue gives diet_mortal followed by effort_none.
            if (!eatsFood && !feelsFatigue)
            {
                sb.AppendLine(ModText.Get("rov_compendium_skeleton_no_hunger_moves_no_meal", hungerMax.ToString("0")));
            }
            else
            {
                string dietLine = eatsFood
                    ? ModText.Get("rov_compendium_skeleton_diet_mortal")
                    : ModText.Get("rov_compendium_skeleton_diet_bones", hungerMax.ToString("0"));
                string effortLine = feelsFatigue
                    ? ModText.Get("rov_compendium_skeleton_effort_mortal")
                    : ModText.Get("rov_compendium_skeleton_effort_none");
                // The halves are joined by a space, and an extra "\n" before AppendLine leaves a
                // blank line ahead of the next section.
                sb.AppendLine(dietLine + " " + effortLine + "\n");
            }

            sb.AppendLine(ModText.Get("rov_compendium_skeleton_bones_blades"));
            sb.AppendLine(ModText.Get("rov_compendium_skeleton_blades_points_find_little_cut"));
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_skeleton_green_rot"));
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_skeleton_poison_has_nothing_left_poison", stealPct));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_skeleton_first_blow"));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_skeleton_first_strike_out_dark_staggers"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_skeleton_rotten_touch"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_skeleton_what_strike_sicken_every_blow"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_skeleton_bones_alight"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_skeleton_frame_remade_harder_cast_fire"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_skeleton_risen_again"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_skeleton_killing_blow_no_longer_ends"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_skeleton_crypt_answers"));
            // MaxSummons fills the state 7 line and again the state 8 line.
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_skeleton_every_enemy_put_down_rises", rules.MaxSummons));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_skeleton_host_own"));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_skeleton_dead_now_follow_harm_deal", rules.MaxSummons, stealPct));

            knownTexts[PageKey("Skeleton")] = sb.ToString();
        }

        /// <summary>
        /// Base lines use whole-number config values. From state 5, the passive titles are chosen
        /// by the player model read from VisEquipment.
        /// </summary>
        private static void GenerateFurlingText(Dictionary<string, string> knownTexts, int state, Player player)
        {
            int runBonus = Mathf.RoundToInt(FurlingConfig.RunSpeedBonus.Value * 100f);
            // The XP multiplier is rounded to a whole number. Under RoundToInt's half-to-even
            // rule, 1.5 shows as 2 and 2.5 also shows as 2.
            int weaponSkillXP = Mathf.RoundToInt(FurlingConfig.WeaponSkillXPMultiplier.Value);
            int noiseThreshold = Mathf.RoundToInt(FurlingConfig.StealthNoiseRangeThreshold.Value);
            // Fire and poison multipliers below 1 are shown as resistance, so 0.75 gives 25.
            int wickermanResist = Mathf.RoundToInt((1f - FurlingConfig.WickermanFireResistMultiplier.Value) * 100f);
            int poisonResist = Mathf.RoundToInt((1f - FurlingConfig.PoisonResistMultiplier.Value) * 100f);
            int fireArrowMinDmg = Mathf.RoundToInt(FurlingConfig.FireArrowMinDamage.Value);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_furling_secrets_hoard"));
            sb.AppendLine(ModText.Get("rov_compendium_furling_combat_mastery"));
            sb.AppendLine(ModText.Get("rov_compendium_furling_all_weapon_combat_skills_gain", weaponSkillXP, runBonus));

            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_furling_master_shadows_passive"));
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_furling_footsteps_small_movements_no_longer", noiseThreshold));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_furling_wickerman_passive"));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_furling_take_less_fire_damage_less", wickermanResist, poisonResist, fireArrowMinDmg));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_furling_dance_dead_passive"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_furling_every_mead_potion_wine_bomb"));
            if (state >= 5)
            {
                // Traverse reads VisEquipment's private m_modelIndex. A value of 1 picks the
                // woman's title, and any other value picks the man's.
                var visEquipment = Traverse.Create(player.GetComponent<VisEquipment>());
                string modelName = visEquipment.Field<int>("m_modelIndex").Value == 1
                    ? "The Woman on the Silver Mountain"
                    : "The Man on the Silver Mountain";
                sb.AppendLine(ModText.Get("rov_compendium_furling_passive", modelName));
                sb.AppendLine(ModText.Get("rov_compendium_furling_whenever_normal_enemy_dies_within"));
            }
            if (state >= 6)
            {
                // The model check is repeated for this title, so each state block works on its
                // own.
                var visEquipment = Traverse.Create(player.GetComponent<VisEquipment>());
                string modelName = visEquipment.Field<int>("m_modelIndex").Value == 1
                    ? "The King is Dead, Hail to the Queen"
                    : "The King is Dead, Hail to the King";
                sb.AppendLine(ModText.Get("rov_compendium_furling_passive_2", modelName));
                sb.AppendLine(ModText.Get("rov_compendium_furling_while_are_plains_biome_x"));
            }
            if (state >= 7)
            {
                // The same model check chooses the she or he wording of this title.
                var visEquipment = Traverse.Create(player.GetComponent<VisEquipment>());
                string nameLine = visEquipment.Field<int>("m_modelIndex").Value == 1
                    ? "In the Mist She Was Standing"
                    : "In the Mist He Was Standing";
                sb.AppendLine(ModText.Get("rov_compendium_furling_passive_3", nameLine));
                sb.AppendLine(ModText.Get("rov_compendium_furling_blue_foods_those_that_restore"));
            }
            if (state >= 8)
            {
                sb.AppendLine(ModText.Get("rov_compendium_furling_through_fire_flames_passive"));
                sb.AppendLine(ModText.Get("rov_compendium_furling_are_permanently_wreathed_flames_are"));
            }

            knownTexts[PageKey("Furling")] = sb.ToString();
        }

        /// <summary>
        /// Values come from TrentaConfig and TrentaConfigManagement. The rest time depends on the
        /// state, and the Purple Rain figures depend on the local player.
        /// </summary>
        private static void GenerateTrentaText(Dictionary<string, string> knownTexts, int state)
        {
            int stillnessSeconds = Mathf.RoundToInt(TrentaConfig.PhotosynthesisStillnessSeconds);
            int healSeconds = TrentaConfig.PhotosynthesisHealSeconds;
            int healPercent = Mathf.RoundToInt(TrentaConfig.PhotosynthesisHealPercentPerSecond * 100f);
            // Rest time grows per boss after the first. For example, a base of 10 with 5 per boss
            // at state 3 gives 10 + 5 × 2 = 20.
            int restMinutes = Mathf.RoundToInt(TrentaConfig.PhotosynthesisRestBaseMinutes + TrentaConfig.PhotosynthesisRestMinutesPerBoss * (state - 1));
            int foodMult = Mathf.RoundToInt(TrentaConfig.FoodDurationMultiplier);
            int purpleRadius = Mathf.RoundToInt(TrentaConfig.PurpleRainRadius);
            // Heal and poison figures are computed for Player.m_localPlayer, since this generator
            // receives no player argument.
            int purpleHeal = Mathf.RoundToInt(TrentaConfig.PurpleRainHealFor(Player.m_localPlayer));
            int purplePoison = Mathf.RoundToInt(TrentaConfig.PurpleRainPoisonFor(Player.m_localPlayer));
            int purpleCooldown = Mathf.RoundToInt(TrentaConfigManagement.PurpleRainCooldown.Value);
            int muspellCooldown = Mathf.RoundToInt(TrentaConfigManagement.MuspellPurpleRainCooldown.Value);
            // The armor bonus and thorns reflection are fractions shown as percents, so 0.5 gives
            // 50.
            int lastStandBonus = Mathf.RoundToInt(TrentaConfig.LastStandMaxArmorBonus * 100f);
            int thornsPercent = Mathf.RoundToInt(TrentaConfig.ThornsReflectPercent * 100f);
            // The portal cooldown is stored in seconds and shown in minutes, while the portal
            // lifetime stays in seconds.
            int portalCooldownMin = Mathf.RoundToInt(TrentaConfig.PortalCooldown / 60f);
            int portalDurationSec = Mathf.RoundToInt(TrentaConfig.PortalLifetime);
            int hornetDmg = Mathf.RoundToInt(TrentaConfig.HornetsNestDamagePerTick);
            int hornetTick = Mathf.RoundToInt(TrentaConfig.HornetsNestTickInterval);
            int hornetRadius = Mathf.RoundToInt(TrentaConfig.HornetsNestEngageRadius);
            int muspellStomp = Mathf.RoundToInt(TrentaConfig.MuspellStompDamage);
            int muspellSpike = Mathf.RoundToInt(TrentaConfig.MuspellSpikeDamage);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ModText.Get("rov_compendium_trenta_secrets_heartwood"));
            sb.AppendLine(ModText.Get("rov_compendium_trenta_heartwood"));
            sb.AppendLine(ModText.Get("rov_compendium_trenta_sap_heartwood_conduct_lightning_turn", foodMult));
            sb.AppendLine(ModText.Get("rov_compendium_trenta_photosynthesis"));
            sb.AppendLine(ModText.Get("rov_compendium_trenta_stand_still_daylight_roof_over", stillnessSeconds, healSeconds, healPercent, restMinutes));

            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_trenta_awakened_seeds_passive"));
            if (state >= 2) sb.AppendLine(ModText.Get("rov_compendium_trenta_every_seed_cone_acorn_self"));
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_trenta_purple_rain_g_key"));
            // The normal and Muspell Purple Rain cooldowns are listed together in this one line.
            if (state >= 3) sb.AppendLine(ModText.Get("rov_compendium_trenta_spray_toxic_pollen_bursts_out", purpleRadius, purpleHeal, purplePoison, purpleCooldown, muspellCooldown));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_trenta_deep_roots_passive"));
            if (state >= 4) sb.AppendLine(ModText.Get("rov_compendium_trenta_swamp_has_nothing_left_spoil"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_trenta_last_stand_passive"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_trenta_closer_come_falling_harder_bark", lastStandBonus));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_trenta_thorns_passive"));
            if (state >= 5) sb.AppendLine(ModText.Get("rov_compendium_trenta_every_hit_take_returns_its", thornsPercent));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_trenta_homecoming_portal_h_key"));
            if (state >= 6) sb.AppendLine(ModText.Get("rov_compendium_trenta_open_linked_pair_portals_one", portalDurationSec, portalCooldownMin));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_trenta_hornet_s_nest_passive"));
            if (state >= 7) sb.AppendLine(ModText.Get("rov_compendium_trenta_swarm_hornets_has_made_its", hornetRadius, hornetDmg, hornetTick));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_trenta_muspell_j_key_toggle"));
            if (state >= 8) sb.AppendLine(ModText.Get("rov_compendium_trenta_take_shape_young_elder_root", muspellStomp, muspellSpike));

            knownTexts[PageKey("Trenta")] = sb.ToString();
        }
    }

}
