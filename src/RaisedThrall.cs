/*
 * Keeps tamed thralls leashed to the point they were bound at, and carries player orders between
 * peers through keys on each thrall's ZDO. Stations register their transforms in one static list
 * shared by all thralls. Every two seconds the peer that owns a thrall kills it if its deadline
 * has passed or its station has been missing for the wither span. Otherwise, unless the thrall is
 * following someone, that peer re-pins its patrol to the wait point or the anchor. Interaction
 * (ToggleCommand) and emotes (GroupOrder) both end in SetFollowing and SetWaiting, which check the
 * player's race and the follower cap before writing state. Until Bind writes an anchor, the leash
 * has no home to return to.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using PrefabManager = Jotunn.Managers.PrefabManager;
using Logger = BepInEx.Logging.Logger;

namespace RacesOfValheim;

/// <summary>
/// A raised thrall kept as a tame. It keeps to the anchor it was bound at, or to a
/// wait point, unless it is following a player, and it reads its state from keys
/// on its own ZDO so every peer sees the same orders.
/// </summary>
public class RaisedThrall : MonoBehaviour
{
    /// <summary>
    /// A null transform or one already listed is ignored, so a station that registers twice still
    /// has one entry.
    /// </summary>
    public static void RegisterStation(Transform station)
    {
        if ((UnityEngine.Object)station != (UnityEngine.Object)null && !LiveStations.Contains(station))
            LiveStations.Add(station);
    }

    /// <summary>
    /// Removing a transform that is not listed does nothing. Destroyed stations that never
    /// unregister are pruned later, when StationStandsAt walks the list.
    /// </summary>
    public static void UnregisterStation(Transform station)
    {
        LiveStations.Remove(station);
    }

    /// <summary>
    /// True when any registered station lies within 0.5 units of the position, because the 0.25
    /// constant is compared against the squared distance. The list is walked backwards so that
    /// removing a destroyed entry does not skip the one after it.
    /// </summary>
    public static bool StationStandsAt(Vector3 position)
    {
        for (var index = LiveStations.Count - 1; index >= 0; --index)
        {
            var station = LiveStations[index];
            // Unity's overloaded equality makes a destroyed transform compare equal to null, so
            // stale entries are dropped here.
            if ((UnityEngine.Object)station == (UnityEngine.Object)null)
                LiveStations.RemoveAt(index);
            else if ((double)Vector3.SqrMagnitude(station.position - position) < (double)StationMatchDistance)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Caches the sibling components once, and any of them may be missing. The AI's roam range at
    /// spawn becomes the baseline that SetRoam restores. The leash check is scheduled to run every
    /// CheckInterval seconds, the first time after one interval.
    /// </summary>
    private void Awake()
    {
        this.m_character = this.gameObject.GetComponent<Character>();
        this.m_ai = this.gameObject.GetComponent<BaseAI>();
        this.m_monsterAI = this.gameObject.GetComponent<MonsterAI>();
        this.m_nview = this.gameObject.GetComponent<ZNetView>();
        this.m_roamRange = (UnityEngine.Object)this.m_ai != (UnityEngine.Object)null ? this.m_ai.m_randomMoveRange : 0.0f;
        this.InvokeRepeating("TickLeash", RaisedThrall.CheckInterval, RaisedThrall.CheckInterval);
    }

    /// <summary>
    /// Read from the ZDO so that all peers agree. An exact zero vector stands for no wait point, so
    /// a point at the world origin reads as unset. The value is null when the net view is missing
    /// or invalid.
    /// </summary>
    public Vector3? WaitPoint
    {
        get
        {
            if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid())
                return new Vector3?();
            var point = this.m_nview.GetZDO().GetVec3(RaisedThrall.KeyWaitPoint, Vector3.zero);
            return !(point == Vector3.zero) ? new Vector3?(point) : new Vector3?();
        }
    }

    public bool IsWaiting => this.WaitPoint.HasValue;

    /// <summary>
    /// Whether this thrall carries a ship link on its ZDO.
    /// </summary>
    public bool IsShipTroop
    {
        // Any ZDOID other than None under the ship key counts; the link is not checked against a
        // live ship.
        get
        {
            return (UnityEngine.Object)this.m_nview != (UnityEngine.Object)null
                && this.m_nview.IsValid()
                && this.m_nview.GetZDO().GetZDOID("RoV_bshShip") != ZDOID.None;
        }
    }

    /// <summary>
    /// Follows the same rule as WaitPoint: zero means unset. In this class only Bind writes it.
    /// </summary>
    public Vector3? Anchor
    {
        get
        {
            if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid())
                return new Vector3?();
            var point = this.m_nview.GetZDO().GetVec3(RaisedThrall.KeyAnchor, Vector3.zero);
            return !(point == Vector3.zero) ? new Vector3?(point) : new Vector3?();
        }
    }

    public string Kind => this.m_kind;

    /// <summary>
    /// True only when this player's own object is the follow target. A thrall following another
    /// player reads as not following.
    /// </summary>
    public bool IsFollowing(Player player)
    {
        return (UnityEngine.Object)this.m_monsterAI != (UnityEngine.Object)null
            && (UnityEngine.Object)player != (UnityEngine.Object)null
            && (UnityEngine.Object)this.m_monsterAI.GetFollowTarget() == (UnityEngine.Object)player.gameObject;
    }

    /// <summary>
    /// Stores the anchor and tames the creature through both its AI and its character. It then pins
    /// the patrol at once instead of waiting for the next leash tick. Nothing happens without a
    /// valid net view.
    /// </summary>
    public void Bind(Vector3 anchor)
    {
        if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid())
            return;
        this.m_nview.GetZDO().Set(RaisedThrall.KeyAnchor, anchor);
        if ((UnityEngine.Object)this.m_monsterAI != (UnityEngine.Object)null)
            this.m_monsterAI.MakeTame();
        if ((UnityEngine.Object)this.m_character != (UnityEngine.Object)null)
            this.m_character.SetTamed(true);
        this.GoHome();
    }

    /// <summary>
    /// Expiry is checked before wither, and both before the leash. A thrall that dies on this tick
    /// is therefore not also sent home.
    /// </summary>
    private void TickLeash()
    {
        // The owner makes the decision and writes it down; everyone else reads the ZDO. Without
        // this gate two peers both close to a thrall would both walk it back, and the two ZDO
        // writes it causes would race each other.
        if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid() || !this.m_nview.IsOwner())
            return;
        // Dead thralls are skipped so that Kill is not retried on a corpse.
        if ((UnityEngine.Object)this.m_character == (UnityEngine.Object)null || this.m_character.IsDead())
            return;
        if (this.TickExpiry())
            return;
        if (this.TickWither())
            return;
        // A thrall following someone is left to it.
        if ((UnityEngine.Object)this.m_monsterAI != (UnityEngine.Object)null
            && (UnityEngine.Object)this.m_monsterAI.GetFollowTarget() != (UnityEngine.Object)null)
            return;
        // Re-pinned on every tick, so a thrall that wandered or was pushed away drifts back to its
        // wait point or anchor.
        this.GoHome();
    }

    /// <summary>
    /// Marks this thrall to die once the given number of seconds has passed.
    /// </summary>
    public void SetExpiry(float seconds)
    {
        // Stores an absolute game-time deadline as DateTime ticks rather than a countdown, so any
        // peer that owns the ZDO can check it. Example: at game time T, SetExpiry(90) stores T
        // plus 90 seconds, and the first leash tick at or past that point kills the thrall, at
        // most about two seconds late. A later call overwrites the deadline.
        if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid() || (UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null)
            return;
        this.m_nview.GetZDO().Set(RaisedThrall.KeyExpiresAt, (ZNet.instance.GetTime() + TimeSpan.FromSeconds((double)seconds)).Ticks);
    }

    private bool TickExpiry()
    {
        // Zero ticks means no deadline was ever set.
        var ticks = this.m_nview.GetZDO().GetLong(RaisedThrall.KeyExpiresAt, 0L);
        if (ticks == 0L || ZNet.instance.GetTime() < new DateTime(ticks))
            return false;
        this.Kill();
        return true;
    }

    /// <summary>
    /// Kills a thrall whose station has been gone from its anchor for the wither
    /// span. The clock starts only once the thrall is close enough to the anchor,
    /// and a station standing there again stops it.
    /// </summary>
    private bool TickWither()
    {
        // A thrall with no anchor never withers.
        var anchor = this.Anchor;
        if (!anchor.HasValue || (UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null)
            return false;

        var orphanTicks = this.m_nview.GetZDO().GetLong(RaisedThrall.KeyOrphanAt, 0L);
        // The clock is not running yet. The distance test is squared, so the default range of 20
        // compares against 400. Starting the clock never kills the thrall on the same tick.
        if (orphanTicks == 0L)
        {
            if ((double)Vector3.SqrMagnitude(this.transform.position - anchor.Value) > (double)this.m_homeCheckRange * (double)this.m_homeCheckRange)
                return false;
            if (RaisedThrall.StationStandsAt(anchor.Value))
                return false;
            this.MarkOrphaned();
            return false;
        }

        // Once the clock is running, proximity no longer matters, and a station found at the
        // anchor again resets the clock to zero.
        if (RaisedThrall.StationStandsAt(anchor.Value))
        {
            this.m_nview.GetZDO().Set(RaisedThrall.KeyOrphanAt, 0L);
            return false;
        }
        // Example: with m_witherSeconds at 60, a clock started at game time T kills the thrall on
        // the first tick at or after T plus 60 seconds.
        if ((ZNet.instance.GetTime() - new DateTime(orphanTicks)).TotalSeconds < (double)this.m_witherSeconds)
            return false;

        // The station has been gone long enough.
        this.Kill();
        return true;
    }

    /// <summary>
    /// Records that the thrall's station is gone, so the wither clock starts.
    /// Does nothing if the clock is already running; claims ownership to write it.
    /// </summary>
    public void MarkOrphaned()
    {
        // Public so the clock can be started outside the leash tick. An existing timestamp is
        // kept, so repeated calls do not push the wither deadline back.
        if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid() || (UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null)
            return;
        if (this.m_nview.GetZDO().GetLong(RaisedThrall.KeyOrphanAt, 0L) != 0L)
            return;
        this.m_nview.ClaimOwnership();
        this.m_nview.GetZDO().Set(RaisedThrall.KeyOrphanAt, ZNet.instance.GetTime().Ticks);
    }

    private void GoHome()
    {
        // A wait point wins over the anchor, with a tighter roam around it.
        if ((UnityEngine.Object)this.m_ai == (UnityEngine.Object)null)
            return;
        // Wait roam examples: a baseline of 10 gives min(2.5, 10) = 2.5, and a baseline of 1.5
        // gives 1.5. A baseline of 0 falls back to 2.5, but SetRoam then writes nothing.
        var waitPoint = this.WaitPoint;
        if (waitPoint.HasValue)
        {
            this.SetRoam(Mathf.Min(RaisedThrall.WaitRoam, this.m_roamRange > 0.0f ? this.m_roamRange : RaisedThrall.WaitRoam));
            this.PinPatrol(waitPoint.Value);
            return;
        }
        // Returning to the anchor restores the spawn-time roam, undoing any tightened wait roam.
        this.SetRoam(this.m_roamRange);
        var anchor = this.Anchor;
        // With neither a wait point nor an anchor, the patrol point is left as it is.
        if (!anchor.HasValue)
            return;
        this.PinPatrol(anchor.Value);
    }

    /// <summary>
    /// Sends the thrall to a point by pinning its patrol there.
    /// </summary>
    public void WalkTo(Vector3 point)
    {
        // Only moves the patrol point. If a wait point or anchor is set, the owner's next leash
        // tick re-pins the patrol there unless the thrall is following someone.
        if ((UnityEngine.Object)this.m_ai != (UnityEngine.Object)null)
            this.PinPatrol(point);
    }

    private void PinPatrol(Vector3 point)
    {
        // Calls BaseAI.SetPatrolPoint when reflection found it at type load. Otherwise the patrol
        // point and the patrol flag fields are written directly.
        if (RaisedThrall.SetPatrolPointMethod != (MethodInfo)null)
        {
            RaisedThrall.SetPatrolPointMethod.Invoke((object)this.m_ai, new object[] { (object)point });
            return;
        }
        var traverse = Traverse.Create((object)this.m_ai);
        traverse.Field("m_patrolPoint").SetValue((object)point);
        traverse.Field("m_patrol").SetValue((object)true);
    }

    private void SetRoam(float range)
    {
        // Only AIs that had a positive roam range at spawn are changed, so one spawned with zero
        // keeps zero.
        if ((UnityEngine.Object)this.m_ai != (UnityEngine.Object)null && (double)this.m_roamRange > 0.0)
            this.m_ai.m_randomMoveRange = range;
    }

    /// <summary>
    /// Drops any wait point and the recall flag, claiming the ZDO to write them.
    /// </summary>
    private void ClearStay()
    {
        if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid())
            return;
        // After an order, the commanding peer owns the ZDO, so its writes are kept and it is the
        // peer that runs the leash ticks.
        this.m_nview.ClaimOwnership();
        // Zero is what counts as no wait point.
        this.m_nview.GetZDO().Set(RaisedThrall.KeyWaitPoint, Vector3.zero);
        // Any order that goes through here resets recall, including sending a ship troop home,
        // which sets it again afterwards.
        this.m_nview.GetZDO().Set(RaisedThrall.KeyRecall, false);
    }

    /// <summary>
    /// Whether the player may command this thrall: anyone if it names no commanding race or
    /// it is a ship troop, otherwise only a player whose race matches.
    /// </summary>
    public bool MayBeCommandedBy(Player player)
    {
        // Checks run cheapest first: an empty race, then the ship link, then the player's stored
        // Race entry. The race comparison is exact and case-sensitive, and a player with no Race
        // entry is refused.
        if ((UnityEngine.Object)player == (UnityEngine.Object)null)
            return false;
        // An empty designation answers to anyone.
        if (string.IsNullOrEmpty(this.m_commandingRace))
            return true;
        // A ship's troops answer to anyone, whatever race raised them.
        if (this.IsShipTroop)
            return true;
        string race;
        return player.m_customData != null
            && player.m_customData.TryGetValue("Race", out race)
            && race == this.m_commandingRace;
    }

    /// <summary>
    /// Sets this thrall following the player, or sends it home. Returns whether
    /// the order was taken, so callers can decide whether to announce it.
    /// </summary>
    public bool SetFollowing(Player player, bool follow, bool announce)
    {
        // A missing player, MonsterAI or Character refuses the order silently, without any
        // message.
        if ((UnityEngine.Object)player == (UnityEngine.Object)null
            || (UnityEngine.Object)this.m_monsterAI == (UnityEngine.Object)null
            || (UnityEngine.Object)this.m_character == (UnityEngine.Object)null)
            return false;

        // The refusal text is passed to the message as stored, without going through ModText.
        if (!this.MayBeCommandedBy(player))
        {
            if (announce)
                player.Message(MessageHud.MessageType.Center, this.m_refusalMessage, 0, (Sprite)null);
            return false;
        }

        // Sending home clears the wait point first, so GoHome falls through to the anchor. The
        // recall flag is set after ClearStay, which would otherwise wipe it.
        if (!follow)
        {
            this.ClearStay();
            this.m_monsterAI.SetFollowTarget((GameObject)null);
            this.GoHome();
            // A ship troop sent home is flagged for recall.
            if (this.IsShipTroop)
                this.m_nview.GetZDO().Set(RaisedThrall.KeyRecall, true);
            if (announce)
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_thrall_returns", (object)this.m_character.m_name), 0, (Sprite)null);
            return true;
        }

        // Counts living thralls of the same kind that are currently following this player.
        // Example: with m_maxFollowers at 2 and two already following, a third is refused; 0
        // refuses every follow order, and -1 skips the check.
        if (this.m_maxFollowers >= 0 && RaisedThrall.CountFollowers(player, this.m_kind) >= this.m_maxFollowers)
        {
            if (announce)
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_thrall_only_may_walk_with", (object)this.m_maxFollowers), 0, (Sprite)null);
            return false;
        }

        // Leaves any wait or recall state and restores the full roam. It also drops the pinned
        // patrol point, so the AI does not keep heading back to it while following.
        this.ClearStay();
        this.SetRoam(this.m_roamRange);
        if ((UnityEngine.Object)this.m_ai != (UnityEngine.Object)null)
            this.m_ai.ResetPatrolPoint();
        this.m_monsterAI.SetFollowTarget(player.gameObject);
        if (announce)
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_thrall_follows", (object)this.m_character.m_name), 0, (Sprite)null);
        return true;
    }

    /// <summary>
    /// Holds this thrall at the spot the order was given. The point is written
    /// where the ZDO can be read, so every peer holds the same window rather than
    /// each keeping its own.
    /// </summary>
    public bool SetWaiting(Player player, bool announce)
    {
        if ((UnityEngine.Object)player == (UnityEngine.Object)null
            || (UnityEngine.Object)this.m_monsterAI == (UnityEngine.Object)null
            || (UnityEngine.Object)this.m_character == (UnityEngine.Object)null)
            return false;
        if ((UnityEngine.Object)this.m_nview == (UnityEngine.Object)null || !this.m_nview.IsValid())
            return false;

        if (!this.MayBeCommandedBy(player))
        {
            if (announce)
                player.Message(MessageHud.MessageType.Center, this.m_refusalMessage, 0, (Sprite)null);
            return false;
        }

        // ClearStay runs first, dropping the recall flag and claiming ownership. The wait point is
        // then the thrall's own position, not the player's.
        this.ClearStay();
        this.m_nview.GetZDO().Set(RaisedThrall.KeyWaitPoint, this.transform.position);
        this.m_monsterAI.SetFollowTarget((GameObject)null);
        // GoHome now finds the wait point and pins the patrol there, using the tight wait roam.
        this.GoHome();

        if (announce)
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_thrall_waits", (object)this.m_character.m_name), 0, (Sprite)null);
        return true;
    }

    /// <summary>
    /// Cycles the order: a thrall following the player is told to wait, a waiting
    /// one is sent home, and any other follows. A thrall with an escort count also
    /// gives the order to up to that many thralls of other kinds bound at its anchor.
    /// </summary>
    public void ToggleCommand(Player player)
    {
        // The cycle is judged per player. A thrall following someone else is neither following
        // this player nor waiting, so it is told to follow this player.
        var order = this.IsFollowing(player) ? RaisedThrall.Order.Wait : this.IsWaiting ? RaisedThrall.Order.Home : RaisedThrall.Order.Follow;
        if (order == RaisedThrall.Order.Wait)
        {
            // A Wait order does not go to escorts, so they keep doing whatever they were doing.
            this.SetWaiting(player, true);
            return;
        }

        var follow = order == RaisedThrall.Order.Follow;
        // When the thrall has escorts, its single announcement is suppressed and one combined
        // message is sent at the end. A refused order stops here, so no escorts are called for a
        // thrall that did not answer.
        if (!this.SetFollowing(player, follow, this.m_escortCount <= 0))
            return;
        if (this.m_escortCount <= 0)
            return;

        var anchor = this.Anchor;
        if (!anchor.HasValue)
            return;
        var called = 0;
        // Escorts are living thralls bound to the same anchor but of a different kind. Those
        // already in the wanted state are skipped, so sending home only reaches escorts that are
        // currently following this player.
        foreach (var nearby in RaisedThrall.BoundTo(anchor.Value))
        {
            if ((UnityEngine.Object)nearby == (UnityEngine.Object)this || nearby.m_kind == this.m_kind)
                continue;
            var already = nearby.IsFollowing(player);
            if (follow == already)
                continue;
            // The limit is checked before each attempt, so refused escorts do not use up slots.
            // Example: with m_escortCount at 3, escorts keep being tried until three have answered
            // or the list runs out.
            if (called >= this.m_escortCount)
                break;
            if (nearby.SetFollowing(player, follow, false))
                ++called;
        }
        // Sent even when no escort answered, in which case the count is zero.
        player.Message(MessageHud.MessageType.Center, follow
            ? ModText.Get("rov_msg_thrall_rises_with", (object)this.m_character.m_name, (object)called)
            : ModText.Get("rov_msg_thrall_stands_down_with", (object)this.m_character.m_name, (object)called), 0, (Sprite)null);
    }

    /// <summary>
    /// Scans every character on each call, so the cost grows with the number of loaded creatures.
    /// </summary>
    private static int CountFollowers(Player player, string kind)
    {
        var count = 0;
        foreach (var character in Character.GetAllCharacters())
        {
            if ((UnityEngine.Object)character == (UnityEngine.Object)null || character.IsDead())
                continue;
            var thrall = character.GetComponent<RaisedThrall>();
            if ((UnityEngine.Object)thrall == (UnityEngine.Object)null || thrall.m_kind != kind)
                continue;
            if (thrall.IsFollowing(player))
                ++count;
        }
        return count;
    }

    /// <summary>
    /// Every living thrall whose anchor stands at this spot.
    /// </summary>
    public static List<RaisedThrall> BoundTo(Vector3 anchor)
    {
        // Uses the same squared 0.25 match as StationStandsAt, so anchors within 0.5 units count
        // as the same place. The calling thrall is included when it matches.
        var bound = new List<RaisedThrall>();
        foreach (var character in Character.GetAllCharacters())
        {
            if ((UnityEngine.Object)character == (UnityEngine.Object)null || character.IsDead())
                continue;
            var thrall = character.GetComponent<RaisedThrall>();
            if ((UnityEngine.Object)thrall == (UnityEngine.Object)null)
                continue;
            var theirs = thrall.Anchor;
            if (!theirs.HasValue || (double)Vector3.SqrMagnitude(theirs.Value - anchor) >= (double)RaisedThrall.StationMatchDistance)
                continue;
            bound.Add(thrall);
        }
        return bound;
    }

    /// <summary>
    /// Maps an emote to the order it calls, or null if it is not one.
    /// </summary>
    public static Order? OrderOfEmote(string emote)
    {
        // Lowercases with the invariant culture and tests the follow, wait and home sets in that
        // order. The sets hold only lowercase names, so matching ignores case; for example
        // "ComeHere" becomes "comehere" and maps to Follow.
        if (emote == null)
            return new Order?();
        var lower = emote.ToLowerInvariant();
        if (RaisedThrall.FollowEmotes.Contains(lower))
            return new Order?(RaisedThrall.Order.Follow);
        if (RaisedThrall.WaitEmotes.Contains(lower))
            return new Order?(RaisedThrall.Order.Wait);
        if (RaisedThrall.HomeEmotes.Contains(lower))
            return new Order?(RaisedThrall.Order.Home);
        return new Order?();
    }

    /// <summary>
    /// Calls every thrall in range that the player may command to follow them.
    /// </summary>
    public static void CallToArms(Player player)
    {
        GroupOrder(player, Order.Follow);
    }

    /// <summary>
    /// Gives an order to every thrall that will take it, rather than just the one the player is
    /// standing beside.
    ///
    /// Only thralls the player may command, and within range, are included.
    /// </summary>
    public static void GroupOrder(Player player, Order order)
    {
        // Race is filtered before range, so thralls refused for race are neither counted nor
        // messaged.
        if ((UnityEngine.Object)player == (UnityEngine.Object)null)
            return;
        var affected = 0;
        var refused = 0;
        foreach (var character in Character.GetAllCharacters())
        {
            if ((UnityEngine.Object)character == (UnityEngine.Object)null || character.IsDead())
                continue;
            var thrall = character.GetComponent<RaisedThrall>();
            if ((UnityEngine.Object)thrall == (UnityEngine.Object)null || !thrall.MayBeCommandedBy(player))
                continue;
            // Only thralls within taunt range hear the order.
            if ((double)Vector3.SqrMagnitude(character.transform.position - player.transform.position) > RaisedThrall.TauntRange * RaisedThrall.TauntRange)
                continue;

            // A thrall following another player reads as not following here. Follow therefore
            // takes it over, and Home skips it unless it is waiting.
            var following = thrall.IsFollowing(player);
            switch (order)
            {
                // Follow skips thralls already following this player. Only this branch counts
                // refusals, which come from the follower cap or missing components.
                case Order.Follow:
                    if (following)
                        continue;
                    if (thrall.SetFollowing(player, true, false))
                        ++affected;
                    else
                        ++refused;
                    break;
                // Wait skips thralls that are already waiting and not following. Following thralls
                // and thralls at home are both told to wait where they stand.
                case Order.Wait:
                    if (thrall.IsWaiting && !following)
                        continue;
                    if (thrall.SetWaiting(player, false))
                        ++affected;
                    break;
                // Home skips thralls that are neither following this player nor waiting, since
                // they are already leashed to the anchor.
                case Order.Home:
                    if (!following && !thrall.IsWaiting)
                        continue;
                    if (thrall.SetFollowing(player, false, false))
                        ++affected;
                    break;
            }
        }

        // Answers take priority over refusals: the refusal message appears only when no thrall
        // answered.
        if (affected > 0)
        {
            // The text key depends on the order: Wait uses the wait answer, Follow the call
            // answer, and Home the home answer.
            var keyed = order != Order.Wait ? (order != Order.Follow ? "rov_msg_thrall_answer_home" : "rov_msg_thrall_answer_call") : "rov_msg_thrall_answer_wait";
            player.Message(MessageHud.MessageType.Center, ModText.Get(keyed, (object)affected), 0, (Sprite)null);
        }
        else if (refused > 0)
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_thrall_no_more_may_walk_with"), 0, (Sprite)null);
    }

    /// <summary>
    /// The HasValue test matters. Follow is the enum's zero value, so without it a non-order
    /// emote's null would default to Follow and match.
    /// </summary>
    public static bool IsTauntEmote(string emote)
    {
        var emoteOrder = RaisedThrall.OrderOfEmote(emote);
        return emoteOrder.GetValueOrDefault() == RaisedThrall.Order.Follow && emoteOrder.HasValue;
    }

    /// <summary>
    /// Applies a 1E10 hit directly to the character. An already dead character is skipped, so
    /// repeated calls apply no further hit.
    /// </summary>
    public void Kill()
    {
        if ((UnityEngine.Object)this.m_character == (UnityEngine.Object)null || this.m_character.IsDead())
            return;
        var hit = new HitData();
        hit.m_damage.m_damage = 1E+10f;
        hit.m_hitType = HitData.HitType.Undefined;
        this.m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }

    /// <summary>
    /// Groups thralls for the follower cap and for escort choice, since escorts must be of a
    /// different kind.
    /// </summary>
    public string m_kind = "";
    /// <summary>
    /// Matched exactly against the player's stored Race entry; an empty value lets anyone command.
    /// </summary>
    public string m_commandingRace = "";
    /// <summary>
    /// How many of this kind may follow a player at once, or -1 for no limit.
    /// </summary>
    public int m_maxFollowers = -1;
    /// <summary>
    /// Seconds a thrall survives once the wither clock starts at its anchor.
    /// </summary>
    public float m_witherSeconds = 60f;
    /// <summary>
    /// Distance from the anchor within which the wither clock may start, compared squared.
    /// </summary>
    public float m_homeCheckRange = 20f;
    public string m_refusalMessage = "$rov_msg_thrall_refusal_default";
    /// <summary>
    /// How many thralls of other kinds at the same anchor join this one's Follow or Home order.
    /// Zero or less means none, and the per-thrall announcement is kept.
    /// </summary>
    public int m_escortCount;

    private Character m_character;
    private BaseAI m_ai;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;
    /// <summary>
    /// Roam range at spawn, restored when the thrall leaves a wait point.
    /// </summary>
    private float m_roamRange;

    /// <summary>
    /// Each key's value on the ZDO is the shared state that every peer reads.
    /// </summary>
    public const string KeyAnchor = "RoV_draughAnchor";
    /// <summary>
    /// Game time in DateTime ticks when the wither clock started, or zero when it is not running.
    /// </summary>
    public const string KeyOrphanAt = "RoV_draughOrphanAt";
    /// <summary>
    /// Absolute game-time deadline in DateTime ticks, or zero for none.
    /// </summary>
    public const string KeyExpiresAt = "RoV_thrallExpiresAt";
    public const string KeyWaitPoint = "RoV_waitPoint";
    /// <summary>Set when a ship troop is sent home.</summary>
    public const string KeyRecall = "RoV_bshRecall";

    private const float WaitRoam = 2.5f;
    public const float TauntRange = 30f;
    /// <summary>
    /// Seconds between leash ticks, and also the delay before the first one.
    /// </summary>
    private const float CheckInterval = 2f;
    /// <summary>
    /// A squared distance: 0.25 means within 0.5 units.
    /// </summary>
    private const float StationMatchDistance = 0.25f;

    /// <summary>
    /// Resolved once. A null value sends PinPatrol to the field writes instead.
    /// </summary>
    private static readonly MethodInfo SetPatrolPointMethod = AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new Type[] { typeof(Vector3) }, (Type[])null);
    /// <summary>
    /// The stations thralls can be anchored to, registered by the stations themselves.
    /// </summary>
    private static readonly List<Transform> LiveStations = new List<Transform>();

    /// <summary>
    /// Compared after lowercasing, so every entry in these sets must be lowercase.
    /// </summary>
    private static readonly HashSet<string> FollowEmotes = new HashSet<string>()
    {
        "comehere", "come_here", "followme"
    };

    private static readonly HashSet<string> WaitEmotes = new HashSet<string>()
    {
        "thumbsup", "thumbs_up"
    };

    private static readonly HashSet<string> HomeEmotes = new HashSet<string>()
    {
        "wave"
    };

    /// <summary>An order a thrall can be given.</summary>
    public enum Order { Follow, Wait, Home }
}
