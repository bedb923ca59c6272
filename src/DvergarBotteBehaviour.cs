/*
 * Lets a player pour brew items into a networked barrel and serve the brew's status effect to
 * raised thralls standing nearby. The brew's prefab name and its dose count live in the piece's
 * ZDO. Fill and Serve run on the client that uses the barrel: they take items out of that player's
 * inventory or apply effects on that client, then send RPCs whose handlers change the ZDO only on
 * the owner. Any overflow, or a brew that doesn't match, is sent back to the sender through the
 * refund RPC.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim;

// Attached to the runebarrel piece. Holds one brew at a time (RPC_Fill hands back anything other
// than the current brew while doses remain) and serves it to raised thralls in range.
public class DvergarBotteBehaviour : MonoBehaviour
{
    /// <summary>
    /// Switch whose use and hover callbacks are wired in Awake; if it is unassigned, the RPCs are
    /// still registered but nothing calls OnUse.
    /// </summary>
    public Switch m_switch;

    /// <summary>
    /// ZDO key for the stored brew's prefab name; an empty string reads as no brew.
    /// </summary>
    private const string KeyBrew = "RoV_dvergarBotteBrew";
    /// <summary>
    /// ZDO key for the remaining doses, which SetDoses keeps between 0 and DvergarBotte.MaxDoses.
    /// </summary>
    private const string KeyDoses = "RoV_dvergarBotteDoses";

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();

        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }

        if (m_switch != null)
        {
            m_switch.m_onUse = new Switch.Callback(OnUse);
            m_switch.m_onHover = new Switch.TooltipCallback(Hover);
        }

        // Every client registers all three RPCs; Fill and Spend do nothing except on the owner,
        // while Refund acts on whichever client receives it.
        m_nview.Register<string, int>("RoV_DvergarBotteFill", RPC_Fill);
        m_nview.Register<int>("RoV_DvergarBotteSpend", RPC_Spend);
        m_nview.Register<string, int>("RoV_DvergarBotteRefund", RPC_Refund);
    }

    /// <summary>
    /// Runs on the client the owner aims the refund at, and gives the items back to that client's
    /// local player; an unknown prefab name or a count below one drops the request.
    /// </summary>
    private void RPC_Refund(long sender, string prefabName, int count)
    {
        Player player = Player.m_localPlayer;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;

        if (player == null || prefab == null || count < 1)
        {
            return;
        }

        player.GetInventory().AddItem(prefab, count);
    }

    private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (user is not Player player)
        {
            return false;
        }

        Inventory inventory = player.GetInventory();

        if (inventory == null)
        {
            return false;
        }

        // A held item means the player used that specific item; a non-brew is rejected but still
        // returns true, so the use counts as handled.
        if (item != null)
        {
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;

            if (!DvergarBotte.IsBrew(prefabName))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_wontwork");

                return true;
            }

            Fill(player, inventory, item, prefabName);

            return true;
        }

        // With no item, any remaining doses are served; an empty barrel is filled from the first
        // brew in the inventory.
        if (GetDoses() > 0)
        {
            return Serve(player);
        }

        ItemDrop.ItemData any = FindAnyBrew(inventory);

        if (any == null)
        {
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_empty_so_are"));

            return false;
        }

        // FindAnyBrew only returns items whose drop prefab is set, so m_dropPrefab is non-null
        // here.
        return Fill(player, inventory, any, any.m_dropPrefab.name);
    }

    private ItemDrop.ItemData FindAnyBrew(Inventory inventory)
    {
        foreach (ItemDrop.ItemData each in inventory.GetAllItems())
        {
            if (each?.m_dropPrefab != null && DvergarBotte.IsBrew(each.m_dropPrefab.name))
            {
                return each;
            }
        }

        return null;
    }

    private bool Fill(Player player, Inventory inventory, ItemDrop.ItemData item, string prefabName)
    {
        string brew = GetBrew();

        // A different brew is refused only while doses remain; once the barrel is empty, any brew
        // replaces the old one. RPC_Fill repeats this check on the owner.
        if (!string.IsNullOrEmpty(brew) && brew != prefabName && GetDoses() > 0)
        {
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_there_still", DvergarBotte.BrewDisplayName(brew)));

            return false;
        }

        int room = DvergarBotte.MaxDoses - GetDoses();

        if (room <= 0)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_itsfull");

            return false;
        }

        // Moves no more than the free room and treats a stack of 0 as 1; with a cap of 10 and 7
        // doses left, room is 3 and a stack of 5 moves 3.
        int count = Mathf.Min(room, Mathf.Max(1, item.m_stack));

        // Items leave the inventory before the owner checks them; RPC_Fill refunds whatever it
        // can't accept.
        inventory.RemoveItem(item, count);

        m_nview.InvokeRPC("RoV_DvergarBotteFill", prefabName, count);

        player.Message(MessageHud.MessageType.Center, $"$msg_added {DvergarBotte.BrewDisplayName(prefabName)} x{count}");

        return true;
    }

    private void RPC_Fill(long sender, string prefabName, int count)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }

        if (count < 1)
        {
            return;
        }

        string current = GetBrew();

        // An empty barrel takes the incoming brew's name, overwriting any name left behind at zero
        // doses.
        if (string.IsNullOrEmpty(current) || GetDoses() <= 0)
        {
            m_nview.GetZDO().Set(KeyBrew, prefabName);
        }
        else if (current != prefabName)
        {
            m_nview.InvokeRPC(sender, "RoV_DvergarBotteRefund", prefabName, count);
            return;
        }

        // With a cap of 10, 8 doses stored and a count of 5, accepted is 2 and 3 are refunded.
        int accepted = Mathf.Min(count, Mathf.Max(0, DvergarBotte.MaxDoses - GetDoses()));

        SetDoses(GetDoses() + accepted);

        if (accepted < count)
        {
            m_nview.InvokeRPC(sender, "RoV_DvergarBotteRefund", prefabName, count - accepted);
        }
    }

    private bool Serve(Player player)
    {
        string brew = GetBrew();
        // A brew with no effect serves nobody and spends no doses.
        StatusEffect effect = DvergarBotte.BrewEffect(brew);

        if (effect == null)
        {
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_whatever_does_nothing_anyone"));

            return false;
        }

        List<RaisedThrall> drinkers = InRange();

        if (drinkers.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_nobody_at_barrel"));

            return false;
        }

        int doses = GetDoses();
        int served = 0;

        // Each successful pour uses one dose, and thralls past the dose count go without; with 3
        // doses and 5 thralls, the first 3 in InRange's order drink.
        foreach (RaisedThrall drinker in drinkers)
        {
            if (served >= doses)
            {
                break;
            }

            if (Pour(drinker, effect))
            {
                served++;
            }
        }

        if (served == 0)
        {
            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_dvergar_not_drop_went_down"));

            return false;
        }

        // The owner subtracts the count served, clamped at 0 by SetDoses.
        m_nview.InvokeRPC("RoV_DvergarBotteSpend", served);

        string display = DvergarBotte.BrewDisplayName(brew);
        // The "runs dry" text is chosen whenever fewer drank than stood in range, whether doses
        // ran out or a pour failed.
        player.Message(MessageHud.MessageType.Center, served < drinkers.Count ? ModText.Get("rov_msg_dvergar_drink_barrel_runs_dry", served, display) : ModText.Get("rov_msg_dvergar_drink", served, display));

        return true;
    }

    private static bool Pour(RaisedThrall thrall, StatusEffect effect)
    {
        Character character = thrall != null ? thrall.GetComponent<Character>() : null;

        if (character == null || character.IsDead())
        {
            return false;
        }

        ZNetView nview = character.GetComponent<ZNetView>();

        if (nview != null && nview.IsValid())
        {
            // Claims the thrall's network object for this client before adding the effect here.
            nview.ClaimOwnership();
        }

        character.GetSEMan().AddStatusEffect(effect, true);

        return true;
    }

    private List<RaisedThrall> InRange()
    {
        List<RaisedThrall> drinkers = new();

        foreach (Character each in Character.GetAllCharacters())
        {
            if (each == null || each.IsDead())
            {
                continue;
            }

            RaisedThrall thrall = each.GetComponent<RaisedThrall>();

            if (thrall == null)
            {
                continue;
            }

            // Compares squared distances, so a thrall exactly at ServeRange still counts.
            if (Vector3.SqrMagnitude(each.transform.position - transform.position) > DvergarBotte.ServeRange * DvergarBotte.ServeRange)
            {
                continue;
            }

            drinkers.Add(thrall);
        }

        return drinkers;
    }

    private void RPC_Spend(long sender, int count)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }

        // A negative count is treated as 0, so a spend can never add doses.
        SetDoses(GetDoses() - Mathf.Max(0, count));
    }

    private string GetBrew()
    {
        // A missing or invalid view reads as an empty barrel.
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(KeyBrew, "") : "";
    }

    private int GetDoses()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(KeyDoses, 0) : 0;
    }

    private void SetDoses(int value)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        // Clamping keeps doses within 0 to MaxDoses, whatever the fill or spend handlers compute.
        m_nview.GetZDO().Set(KeyDoses, Mathf.Clamp(value, 0, DvergarBotte.MaxDoses));
    }

    private string Hover()
    {
        int doses = GetDoses();
        string brew = GetBrew();

        // Shows the empty text if either the doses or the brew name are missing; the thrall count
        // scans every character each time the barrel is hovered.
        string info = doses <= 0 || string.IsNullOrEmpty(brew) ? ModText.Get("rov_hover_dvergar_empty_pour_brew") : ModText.Get("rov_hover_dvergar_at_barrel_pour_round", DvergarBotte.BrewDisplayName(brew), doses, DvergarBotte.MaxDoses, InRange().Count);

        return Localization.instance.Localize($"$rov_piece_dvergar_runebarrel_name ({info})");
    }
}
