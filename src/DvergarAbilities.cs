/*
 * Handles two hotkey abilities that cost eitr and are unlocked by the progression state given to
 * Tick. Tick checks RaceInput.Allowed and the rules for that state before reading either key. The
 * ping lights a short-lived point-light marker on each nearby ore vein and each hostile character,
 * then reports how many it found. The overcharge adds a timed status effect, and ConsumeOvercharge
 * removes it and reports whether one was loaded. Both cooldown timestamps are static, so every
 * player passed in shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RacesOfValheim;

/// <summary>
/// The two runesmith abilities : the runic ping and the runic overcharge.
/// </summary>
public static class DvergarAbilities
{
    /// <summary>
    /// Starting far in the past lets the first press pass the cooldown check: Time.time minus -1000
    /// is at least 1000 seconds, which beats any cooldown shorter than that.
    /// </summary>
    private static float lastPingTime = -1000f;
    private static float lastOverchargeTime = -1000f;

    public static void Tick(Player player, int state)
    {
        if (!RaceInput.Allowed)
        {
            return;
        }

        // A capability missing from the state's rules means its key is never read at all.
        DvergarProgression.DvergarRules rules = DvergarProgression.GetRules(state);

        if (rules.RunicPing && RaceInput.IsDownIgnoringHeldKeys(DvergarConfigManagement.RunicPingKey.Value))
        {
            TryRunicPing(player);
        }

        if (rules.RunicOvercharge && RaceInput.IsDownIgnoringHeldKeys(DvergarConfigManagement.RunicOverchargeKey.Value))
        {
            TryRunicOvercharge(player);
        }
    }

    // ------------------------------------------------------------ RUNIC PING

    private static void TryRunicPing(Player player)
    {
        // A press during cooldown is dropped without a message. Eitr is spent only after both this
        // check and the eitr check pass.
        if (Time.time - lastPingTime < DvergarConfig.RunicPingCooldown)
        {
            return;
        }

        if (player.GetEitr() < DvergarConfig.RunicPingEitrCost)
        {
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_not_enough_eitr"));
            return;
        }

        player.UseEitr(DvergarConfig.RunicPingEitrCost);
        // The cooldown starts as soon as eitr is paid, even if the sphere then finds nothing.
        lastPingTime = Time.time;
        DvergarStatusEffects.ApplyCooldownIcon("SE_DvergarRunicPingCooldown", DvergarConfig.RunicPingCooldown);

        int marked = MarkSurroundings(player);

        player.Message(MessageHud.MessageType.Center, marked > 0
            ? ModText.Get("rov_msg_dvergar_runic_ping_echoes_answer", marked)
            : ModText.Get("rov_msg_dvergar_runic_ping_stone_silent"));
    }

    private static int MarkSurroundings(Player player)
    {
        Vector3 origin = player.transform.position;
        // One set holds both veins and characters. Colliders that resolve to the same root count
        // once, so a rock with three colliders in range yields one marker and adds 1 to the count.
        HashSet<GameObject> marked = new HashSet<GameObject>();
        int count = 0;

        foreach (Collider collider in Physics.OverlapSphere(origin, DvergarConfig.RunicPingRadius))
        {
            if (collider == null)
            {
                continue;
            }

            GameObject vein = FindVeinRoot(collider);
            if (vein == null || !marked.Add(vein))
            {
                continue;
            }

            SpawnMarker(vein.transform, DvergarConfig.RunicPingOreColor);
            count++;
        }

        // Characters are tested by pivot distance, not by the collider sphere. The caster, the
        // dead and the tamed are skipped, and only those BaseAI.IsEnemy calls hostile are marked.
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character == player || character.IsDead() || character.IsTamed())
            {
                continue;
            }

            if (Vector3.Distance(character.transform.position, origin) > DvergarConfig.RunicPingRadius)
            {
                continue;
            }

            if (!BaseAI.IsEnemy(player, character))
            {
                continue;
            }

            // Skips a character whose object already got a marker earlier in this pass.
            if (!marked.Add(character.gameObject))
            {
                continue;
            }

            SpawnMarker(character.transform, DvergarConfig.RunicPingEnemyColor);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Tries MineRock5, then MineRock, then a non-tree Destructible, and the first found wins. That
    /// root is kept only if its lowercased name contains one of RunicPingVeinNames, compared
    /// case-sensitively.
    /// </summary>
    private static GameObject FindVeinRoot(Collider collider)
    {
        GameObject root = null;

        MineRock5 rock = collider.GetComponentInParent<MineRock5>();
        if (rock != null)
        {
            root = rock.gameObject;
        }

        if (root == null)
        {
            MineRock closeRock = collider.GetComponentInParent<MineRock>();
            if (closeRock != null)
            {
                root = closeRock.gameObject;
            }
        }

        if (root == null)
        {
            Destructible destructible = collider.GetComponentInParent<Destructible>();
            if (destructible != null && destructible.m_destructibleType != DestructibleType.Tree)
            {
                root = destructible.gameObject;
            }
        }

        if (root == null)
        {
            return null;
        }

        string lowered = root.name.ToLower();
        foreach (string needle in DvergarConfig.RunicPingVeinNames)
        {
            if (lowered.Contains(needle))
            {
                return root;
            }
        }

        return null;
    }

    private static void SpawnMarker(Transform target, Color color)
    {
        GameObject mark = new GameObject("DvergarRunicMark");
        mark.transform.SetParent(target, false);
        // One unit up in the target's local space, so the offset scales with the target's
        // transform.
        mark.transform.localPosition = Vector3.up;

        Light light = mark.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = DvergarConfig.RunicPingLightRange;
        light.intensity = DvergarConfig.RunicPingLightIntensity;
        light.shadows = LightShadows.None;

        // The timed removal needs a live MonoBehaviour to host the coroutine. Without a
        // DvergarRace instance the marker is destroyed at once.
        DvergarRace race = DvergarRace.Instance;
        if (race != null)
        {
            race.StartCoroutine(DestroyAfter(mark, DvergarConfig.RunicPingDuration));
        }
        else
        {
            UnityEngine.Object.Destroy(mark);
        }
    }

    private static IEnumerator DestroyAfter(GameObject target, float seconds)
    {
        yield return new WaitForSeconds(seconds);

        // The marker may already be gone, for example when its parent rock or creature was
        // destroyed first.
        if (target != null)
        {
            UnityEngine.Object.Destroy(target);
        }
    }

    // ------------------------------------------------------- RUNIC OVERCHARGE

    private static void TryRunicOvercharge(Player player)
    {
        if (Time.time - lastOverchargeTime < DvergarConfig.RunicOverchargeCooldown)
        {
            return;
        }

        // ConsumeOvercharge computes the same hash from the same string, so both names must stay
        // identical.
        int hash = StringExtensionMethods.GetStableHashCode("SE_DvergarOvercharge");
        // An active charge blocks a new one before any eitr is spent, so charges never stack.
        if (player.GetSEMan().HaveStatusEffect(hash))
        {
            return;
        }

        if (player.GetEitr() < DvergarConfig.RunicOverchargeEitrCost)
        {
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_not_enough_eitr"));
            return;
        }

        player.UseEitr(DvergarConfig.RunicOverchargeEitrCost);
        lastOverchargeTime = Time.time;
        DvergarStatusEffects.ApplyCooldownIcon("SE_DvergarOverchargeCooldown", DvergarConfig.RunicOverchargeCooldown);

        // The effect's lifetime is then overwritten, so an unused charge lapses after
        // RunicOverchargeWindow seconds.
        player.GetSEMan().AddStatusEffect(hash, true, 0, 0f, -1);
        StatusEffect se = player.GetSEMan().GetStatusEffect(hash);
        if (se != null)
        {
            se.m_ttl = DvergarConfig.RunicOverchargeWindow;
        }

        player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_runic_overcharge_next_blow_loaded"));
    }

    /// <summary>
    /// Returns true only when this call removed an active charge. A null player or a missing effect
    /// gives false, so each charge pays out once.
    /// </summary>
    public static bool ConsumeOvercharge(Player player)
    {
        if (player == null)
        {
            return false;
        }

        int hash = StringExtensionMethods.GetStableHashCode("SE_DvergarOvercharge");
        if (!player.GetSEMan().HaveStatusEffect(hash))
        {
            return false;
        }

        player.GetSEMan().RemoveStatusEffect(hash, true);
        return true;
    }
}
