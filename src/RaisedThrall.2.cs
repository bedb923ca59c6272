using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
///     A raised creature bound to an anchor. The creature already carries MonsterAI and Character; this component adds
///     loyalty: it holds the creature at its anchor, lets it follow or wait when ordered, and ends it when its time runs
///     out or its station stays gone.
/// </summary>
public class RaisedThrall : MonoBehaviour
{
    public const string KeyAnchor = "RoV_draughAnchor";
    public const string KeyOrphanAt = "RoV_draughOrphanAt";
    public const string KeyExpiresAt = "RoV_thrallExpiresAt";
    public const string KeyWaitPoint = "RoV_waitPoint";
    public const string KeyRecall = "RoV_bshRecall";

    // Roam range while holding a wait point, never wider than the creature's own.
    private const float WaitRoam = 2.5f;

    public int m_escortCount;

    private Character m_character;
    private BaseAI m_ai;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;
    private float m_roamRange;

    public const float TauntRange = 30f;

    public string m_kind = "";
    public string m_commandingRace = "";
    public int m_maxFollowers = -1;
    public float m_witherSeconds = 60f;
    public float m_homeCheckRange = 20f;
    public string m_refusalMessage = "$rov_msg_thrall_refusal_default";

    // Stations currently standing, checked against the anchors of bound thralls.
    private static readonly List<Transform> LiveStations = new();

    /// <summary>
    ///     True once the thrall has been sent to a chosen spot.
    /// </summary>
    public bool IsWaiting => WaitPoint.HasValue;

    /// <summary>
    ///     True when the thrall is tied to a ship.
    /// </summary>
    public bool IsShipTroop
    {
        get
        {
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetZDOID("RoV_bshShip") != ZDOID.None;
        }
    }

    /// <summary>
    ///     Read off the ZDO, so it survives a reload. Null while the thrall has not been bound.
    /// </summary>
    public Vector3? Anchor
    {
        get
        {
            if (m_nview == null || !m_nview.IsValid())
                return null;
            var anchor = m_nview.GetZDO().GetVec3(KeyAnchor, Vector3.zero);
            return anchor == Vector3.zero ? null : anchor;
        }
    }

    // Order emotes map onto these.
    public enum Order
    {
        Follow,
        Wait,
        Home
    }

