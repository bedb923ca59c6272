// Stand-in for the game's own assembly: Tameable (a creature that can be tamed, fed and commanded).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_commandable;

    private bool m_following;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Character character = GetComponent<Character>();
        string name = character != null ? character.m_name : gameObject.name;
        if (character != null && character.IsTamed())
        {
            return name + (m_commandable ? (m_following ? " (following)" : " (staying)") : "");
        }
        return name;
    }

    public string GetHoverName()
    {
        Character character = GetComponent<Character>();
        return character != null ? character.m_name : gameObject.name;
    }

    /// <summary>
    /// Alt and petting are ignored here; the game's Tameable renames the creature on alt and also
    /// answers a tamed creature that is not commandable.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Character character = GetComponent<Character>();
        if (character == null || !character.IsTamed() || !m_commandable)
        {
            return false;
        }
        Command(user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void Tame()
    {
        Character character = GetComponent<Character>();
        if (character == null || character.IsTamed())
        {
            return;
        }
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai != null)
        {
            ai.MakeTame();
        }
        else
        {
            character.SetTamed(true);
        }
    }

    // Toggles between following the user and staying put.
    public void Command(Humanoid user, bool message = true)
    {
        // The follow state toggles locally here; the game sends the command as a network call
        // through the object's view.
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai == null)
        {
            return;
        }
        m_following = ai.GetFollowTarget() == null;
        ai.SetFollowTarget(m_following && user != null ? user.gameObject : null);
        if (message && user != null)
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + (m_following ? " $hud_tamefollow" : " $hud_tamestay"));
        }
    }
}
