/*
 * Builds one fixed shelf of Biomass-priced goods and runs the checks and purchase steps around
 * them. Each good carries closures for its refusal, its delivery and its cooldown, and these are
 * evaluated against a given nest on every call. RefusalFor asks the good's own refusal first, then
 * the cooldown stamped on the nest's ZDO, then the bank balance. Buy repeats those checks, spends
 * the price, runs Deliver, and stamps the cooldown only when the bank did not rise during
 * delivery, which is how a refunding delivery is told apart from a completed one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The hive's shelf of goods, paid for in Biomass from the nest's bank:
    /// the next stage, a breeding star, a troop or a Blister Tick.
    ///
    /// Each good carries its own <see cref="Good.Refusal"/>, so a good is only
    /// ever offered while buying it would work.
    /// </summary>
    public static class SvermHiveGoods
    {
        /// <summary>
        /// Built once, when the class is first used, so names and descriptions are localized in
        /// whatever language is loaded at that moment. The list order is the row order the panel
        /// draws.
        /// </summary>
        public static readonly List<Good> Shelf = BuildShelf();

        public class Good
        {
            /// <summary>
            /// Part of the cooldown key, so two goods sharing an Id would share one cooldown. The
            /// Ids used are "stage2" to "stage4", "stars1", "stars2", "troop_" plus the kind's Id,
            /// and "blistertick".
            /// </summary>
            public string Id;
            /// <summary>Already localized: the shelf renders this string as it is.</summary>
            public string Name;
            /// <summary>
            /// Compared with the nest's bank in RefusalFor and passed to SvermBiomass.Spend in Buy.
            /// </summary>
            public float Price;
            /// <summary>
            /// An item name that the panel passes to SvermHive.BorrowIcon.
            /// </summary>
            public string Icon;
            /// <summary>Already localized: the tooltip shows this string as it is.</summary>
            public string Description;
            /// <summary>Why this nest will not buy this now, or null when it will.</summary>
            public Func<SvermHiveBehaviour, string> Refusal;
            /// <summary>The purchase itself, run once the price is spent.</summary>
            public Action<SvermHiveBehaviour> Deliver;
            /// <summary>How long after a purchase this good is refused, in seconds. 0 for none.</summary>
            public Func<float> Cooldown;
        }

        /// <summary>
        /// The shelf is three stage upgrades, then two breeding stars, then one troop per roster
        /// kind in roster order, and the Blister Tick last.
        /// </summary>
        private static List<Good> BuildShelf()
        {
            var shelf = new List<Good>
            {
                StageUpgrade(2, "TrophySeeker"),
                StageUpgrade(3, "TrophySeekerBrute"),
                StageUpgrade(4, "TrophySeekerQueen"),
                Star(1, ModText.Get("rov_sverm_good_glands_name"), 800f, "TrophySeeker",
                    ModText.Get("rov_sverm_good_glands_desc")),
                Star(2, ModText.Get("rov_sverm_good_hyperplasia_name"), 1600f, "TrophySeekerQueen",
                    ModText.Get("rov_sverm_good_hyperplasia_desc")),
            };
            foreach (SvermBrood.Kind kind in SvermBrood.Roster)
                shelf.Add(Troop(kind));
            shelf.Add(BlisterTick());
            return shelf;
        }

        private static Good BlisterTick()
        {
            return new Good
            {
                Id = "blistertick",
                Name = Localization.instance.Localize("$rov_creature_sverm_blistertick_name"),
                Price = SvermConfig.TickPrice,
                Icon = "TrophyTick",
                Description = ModText.Get("rov_sverm_good_tick_desc"),
                Refusal = hive =>
                {
                    // The tick is refused when the nest's slots are already at its cap, and
                    // otherwise when no egg is stored.
                    int slots = SvermBlisterTick.SlotsOf(hive.transform);
                    if (slots >= SvermBlisterTick.SlotCap(hive.transform))
                        return ModText.Get("rov_sverm_refusal_keeps", slots);
                    if (SvermBroodEggs.Count(hive.transform) < 1)
                        return ModText.Get("rov_sverm_refusal_no_egg");
                    return null;
                },
                Deliver = hive =>
                {
                    // Delivery checks again, because the egg and the slots are read anew here
                    // rather than trusted from the refusal. If the egg cannot be taken, the price
                    // goes back to the bank and no slot is touched.
                    if (!SvermBroodEggs.Take(hive.transform, 1))
                    {
                        SvermBiomass.Refund(hive.transform, SvermConfig.TickPrice);
                        return;
                    }
                    // Checks the slot cap again after the egg is taken; when it is full, the
                    // Biomass is refunded and nothing hatches.
                    if (SvermBlisterTick.SlotsOf(hive.transform) >= SvermBlisterTick.SlotCap(hive.transform))
                    {
                        SvermBiomass.Refund(hive.transform, SvermConfig.TickPrice);
                        return;
                    }
                    // Buys the slot before hatching.
                    SvermBlisterTick.BuySlot(hive.transform);
                    SvermBlisterTick.Hatch(hive);
                },
                Cooldown = () => 0f,
            };
        }

        /// <summary>
        /// Sells the step from target-1 to target. Its price is the tankful of the stage being
        /// left: for target 3 this is BiomassTankBase + BiomassTankPerStage × 1. The description
        /// compares the new capacity with the old.
        /// </summary>
        private static Good StageUpgrade(int target, string icon)
        {
            int from = target - 1;
            return new Good
            {
                Id = "stage" + target,
                Name = Localization.instance.Localize(SvermHiveStage.NameOf(target)),
                Price = SvermHiveStage.PriceToLeave(from),
                Icon = icon,
                Description = ModText.Get("rov_sverm_good_stage_desc", SvermHiveStage.NameOf(target),
                    SvermHiveStage.Capacity(target).ToString("0"), SvermHiveStage.Capacity(from).ToString("0")),
                Refusal = hive =>
                {
                    // Only a nest at exactly the stage before the target may buy. For the stage-3
                    // good, a stage-4 nest hears that it has grown past, and a stage-1 nest is
                    // told to reach stage 2 first.
                    int s = SvermHiveStage.Of(hive.transform);
                    return s > from ? ModText.Get("rov_sverm_refusal_grown_past")
                         : s < from ? ModText.Get("rov_sverm_refusal_stage_first", SvermHiveStage.NameOf(from))
                         : null;
                },
                Deliver = hive => SvermHiveStage.Advance(hive.transform),
                // The nest's upgrade cooldown, as a fraction of a day.
                Cooldown = () => DayLength() * SvermConfig.UpgradeCooldownDays,
            };
        }

        /// <summary>
        /// A star good sets the nest's star count to a fixed number, so stars must be bought in
        /// order.
        /// </summary>
        private static Good Star(int stars, string name, float price, string icon, string description)
        {
            return new Good
            {
                Id = "stars" + stars,
                Name = name,
                Price = price,
                Icon = icon,
                Description = description,
                Refusal = hive =>
                {
                    // For stars = 2, a nest at 0 stars is refused as needing a star first, a nest
                    // at 1 may buy, and a nest at 2 or more already breeds at that level.
                    int s = SvermBroodStars.Of(hive.transform);
                    return s >= stars ? ModText.Get("rov_sverm_refusal_already_breeds")
                         : s < stars - 1 ? ModText.Get("rov_sverm_refusal_one_star")
                         : null;
                },
                Deliver = hive => SvermBroodStars.Set(hive.transform, stars),
                // The nest's upgrade cooldown, as a fraction of a day.
                Cooldown = () => DayLength() * SvermConfig.UpgradeCooldownDays,
            };
        }

        /// <summary>
        /// A troop good costs one stored egg as well as its Biomass price. It is gated by the
        /// kind's stage and by how many of that kind are alive.
        /// </summary>
        private static Good Troop(SvermBrood.Kind kind)
        {
            return new Good
            {
                Id = "troop_" + kind.Id,
                Name = Localization.instance.Localize(kind.Display),
                Price = kind.Price,
                Icon = kind.Icon,
                Description = ModText.Get("rov_sverm_good_troop_desc", kind.Display, kind.Cap),
                Refusal = hive =>
                {
                    if (SvermHiveStage.Of(hive.transform) < kind.Stage)
                        return ModText.Get("rov_sverm_refusal_stage_first", SvermHiveStage.NameOf(kind.Stage));
                    int alive = SvermBrood.CountAlive(hive, kind);
                    if (alive >= kind.Cap) return ModText.Get("rov_sverm_refusal_keeping", alive);
                    if (SvermBroodEggs.Count(hive.transform) < 1)
                        return ModText.Get("rov_sverm_refusal_no_egg");
                    return null;
                },
                Deliver = hive =>
                {
                    // When either taking the egg or hatching fails, the price is refunded. This
                    // raises the bank, so Buy skips the cooldown stamp.
                    if (!SvermBroodEggs.Take(hive.transform, 1))
                    {
                        SvermBiomass.Refund(hive.transform, kind.Price);
                        return;
                    }
                    if (!SvermBrood.Hatch(hive, kind))
                        SvermBiomass.Refund(hive.transform, kind.Price);
                },
                // This kind's own cooldown.
                Cooldown = () => kind.Cooldown,
            };
        }

        /// <summary>
        /// The order of checks fixes which reason the player sees: a null good or hive, then the
        /// good's own refusal, then the cooldown, then the price.
        /// </summary>
        public static string RefusalFor(Good good, SvermHiveBehaviour hive)
        {
            if (good == null || hive == null) return ModText.Get("rov_sverm_refusal_no_hive");

            string refusal = good.Refusal != null ? good.Refusal(hive) : null;
            if (refusal != null) return refusal;

            // Times under a minute are shown in seconds and longer ones in whole minutes by
            // integer division: 125 seconds left reads as 2 minutes.
            long working = CooldownLeft(hive.transform, good);
            if (working > 0)
                return working < 60
                    ? ModText.Get("rov_sverm_refusal_working_s", working)
                    : ModText.Get("rov_sverm_refusal_working_m", working / 60);

            if (SvermBiomass.Bank(hive.transform) < good.Price)
                return ModText.Get("rov_msg_sverm_not_enough_biomass_bank");

            return null;
        }

        public static bool Buy(Good good, SvermHiveBehaviour hive, Player player)
        {
            string refusal = RefusalFor(good, hive);
            if (refusal != null)
            {
                if (player != null) player.Message(MessageHud.MessageType.Center, refusal);
                return false;
            }
            // Spend can still fail after RefusalFor has passed, and it is reported as a shortfall
            // in the bank.
            if (!SvermBiomass.Spend(hive.transform, good.Price))
            {
                if (player != null) player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_not_enough_biomass_bank"));
                return false;
            }
            // A snapshot taken after spending. Any refund during Deliver lifts the bank above it.
            var banked = SvermBiomass.Bank(hive.transform);
            good.Deliver?.Invoke(hive);
            if (SvermBiomass.Bank(hive.transform) <= banked)
                StampCooldown(hive.transform, good.Id);
            if (player != null) player.Message(MessageHud.MessageType.Center, good.Name);
            return true;
        }

        /// <summary>
        /// Returns the whole seconds left, or 0. With a stamp at 1000 and a cooldown of 900.7, the
        /// cooldown truncates so ready is 1900, and at now 1500 the result is 400. The cooldown is
        /// computed on each call, so a changed day length or config also moves stamps already
        /// written.
        /// </summary>
        private static long CooldownLeft(Transform nest, Good good)
        {
            ZNetView view = nest != null ? nest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return 0;
            long bought = view.GetZDO().GetLong(CooldownKey(good.Id), 0L);
            // A stamp of 0 or less reads as never bought.
            if (bought <= 0) return 0;
            float cooldown = good.Cooldown != null ? good.Cooldown() : 0f;
            if (cooldown <= 0f) return 0;
            long ready = bought + (long)cooldown;
            long now = WorldSecond();
            return now < ready ? ready - now : 0;
        }

        /// <summary>
        /// Writes the purchase time onto the nest's ZDO, claiming ownership first, so every player
        /// of that nest shares the cooldown.
        /// </summary>
        private static void StampCooldown(Transform nest, string id)
        {
            ZNetView view = nest != null ? nest.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            if (!view.IsOwner()) view.ClaimOwnership();
            view.GetZDO().Set(CooldownKey(id), WorldSecond());
        }

        private static string CooldownKey(string id) => "RacesOfValheim_SvermBought_" + id;

        /// <summary>
        /// Falls back to 1800 seconds when no EnvMan exists.
        /// </summary>
        private static float DayLength() =>
            EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;

        /// <summary>
        /// Returns 0 without ZNet. CooldownLeft treats a 0 stamp as no purchase.
        /// </summary>
        private static long WorldSecond() =>
            ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
    }
}