    private static readonly HashSet<string> FollowEmotes = new() { "comehere", "come_here", "followme" };
    private static readonly HashSet<string> WaitEmotes = new() { "thumbsup", "thumbs_up" };
    private static readonly HashSet<string> HomeEmotes = new() { "wave" };
    private static readonly MethodInfo SetPatrolPointMethod =
        AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) });

    /// <summary>
    ///     The kind of creature this thrall is.
    /// </summary>
    public string Kind => m_kind;

    public bool IsFollowing(Player player)
    {
        return m_monsterAI != null && player != null && m_monsterAI.GetFollowTarget() == player.gameObject;
    }

    /// <summary>
    ///     Registers a standing station.
    /// </summary>
    public static void RegisterStation(Transform station)
    {
        if (station != null && !LiveStations.Contains(station))
            LiveStations.Add(station);
    }

    public static void UnregisterStation(Transform station)
    {
        LiveStations.Remove(station);
    }

    /// <summary>
    ///     Whether a registered station stands within half a meter of the given spot.
    /// </summary>
    public static bool StationStandsAt(Vector3 position)
    {
        for (var i = LiveStations.Count - 1; i >= 0; i--)
        {
            var station = LiveStations[i];
            if (station == null)
            {
                LiveStations.RemoveAt(i);
            }
            else if ((station.position - position).sqrMagnitude < 0.5f * 0.5f)
            {
                return true;
            }
        }

        return false;
    }

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_ai = GetComponent<BaseAI>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        m_roamRange = m_ai != null ? m_ai.m_randomMoveRange : 0f;

        InvokeRepeating(nameof(TickLeash), 2f, 2f);
    }

    /// <summary>
    ///     The point the thrall was told to hold, read off the ZDO. Null while it is not waiting anywhere in particular.
    /// </summary>
    public Vector3? WaitPoint
    {
        get
        {
            if (m_nview == null || !m_nview.IsValid()) return null;
            var waitPoint = m_nview.GetZDO().GetVec3(KeyWaitPoint, Vector3.zero);
            return waitPoint == Vector3.zero ? null : waitPoint;
        }
    }

    /// <summary>
    ///     Ties the thrall to its anchor, tames it and walks it home.
    /// </summary>
    public void Bind(Vector3 anchor)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(KeyAnchor, anchor);

        if (m_monsterAI != null) m_monsterAI.MakeTame();
        if (m_character != null) m_character.SetTamed(true);

        GoHome();
    }

    /// <summary>
    ///     Runs on the thrall's owner, so the ZDO is only written by the one holding it.
    /// </summary>
    private void TickLeash()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_character == null || m_character.IsDead()) return;

        if (TickExpiry()) return;

        if (TickWither()) return;

        // A following thrall stays with whoever it follows.
        if (m_monsterAI != null && m_monsterAI.GetFollowTarget() != null) return;

        GoHome();
    }

    /// <summary>
    ///     Sets how long the thrall may stand before it ends.
    /// </summary>
    public void SetExpiry(float seconds)
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        m_nview.GetZDO().Set(KeyExpiresAt, (ZNet.instance.GetTime() + System.TimeSpan.FromSeconds(seconds)).Ticks);
    }

    /// <summary>
    ///     Kills the thrall once its time is up. Returns true when it did.
    /// </summary>
    private bool TickExpiry()
    {
        var expiresTicks = m_nview.GetZDO().GetLong(KeyExpiresAt, 0L);
        if (expiresTicks == 0L || ZNet.instance.GetTime() < new System.DateTime(expiresTicks)) return false;
        Kill();
        return true;
    }

    /// <summary>
    ///     Kills a thrall whose station has stayed gone past its grace, and clears the grace again if a station stands.
    ///     Returns true when the thrall is gone.
    /// </summary>
    private bool TickWither()
    {
        var anchor = Anchor;
        if (anchor == null || ZNet.instance == null) return false;

        var orphanTicks = m_nview.GetZDO().GetLong(KeyOrphanAt, 0L);
        if (orphanTicks == 0L)
        {
            // Only judged while near the anchor.
            if ((transform.position - anchor.Value).sqrMagnitude > m_homeCheckRange * m_homeCheckRange) return false;
            if (StationStandsAt(anchor.Value)) return false;
            MarkOrphaned();
            return false;
        }

        if (StationStandsAt(anchor.Value))
        {
            m_nview.GetZDO().Set(KeyOrphanAt, 0L);
            return false;
        }

        if ((ZNet.instance.GetTime() - new System.DateTime(orphanTicks)).TotalSeconds < m_witherSeconds) return false;

        Kill();
        return true;
    }

    /// <summary>
    ///     Starts the grace for a bound thrall whose station is gone.
    /// </summary>
    public void MarkOrphaned()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        if (m_nview.GetZDO().GetLong(KeyOrphanAt, 0L) != 0L) return;

        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(KeyOrphanAt, ZNet.instance.GetTime().Ticks);
    }

    private void GoHome()
    {
        if (m_ai == null) return;

        var waitPoint = WaitPoint;
        if (waitPoint.HasValue)
        {
            SetRoam(Mathf.Min(WaitRoam, m_roamRange > 0f ? m_roamRange : WaitRoam));
            PinPatrol(waitPoint.Value);
            return;
        }

        // Restore the creature's own roam range, which a previous command may have clamped down.
        SetRoam(m_roamRange);

        var anchor = Anchor;
        if (anchor == null) return;
        PinPatrol(anchor.Value);
    }

    /// <summary>
    ///     Walks the thrall to a spot without resetting its roam.
    /// </summary>
    public void WalkTo(Vector3 point)
    {
        if (m_ai != null) PinPatrol(point);
    }

    // Uses BaseAI.SetPatrolPoint when it is found, otherwise sets the patrol fields directly.
    private void PinPatrol(Vector3 point)
    {
        if (SetPatrolPointMethod != null)
        {
            SetPatrolPointMethod.Invoke(m_ai, new object[] { point });
            return;
        }

        var traverse = Traverse.Create(m_ai);
        traverse.Field("m_patrolPoint").SetValue(point);
        traverse.Field("m_patrol").SetValue(true);
    }

    private void SetRoam(float range)
    {
        if (m_ai != null && m_roamRange > 0f) m_ai.m_randomMoveRange = range;
    }

    /// <summary>
    ///     Drops any recorded stay point and clears the recall flag.
    /// </summary>
    private void ClearStay()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(KeyWaitPoint, Vector3.zero);
        m_nview.GetZDO().Set(KeyRecall, false);
    }

    /// <summary>
    ///     True for a thrall of no commanding race, a ship troop, or a player of the commanding race.
    /// </summary>
    public bool MayBeCommandedBy(Player player)
    {
        if (player == null) return false;
        if (string.IsNullOrEmpty(m_commandingRace)) return true;
        // Ship troops answer to anyone.
        if (IsShipTroop) return true;
        return player.m_customData != null
               && player.m_customData.TryGetValue("Race", out var race)
               && race == m_commandingRace;
    }

    /// <summary>
    ///     Makes the thrall follow the player, or releases it back home. Returns whether the order was taken.
    /// </summary>
    public bool SetFollowing(Player player, bool follow, bool announce)
    {
        if (player == null || m_monsterAI == null || m_character == null) return false;

        if (!MayBeCommandedBy(player))
        {
            if (announce) player.Message(MessageHud.MessageType.Center, m_refusalMessage);
            return false;
        }

        if (!follow)
        {
            ClearStay();
            m_monsterAI.SetFollowTarget(null);
            GoHome();

            // A ship troop is flagged as recalled.
            if (IsShipTroop)
            {
                m_nview.GetZDO().Set(KeyRecall, true);
            }

            if (announce)
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_thrall_returns", m_character.m_name));
            return true;
        }

        if (m_maxFollowers >= 0 && CountFollowers(player, m_kind) >= m_maxFollowers)
        {
            if (announce)
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_thrall_only_may_walk_with", m_maxFollowers));
            return false;
        }

        ClearStay();
        SetRoam(m_roamRange);
        if (m_ai != null) m_ai.ResetPatrolPoint();
        m_monsterAI.SetFollowTarget(player.gameObject);

        if (announce)
            player.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_thrall_follows", m_character.m_name));
        return true;
    }

    /// <summary>
    ///     Holds the thrall at the spot it stands on until told otherwise.
    /// </summary>
    public bool SetWaiting(Player player, bool announce)
    {
        if (player == null || m_monsterAI == null || m_character == null) return false;
        if (m_nview == null || !m_nview.IsValid()) return false;

        if (!MayBeCommandedBy(player))
        {
            if (announce) player.Message(MessageHud.MessageType.Center, m_refusalMessage);
            return false;
        }

        ClearStay();
        m_nview.GetZDO().Set(KeyWaitPoint, transform.position);

        m_monsterAI.SetFollowTarget(null);
        GoHome();

        if (announce)
            player.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_thrall_waits", m_character.m_name));
        return true;
    }

    /// <summary>
    ///     Steps the thrall through its orders: a follower is told to wait, a waiting one is sent home, and any other is
    ///     called to follow. With escorts, other thralls bound to the same anchor go along.
    /// </summary>
    public void ToggleCommand(Player player)
    {
        var order = IsFollowing(player) ? Order.Wait : IsWaiting ? Order.Home : Order.Follow;
        if (order == Order.Wait)
        {
            SetWaiting(player, true);
            return;
        }

        var rising = order == Order.Follow;
        if (!SetFollowing(player, rising, m_escortCount <= 0)) return;
        if (m_escortCount <= 0) return;

        var anchor = Anchor;
        if (anchor == null) return;

        var withYou = 0;
        foreach (var other in BoundTo(anchor.Value))
        {
            if (other == this || other.m_kind == m_kind) continue;
            if (rising ? other.IsFollowing(player) : !other.IsFollowing(player)) continue;
            if (withYou >= m_escortCount) break;
            if (other.SetFollowing(player, rising, false)) withYou++;
        }

        player.Message(MessageHud.MessageType.Center,
            rising
                ? ModText.Get("rov_msg_thrall_rises_with", m_character.m_name, withYou)
                : ModText.Get("rov_msg_thrall_stands_down_with", m_character.m_name, withYou));
    }

    private static int CountFollowers(Player player, string kind)
    {
        var count = 0;
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead()) continue;
            var thrall = character.GetComponent<RaisedThrall>();
            if (thrall == null || thrall.m_kind != kind) continue;
            if (thrall.IsFollowing(player)) count++;
        }

        return count;
    }

    /// <summary>
    ///     Every live thrall whose recorded anchor matches, so a shared station settles all of them at once.
    /// </summary>
    public static List<RaisedThrall> BoundTo(Vector3 anchor)
    {
        var found = new List<RaisedThrall>();
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead()) continue;
            var thrall = character.GetComponent<RaisedThrall>();
            if (thrall == null) continue;

            var thrallAnchor = thrall.Anchor;
            if (thrallAnchor == null) continue;
            if ((thrallAnchor.Value - anchor).sqrMagnitude < 0.5f * 0.5f) found.Add(thrall);
        }

        return found;
    }

    public static Order? OrderOfEmote(string emote)
    {
        if (emote == null) return null;
        var lower = emote.ToLowerInvariant();
        if (FollowEmotes.Contains(lower)) return Order.Follow;
        if (WaitEmotes.Contains(lower)) return Order.Wait;
        if (HomeEmotes.Contains(lower)) return Order.Home;
        return null;
    }

    /// <summary>
    ///     Gives an order to every thrall within reach of the player that is answerable to them, with the notice given
    ///     once for the lot.
    /// </summary>
    public static void GroupOrder(Player player, Order order)
    {
        if (player == null) return;
        var answered = 0;
        var full = 0;
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead()) continue;
            var thrall = character.GetComponent<RaisedThrall>();
            if (thrall == null || !thrall.MayBeCommandedBy(player)) continue;
            if ((character.transform.position - player.transform.position).sqrMagnitude >
                TauntRange * TauntRange) continue;

            var following = thrall.IsFollowing(player);
            switch (order)
            {
                case Order.Follow when following:
                    continue;
                case Order.Follow:
                    if (thrall.SetFollowing(player, true, false)) answered++;
                    else full++;
                    break;
                case Order.Wait:
                    if (thrall.IsWaiting && !following || !thrall.SetWaiting(player, false)) continue;
                    answered++;
                    break;
                case Order.Home:
                    if (!following && !thrall.IsWaiting) continue;
                    if (thrall.SetFollowing(player, false, false)) answered++;
                    break;
            }
        }

        if (answered > 0)
        {
            var key = order == Order.Wait ? "rov_msg_thrall_answer_wait"
                : order == Order.Follow ? "rov_msg_thrall_answer_call"
                : "rov_msg_thrall_answer_home";
            player.Message(MessageHud.MessageType.Center, ModText.Get(key, answered));
        }
        else if (full > 0)
            player.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_thrall_no_more_may_walk_with"));
    }

    /// <summary>
    ///     Calls every answerable thrall within reach to follow the player.
    /// </summary>
    public static void CallToArms(Player player)
    {
        GroupOrder(player, Order.Follow);
    }

    /// <summary>
    ///     True for an emote that orders a follow.
    /// </summary>
    public static bool IsTauntEmote(string emote)
    {
        return OrderOfEmote(emote) == Order.Follow;
    }

    /// <summary>
    ///     Ends the thrall with overwhelming damage.
    /// </summary>
    public void Kill()
    {
        if (m_character == null || m_character.IsDead()) return;

        var hit = new HitData();
        hit.m_damage.m_damage = 1e10f;
        hit.m_hitType = HitData.HitType.Undefined;
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

/// <summary>
///     Gives the order an emote stands for to every answerable thrall near the local player.
/// </summary>
[HarmonyPatch(typeof(Player), "StartEmote")]
public static class RaisedThrallTauntPatch
{
    public static void Postfix(Player __instance, string __0)
    {
        if (__instance != Player.m_localPlayer) return;
        var order = RaisedThrall.OrderOfEmote(__0);
        Jotunn.Logger.LogInfo($"[Thrall] emote '{__0}'" + (order != null ? $" - order: {order}." : "."));
        if (order != null) RaisedThrall.GroupOrder(__instance, order.Value);
    }
}

/// <summary>
///     Interacting with a thrall steps it through its orders instead of the base game's handling.
/// </summary>
[HarmonyPatch(typeof(Player), "Interact")]
public static class RaisedThrallInteractPatch
{
    public static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
    {
        if (go == null || hold) return true;
        if (__instance != Player.m_localPlayer) return true;

        var thrall = go.GetComponentInParent<RaisedThrall>();
        if (thrall == null) return true;

        thrall.ToggleCommand(__instance);
        return false;
    }
}
