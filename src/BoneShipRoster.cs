/*
 * Keeps one bone ship's crew book in her networked record and acts on it from a half-second timer
 * on the peer that owns her. Bone fragments given at her altar are sent to the owner, which turns
 * each 20 into a paid place, melee before ranged. Empty paid places are filled aboard one at a
 * time, and the aboard total is published as her rowers. While she lies still, men aboard are put
 * ashore one per step as tamed thralls tagged with her uid. Once she is under way, or when they
 * are recalled or stand on her deck, they are taken back aboard and their objects destroyed. Every
 * two seconds one archer per fitted post is kept, and when she is destroyed her tagged thralls are
 * killed and her archers removed.
 */
using System.Collections.Generic;

using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>A bone ship's own book of skeletons, and the man who reads it.</summary>
    public class BoneShipRoster : MonoBehaviour
    {
        /// <summary>
        /// Her aboard total of both kinds, kept current in her record by PublishRowers on each
        /// tick.
        /// </summary>
        public const string KeyRowers = "RoV_bshRowers";

        /// <summary>A raised thrall's reference back to its ship.</summary>
        public const string KeyShip = "RoV_bshShip";
        /// <summary>
        /// Her network view: every count below lives in its record, so all peers read the same
        /// book, but it is changed only on the peer that owns her.
        /// </summary>
        private ZNetView          m_nview;
        private Ship              m_ship;
        private Rigidbody         m_body;
        /// <summary>
        /// Tick adds 0.5 s per run to m_archerTimer, so archers are checked on every fourth tick.
        /// </summary>
        private const float       ArcherCheckSeconds = 2f;

        // A post left without an archer this long gets a new one.
        private const float       ArcherGraceSeconds = 4f;
        private float             m_archerTimer;

        /// <summary>
        /// Bone fragments held toward the next paid place; after a feed this is below 20 unless
        /// every place is bought.
        /// </summary>
        private const string      KeyBones        = "RoV_bshBones";
        /// <summary>
        /// Paid places per kind, bought in RPC_Feed; nothing in this class lowers them.
        /// </summary>
        private const string      KeySlotsMelee   = "RoV_bshSlotsM";
        private const string      KeySlotsRanged  = "RoV_bshSlotsR";
        /// <summary>
        /// Men held aboard per kind, who have no object in the world; boarding and refills raise
        /// these, landings lower them, and SetAboard clamps them at zero.
        /// </summary>
        private const string      KeyAboardMelee  = "RoV_bshAbM";
        private const string      KeyAboardRanged = "RoV_bshAbR";
        /// <summary>
        /// Set when someone boards at anchor; it blocks landings until she has been moving for
        /// UnderwaySeconds.
        /// </summary>
        private const string      KeyHold         = "RoV_bshHold";
        /// <summary>
        /// Seconds each archer post has gone without a live archer, indexed by post number;
        /// replaced, and so zeroed, whenever the post count changes.
        /// </summary>
        private float[]           m_postEmptyFor = new float[0];

        // How often the roster is checked.
        private const float       TickSeconds   = 0.5f;

        // Docked this long and the crew comes ashore.
        // Any movement starts the count again.
        private const float       DockedSeconds   = 2.5f;
        /// <summary>
        /// Moving this long counts as under way: followers then board from anywhere in range, and
        /// the hold lifts.
        /// </summary>
        private const float       UnderwaySeconds = 1.0f;

        // One exit every this long while they fit.
        private const float       StepSeconds  = 0.8f;

        // Beneath this, she's docked.
        private const float       StillSpeed = 0.6f;

        // Further off than this and they're not taken aboard.
        private const float       BoardRange = 20f;

        /// <summary>
        /// At most 12 recent landing spots, oldest dropped first, so successive landings spread
        /// out; cleared whenever she moves.
        /// </summary>
        private readonly List<Vector3> m_recentLandings = new List<Vector3>();

        /// <summary>
        /// The landing search reaches this many metres beyond its first ring.
        /// </summary>
        private const float       LandingBand   = 10f;

        /// <summary>
        /// Ground must stand at least this far above the water level to be landed on.
        /// </summary>
        private const float       LandingMargin = 0.25f;

        /// <summary>
        /// Recalled men farther off than this are not called back by WalkRecalled.
        /// </summary>
        private const float       RecallReach = 80f;
        /// <summary>
        /// Still and moving time exclude each other: each tick adds to one and zeroes the other.
        /// </summary>
        private float             m_stillTime;
        private float             m_movingTime;
        /// <summary>
        /// Counts down by 0.5 per tick, and each boarding or landing resets it to StepSeconds. From
        /// 0.8 the next tick leaves 0.3 and still waits, the one after reaches -0.2 and acts, so at
        /// most one man moves every second tick.
        /// </summary>
        private float             m_stepTimer;
        /// <summary>
        /// Seconds an empty paid place has waited; it only advances on the owner, so hovers on
        /// other peers show no countdown.
        /// </summary>
        private float             m_refillTimer;
        /// <summary>
        /// Counts successful landing searches; each one turns the next search's starting bearing by
        /// 47 degrees.
        /// </summary>
        private int               m_deployIndex;
        /// <summary>
        /// Keeps the no-shore notice to one per stop.
        /// </summary>
        private bool              m_toldNoShore;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_ship  = GetComponent<Ship>();
            m_body  = GetComponent<Rigidbody>();

            // Without a live record no RPC handler is registered and Tick never starts on this
            // peer.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }

            // Registered on every peer that has her, but RPC_Feed acts only on her owner.
            m_nview.Register<string, int>("RoV_BshFeed", RPC_Feed);

            // Stop the moment she's broken, so nobody is taken off a hull
            // that no longer floats.
            WearNTear wear = GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_onDestroyed += OnDestroyed;
            }

            // First run after 2 s (four intervals), then every 0.5 s; Tick returns at once on
            // peers that do not own her.
            InvokeRepeating(nameof(Tick), TickSeconds * 4f, TickSeconds);
        }

        /// <summary>Wires the altar's use and hover to this roster.</summary>
        public void Bind(Switch altar)
        {
            if (altar == null)
            {
                return;
            }

            // Replaces the altar's own callbacks, so its use and hover go only through this
            // roster.
            altar.m_onUse   = OnUse;
            altar.m_onHover = Hover;
        }

        /// <summary>
        /// Swallows every use with an item in hand, and feeds when the item is bone.
        /// </summary>
        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            // Any held item is claimed, so the game does nothing else with it.
            return Use(user, item) || item != null;
        }

        /// <summary>
        /// Only a player can feed, and only with bone fragments; returns true when some were taken.
        /// </summary>
        private bool Use(Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null || item == null)
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefabName != "BoneFragments")
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");
                return false;
            }

            int held = m_nview.GetZDO().GetInt(KeyBones, 0);
            // Room in fragments is open places times 20, less what is already held. With a cap of
            // 6, 4 places paid and 7 held, room is 2 * 20 - 7 = 33.
            int room = (TotalCap() - PaidSlots()) * 20 - held;
            if (room <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return false;
            }

            // At least one fragment is taken even from a stack of zero; a stack of 50 against room
            // 33 takes 33 and leaves 17 in hand.
            int take = Mathf.Min(Mathf.Max(1, item.m_stack), room);
            player.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name + " x" + take);
            inventory.RemoveItem(item, take);

            // The count goes to her owner, who alone changes the book; the fragments have already
            // left this player's inventory.
            m_nview.InvokeRPC("RoV_BshFeed", prefabName, take);
            return true;
        }

        /// <summary>Owner-side feed, whoever stood at the altar.</summary>
        private void RPC_Feed(long sender, string prefabName, int count)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }

            // Checked again here because the handler takes the prefab name from the sender.
            if (prefabName != "BoneFragments")
            {
                return;
            }

            // A zero or negative count is taken as one fragment.
            if (count < 1)
            {
                count = 1;
            }

            int pool = m_nview.GetZDO().GetInt(KeyBones, 0) + count;
            // Each 20 in the pool buys one place until every place is paid. With 7 held and 33
            // fed, a pool of 40 buys two places and ends at 0; anything that cannot buy a place
            // stays in the pool.
            while (pool >= 20 && PaidSlots() < TotalCap())
            {
                pool -= 20;
                // Melee places fill first.
                if (Slots("SkeletonMelee") < MeleeCap())
                {
                    SetSlots("SkeletonMelee", Slots("SkeletonMelee") + 1);
                }
                else
                {
                    SetSlots("SkeletonRanged", Slots("SkeletonRanged") + 1);
                }
            }

            m_nview.GetZDO().Set(KeyBones, pool);
        }

        private string Hover()
        {
            // Each kind is shown as men standing in the world plus men aboard, against paid places
            // and cap; the last figure is the aboard total alone.
            int melee  = CountDeployed("SkeletonMelee");
            int ranged = CountDeployed("SkeletonRanged");
            int aboard = Aboard("SkeletonMelee") + Aboard("SkeletonRanged");

            string text = ModText.Get("rov_hover_boneship_roster", melee + Aboard("SkeletonMelee"), Slots("SkeletonMelee"), MeleeCap(), ranged + Aboard("SkeletonRanged"), Slots("SkeletonRanged"), RangedCap(), aboard);

            int held = m_nview.GetZDO().GetInt(KeyBones, 0);
            int openSlots = TotalCap() - PaidSlots();
            text += openSlots > 0
                ? ModText.Get("rov_hover_skeleton_bone_toward_next_places", held, 20, openSlots)
                : ModText.Get("rov_hover_skeleton_every_place_bought");

            if (m_refillTimer > 0f)
            {
                // Seconds left of the 20-second refill wait, which takes its length from
                // BoardRange; never shown as less than 1.
                int wait = Mathf.Max(1, Mathf.CeilToInt(BoardRange - m_refillTimer));
                text += ModText.Get("rov_hover_skeleton_next_rises_s", wait);
            }

            text += ModText.Get("rov_hover_boneship_bone_hand");
            return Localization.instance.Localize("$rov_piece_boneship_altar_name (" + text + ")");
        }

        // ---------------------------------------------------------------
        // The book itself.
        // ---------------------------------------------------------------

        private void Tick()
        {
            // Only the owner runs the book, so every count is changed by a single peer.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            if (m_ship == null)
            {
                return;
            }

            // Refill and the rowers count run on every tick, before the still and step checks, so
            // they carry on while she sails.
            Refill();
            PublishRowers();

            m_archerTimer += TickSeconds;
            if (m_archerTimer >= ArcherCheckSeconds)
            {
                // Passes the gathered 2 seconds as the time each empty post has waited.
                TickArchers(m_archerTimer);
                m_archerTimer = 0f;
            }

            // Anchored means her speed is set to stop and she drifts slower than 0.6 m/s; without
            // a rigidbody the setting alone decides.
            bool anchored = m_ship.GetSpeedSetting() == Ship.Speed.Stop
                && (m_body == null || m_body.velocity.magnitude < StillSpeed);

            if (anchored)
            {
                m_stillTime += TickSeconds;
                m_movingTime = 0f;
            }
            else
            {
                m_movingTime += TickSeconds;
                m_stillTime = 0f;

                // Under way again: the no-shore notice and recent landings
                // start afresh.
                m_toldNoShore = false;
                m_recentLandings.Clear();
            }

            // The hold lifts only after a full second under way, so a brief drift at anchor does
            // not release it.
            if (!anchored && m_movingTime >= UnderwaySeconds && m_nview.GetZDO().GetBool(KeyHold, false))
            {
                m_nview.GetZDO().Set(KeyHold, false);
            }

            // Recalled men are sent walking on every tick, whatever the step timer says.
            WalkRecalled();

            m_stepTimer -= TickSeconds;
            if (m_stepTimer > 0f)
            {
                return;
            }

            // Once under way, followers board wherever they stand.
            bool underway = !anchored && m_movingTime >= UnderwaySeconds;

            // Boarding comes before anything goes back out.
            if (BoardOne(underway) != null)
            {
                // Boarding and landing share this timer, so one man moves per step at most.
                m_stepTimer = StepSeconds;

                if (anchored)
                {
                    // Boarded at anchor: no more landings until she has
                    // moved again.
                    m_nview.GetZDO().Set(KeyHold, true);
                }
                return;
            }

            // Landing needs 2.5 s of stillness, no hold, and someone aboard. A failed try leaves
            // the timer at or below zero, so the next tick tries again.
            if (anchored && m_stillTime >= DockedSeconds && !m_nview.GetZDO().GetBool(KeyHold, false) && TryDeploy())
            {
                m_stepTimer = StepSeconds;
            }
        }

        // ---------------------------------------------------------------
        // Those stood aboard.
        // ---------------------------------------------------------------

        /// <summary>
        /// A paid place with nobody in it is filled aboard after a wait,
        /// melee first.
        /// </summary>
        private void Refill()
        {
            // Refilling takes nobody from the world; it only raises the aboard count of the first
            // kind that has an unfilled paid place.
            string kind = FirstEmptyKind();
            if (kind == null)
            {
                m_refillTimer = 0f;
                return;
            }

            // The wait takes 40 ticks of 0.5 s and drops back to zero whenever no place is empty,
            // so a place filled by boarding ends the wait.
            m_refillTimer += TickSeconds;

            // One every BoardRange seconds.
            if (m_refillTimer < BoardRange)
            {
                return;
            }

            m_refillTimer = 0f;
            SetAboard(kind, Aboard(kind) + 1);
        }

        /// <summary>
        /// A place is empty when paid places exceed men of that kind standing plus men aboard.
        /// Melee is checked first, so ranged waits until melee is full; with 3 melee paid, 1
        /// standing and 1 aboard, melee is returned.
        /// </summary>
        private string FirstEmptyKind()
        {
            if (Slots("SkeletonMelee") - CountDeployed("SkeletonMelee") - Aboard("SkeletonMelee") > 0)
            {
                return "SkeletonMelee";
            }
            if (Slots("SkeletonRanged") - CountDeployed("SkeletonRanged") - Aboard("SkeletonRanged") > 0)
            {
                return "SkeletonRanged";
            }
            return null;
        }

        private void PublishRowers()
        {
            int rowers = Aboard("SkeletonMelee") + Aboard("SkeletonRanged");
            // Written only when the value differs; a missing key reads as -1, so a total of zero
            // is still written the first time.
            if (m_nview.GetZDO().GetInt(KeyRowers, -1) != rowers)
            {
                m_nview.GetZDO().Set(KeyRowers, rowers);
            }
        }

        // ---------------------------------------------------------------
        // Going ashore.
        // ---------------------------------------------------------------

        /// <summary>
        /// One man from those stood aboard is put ashore on dry ground near
        /// her, tamed and following her master.
        /// </summary>
        private bool TryDeploy()
        {
            int meleeAboard  = Aboard("SkeletonMelee");
            int rangedAboard = Aboard("SkeletonRanged");

            if (meleeAboard + rangedAboard == 0)
            {
                return false;
            }

            // No dry ground near her: nowhere to land.
            if (!FindLanding(out Vector3 landing))
            {
                // Told once, and only to a player close by.
                if (!m_toldNoShore && Player.m_localPlayer != null
                    && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 40f)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_boneship_no_shore"));
                }
                // Set even when no player was near enough to see it, so the notice is spent for
                // this stop either way.
                m_toldNoShore = true;
                return false;
            }

            // The kind with more aboard lands first, melee on a tie, which evens the counts; with
            // 2 melee and 3 ranged aboard, a ranged thrall lands.
            string kind = meleeAboard >= rangedAboard ? "SkeletonMelee" : "SkeletonRanged";
            string prefabName = kind == "SkeletonRanged"
                ? "SkeletonThrall_Ranged"
                : "SkeletonThrall_Melee";

            // Without the prefab nothing is spawned and the aboard count is left as it was.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[BoneShip] No '" + prefabName + "' in ZNetScene; nothing can come ashore.");
                return false;
            }

            GameObject raised = Object.Instantiate(prefab, landing,
                Quaternion.Euler(0f, Random.Range(0, 360), 0f));

            MonsterAI ai = raised.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.MakeTame();
            }

            Character character = raised.GetComponent<Character>();
            if (character != null)
            {
                character.SetTamed(true);
            }

            ZNetView nview = raised.GetComponent<ZNetView>();
            if (nview != null && nview.GetZDO() != null)
            {
                // Tags him with her uid; BelongsHere, and through it boarding, recall, counting
                // and OnDestroyed, finds her men only by this tag.
                nview.GetZDO().Set(KeyShip, m_nview.GetZDO().m_uid);
            }

            // With no master he follows nobody, and a man who does not follow her master boards
            // again only when recalled.
            Player master = Master();
            if (ai != null && master != null)
            {
                ai.SetFollowTarget(master.gameObject);
            }

            // He now stands in the world, so he leaves the aboard count and enters CountDeployed,
            // and his paid place stays filled.
            SetAboard(kind, Aboard(kind) - 1);

            // Remember the spot so the next one lands elsewhere.
            m_recentLandings.Add(landing);
            // Twelve spots at most; the oldest is dropped first.
            if (m_recentLandings.Count > 12)
            {
                m_recentLandings.RemoveAt(0);
            }
            return true;
        }

        /// <summary>
        /// Searches rings around her for ground above the waterline that no
        /// recent landing is standing on.
        /// </summary>
        private bool FindLanding(out Vector3 landing)
        {
            // Stays at zero when the search fails.
            landing = Vector3.zero;
            if (ZoneSystem.instance == null)
            {
                return false;
            }

            // The search starts clear of her hull, at half her length or 4 m, whichever is
            // greater.
            float reach = Mathf.Max(BoneShip.HalfLengthOf(this), 4f);
            float dryLevel = ZoneSystem.instance.m_waterLevel + LandingMargin;

            // Rings 1.5 m apart, the first at reach + 1.5 and none beyond reach + 11.5; with reach
            // 4 that gives seven rings from 5.5 to 14.5 m, and the nearest dry point wins.
            for (float ring = reach + 1.5f; ring <= reach + 1.5f + LandingBand; ring += 1.5f)
            {
                for (int step = 0; step < 24; step++)
                {
                    // 24 bearings 15 degrees apart cover the full circle; m_deployIndex * 47 turns
                    // the start, so searches 0, 1 and 2 begin at 0, 47 and 94 degrees.
                    float angle = (m_deployIndex * 47f + step * 15f) * Mathf.Deg2Rad;
                    Vector3 probe = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                    float ground = ZoneSystem.instance.GetGroundHeight(probe);

                    if (ground < dryLevel || NearRecent(probe))
                    {
                        continue;
                    }

                    // Placed 0.5 m above the ground; the index advances only on success.
                    landing = new Vector3(probe.x, ground + 0.5f, probe.z);
                    m_deployIndex++;
                    return true;
                }
            }

            return false;
        }

        private bool NearRecent(Vector3 point)
        {
            foreach (Vector3 recent in m_recentLandings)
            {
                Vector3 offset = recent - point;
                offset.y = 0f;
                // 1.96 is 1.4 squared: a probe within 1.4 m of a recent landing, measured flat, is
                // refused.
                if (offset.sqrMagnitude < 1.96f)
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Boarding.
        // ---------------------------------------------------------------

        /// <summary>
        /// The nearest of hers inside her range who has been recalled, or who
        /// follows her master and may board, takes his place aboard.
        /// </summary>
        /// <param name="underway">
        /// True once she has been moving: followers board wherever they stand.
        /// Otherwise only those already on her deck do.
        /// </param>
        private string BoardOne(bool underway)
        {
            // May be null, and then only recalled men can board.
            Player owner = Master();

            Character       chosen  = null;
            RaisedThrall    chosenAi = null;
            bool            recalled = false;
            // Starts at 20 m squared, so nobody beyond BoardRange is chosen; the nearest eligible
            // man wins.
            float           bestSqr  = BoardRange * BoardRange;

            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate.IsDead() || !BelongsHere(candidate))
                {
                    continue;
                }

                RaisedThrall ai = candidate.GetComponent<RaisedThrall>();
                if (ai == null)
                {
                    continue;
                }

                bool wanted = IsRecalled(candidate);
                // A follower of her master boards once she is under way, or, at anchor, only if he
                // already stands on her deck.
                bool arrived = owner != null && ai.IsFollowing(owner) && (underway || OnDeck(candidate));

                if (!wanted && !arrived)
                {
                    continue;
                }

                float sqr = (candidate.transform.position - transform.position).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    chosen = candidate;
                    chosenAi = ai;
                    // Records why the chosen man qualified; Tick only checks for null.
                    recalled = wanted;
                }
            }

            if (chosen == null)
            {
                return null;
            }

            // Any kind other than ranged is counted as melee.
            string kind = chosenAi.Kind == "SkeletonRanged" ? "SkeletonRanged" : "SkeletonMelee";

            ZNetView view = chosen.GetComponent<ZNetView>();
            if (view != null)
            {
                // Ownership is claimed first, since the game removes a networked object's record
                // only on its owner.
                view.ClaimOwnership();
            }
            ZNetScene.instance.Destroy(chosen.gameObject);

            // He leaves the world and is counted aboard instead, so his paid place stays filled.
            SetAboard(kind, Aboard(kind) + 1);
            return recalled ? "recalled" : "following";
        }

        /// <summary>
        /// Anyone of hers who has been told to walk back towards her goes,
        /// even from ashore.
        /// </summary>
        /// <remarks>
        /// Only those beyond her boarding range and within recall reach.
        /// </remarks>
        private void WalkRecalled()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !BelongsHere(character) || !IsRecalled(character))
                {
                    continue;
                }

                // Inside 20 m BoardOne takes him aboard, and beyond 80 m he is not called; in
                // between the order is repeated on every tick.
                float dist = Vector3.Distance(character.transform.position, transform.position);
                if (dist <= BoardRange || dist > RecallReach)
                {
                    continue;
                }

                RaisedThrall ai = character.GetComponent<RaisedThrall>();
                if (ai != null)
                {
                    ai.WalkTo(transform.position);
                }
            }
        }

        /// <summary>
        /// Whether <paramref name="character"/> is standing on this ship's
        /// deck — inside the span of its own hull, athwartships and along.
        /// </summary>
        private bool OnDeck(Character character)
        {
            BoneShipFittings fittings = GetComponent<BoneShipFittings>();
            if (fittings == null || !fittings.TryHullExtent(out Bounds hull))
            {
                return false;
            }

            // The hull extent is in her local space, so his position is brought into it first,
            // taking her rotation into account. With no fittings or no extent nobody counts as on
            // deck.
            return hull.Contains(transform.InverseTransformPoint(character.transform.position));
        }

        /// <summary>
        /// Whether this man has been told to come back to her.
        /// </summary>
        private static bool IsRecalled(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            // Read from the man's own record; a missing flag means not recalled.
            return view != null && view.GetZDO() != null && view.GetZDO().GetBool("RoV_bshRecall", false);
        }

        // ---------------------------------------------------------------
        // Archers.
        // ---------------------------------------------------------------

        /// <summary>
        /// Keeps one archer per post: strays and duplicates are removed, and a
        /// post left empty past the grace time gets a new one.
        /// </summary>
        private void TickArchers(float elapsed)
        {
            BoneShipFittings fittings = GetComponent<BoneShipFittings>();
            if (fittings == null || fittings.ArcherPosts == null)
            {
                return;
            }

            int posts = fittings.ArcherPosts.Count;
            if (m_postEmptyFor.Length != posts)
            {
                // A new array zeroes every post's wait.
                m_postEmptyFor = new float[posts];
            }

            ZDO zdo = m_nview.GetZDO();
            ZDOID shipUid = zdo.m_uid;

            // Survey: archers on posts she no longer has, and duplicates, go.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                {
                    continue;
                }

                ZNetView nview = character.GetComponent<ZNetView>();
                // Only characters whose archer-ship key holds her uid count as her archers;
                // thralls are tagged under KeyShip.
                if (nview == null || nview.GetZDO() == null || nview.GetZDO().GetZDOID("RoV_bshArcherShip") != shipUid)
                {
                    continue;
                }

                int post = nview.GetZDO().GetInt("RoV_bshArcherPost", -1);

                if (post < 0 || post >= posts)
                {
                    RemoveArcher(character, nview, "a post this ship no longer has");
                    continue;
                }

                ZDOID expected = zdo.GetZDOID(SlotKey(post));
                ZDOID mine = nview.GetZDO().m_uid;

                // An unclaimed post adopts the first archer found on it, so any later archer on
                // that post in the same survey no longer matches and is removed.
                if (expected == ZDOID.None)
                {
                    // Nothing recorded against his post — taken as read.
                    zdo.Set(SlotKey(post), mine);
                    continue;
                }

                if (expected != mine)
                {
                    RemoveArcher(character, nview, "a duplicate on post " + post);
                }
            }

            // A post with no archer against it, possibly died, possibly never
            // come up at all.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("BoneShipArcher") : null;

            for (int i = 0; i < posts; i++)
            {
                ZDOID entry = zdo.GetZDOID(SlotKey(i));

                // A post is manned while its recorded uid still has a record; a destroyed archer
                // leaves none, so his post starts its wait.
                if (entry != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.GetZDO(entry) != null)
                {
                    m_postEmptyFor[i] = 0f;
                    continue;
                }

                // Checks come every 2 s, so a post is refilled on the second check that finds it
                // empty, about 4 s in.
                m_postEmptyFor[i] += elapsed;
                if (m_postEmptyFor[i] < ArcherGraceSeconds)
                {
                    continue;
                }

                // Zeroed even without a prefab, so the warning repeats only once per grace period.
                m_postEmptyFor[i] = 0f;

                if (prefab == null)
                {
                    Jotunn.Logger.LogWarning("[BoneShip] No '" + "BoneShipArcher" + "' in ZNetScene; the ship has no archer at post " + i + ".");
                    continue;
                }

                SpawnArcher(prefab, i, fittings.ArcherPosts[i]);
            }
        }

        /// <summary>The instance ZDO key holding this post's archer's uid.</summary>
        private static string SlotKey(int post)
        {
            return "RoV_bshArcher" + post;
        }

        /// <summary>Removes one of her archers.</summary>
        private void RemoveArcher(Character character, ZNetView view, string why)
        {
            Jotunn.Logger.LogInfo("[BoneShip] '" + name + "': removing an archer - " + why + ".");
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(character.gameObject);
        }

        /// <summary>Raises one archer onto his platform — mounted, owned by this ship.</summary>
        private void SpawnArcher(GameObject prefab, int post, BoneShipFittings.ArcherPost archer)
        {
            // The post's offset is in her local space; he is raised at its world position, facing
            // as she does.
            Vector3 position = transform.TransformPoint(archer.Local);

            GameObject raised = Object.Instantiate(prefab, position, transform.rotation);

            ZNetView nview = raised.GetComponent<ZNetView>();
            if (nview != null && nview.GetZDO() != null)
            {
                // Ties him to her and to his post.
                ZDO zdo = nview.GetZDO();
                // These tags tie him to her: the survey and OnDestroyed find her archers by the
                // ship uid and post stored here.
                zdo.Set("RoV_bshArcherShip", m_nview.GetZDO().m_uid);
                zdo.Set("RoV_bshArcherPoint", archer.Local);
                zdo.Set("RoV_bshArcherBust", archer.Bust);
                zdo.Set("RoV_bshArcherPost", post);

                // Claimed at once, so the next survey does not take him for a
                // stray.
                m_nview.GetZDO().Set(SlotKey(post), zdo.m_uid);

                Jotunn.Logger.LogInfo("[BoneShip] '" + name + "': archer raised on post " + post
                    + " at local " + string.Format("({0:F2}, {1:F2}, {2:F2}).", archer.Local.x, archer.Local.y, archer.Local.z));
            }

            MonsterAI ai = raised.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.MakeTame();
            }

            Character character = raised.GetComponent<Character>();
            if (character != null)
            {
                character.SetTamed(true);
            }
        }

        /// <summary>
        /// The ship went down: every thrall of hers dies and her archers are
        /// removed.
        /// </summary>
        private void OnDestroyed()
        {
            // Only her owner acts, so each man is killed once.
            if (m_nview == null || !m_nview.IsOwner())
            {
                return;
            }

            int drowned = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !BelongsHere(character))
                {
                    continue;
                }

                RaisedThrall ai = character.GetComponent<RaisedThrall>();
                if (ai != null)
                {
                    ai.Kill();
                }
                // Counted whether or not it had a RaisedThrall to kill.
                drowned++;
            }

            // A second pass removes her archers, who carry the archer-ship key and not KeyShip.
            ZDOID shipUid = m_nview.GetZDO().m_uid;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                {
                    continue;
                }

                ZNetView nview = character.GetComponent<ZNetView>();
                if (nview == null || nview.GetZDO() == null || nview.GetZDO().GetZDOID("RoV_bshArcherShip") != shipUid)
                {
                    continue;
                }

                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(character.gameObject);
            }

            // The message goes to this peer's local player, her owner's peer, who may not be her
            // master.
            if (drowned > 0 && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_boneship_sunk", drowned));
            }
        }

        // ---------------------------------------------------------------
        // Small helpers.
        // ---------------------------------------------------------------

        private Player Master()
        {
            Piece piece = GetComponent<Piece>();
            // With no Piece, a creator id of 0, or a creator not among current players, the
            // nearest player within 40 m is used, which may be nobody.
            long creator = piece != null ? piece.GetCreator() : 0L;

            if (creator != 0L)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player != null && player.GetPlayerID() == creator)
                    {
                        return player;
                    }
                }
            }

            return Player.GetClosestPlayer(transform.position, 40f);
        }

        private bool BelongsHere(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                return false;
            }

            // A character without a record never belongs to her.
            return view.GetZDO().GetZDOID(KeyShip) == m_nview.GetZDO().m_uid;
        }

        /// <summary>
        /// How many of this ship's own are standing somewhere — the count the
        /// hull actually carries, regardless of who is following whom.
        /// </summary>
        private int CountDeployed(string kind)
        {
            int count = 0;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !BelongsHere(character))
                {
                    continue;
                }

                RaisedThrall ai = character.GetComponent<RaisedThrall>();
                // A character without RaisedThrall counts as melee; dead ones are not counted.
                string own = ai != null && ai.Kind == "SkeletonRanged" ? "SkeletonRanged" : "SkeletonMelee";
                if (own == kind)
                {
                    count++;
                }
            }

            return count;
        }

        private int Slots(string kind)
        {
            // An invalid view reads as zero, here and in Aboard.
            return m_nview != null && m_nview.IsValid()
                ? m_nview.GetZDO().GetInt(kind == "SkeletonRanged" ? KeySlotsRanged : KeySlotsMelee, 0)
                : 0;
        }

        private void SetSlots(string kind, int value)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // Clamped so a count can never go below zero.
                m_nview.GetZDO().Set(kind == "SkeletonRanged" ? KeySlotsRanged : KeySlotsMelee,
                    Mathf.Max(0, value));
            }
        }

        private int Aboard(string kind)
        {
            return m_nview != null && m_nview.IsValid()
                ? m_nview.GetZDO().GetInt(kind == "SkeletonRanged" ? KeyAboardRanged : KeyAboardMelee, 0)
                : 0;
        }

        private void SetAboard(string kind, int value)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set(kind == "SkeletonRanged" ? KeyAboardRanged : KeyAboardMelee,
                    Mathf.Max(0, value));
            }
        }

        private int PaidSlots() => Slots("SkeletonMelee") + Slots("SkeletonRanged");
        /// <summary>
        /// Caps come from BoneShip for this ship; TotalCap bounds both the room in Use and the
        /// buying in RPC_Feed.
        /// </summary>
        private int MeleeCap()  => BoneShip.MeleeCapOf(this);
        private int RangedCap() => BoneShip.RangedCapOf(this);
        private int TotalCap()  => MeleeCap() + RangedCap();
    }
}
