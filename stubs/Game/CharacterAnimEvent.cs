// Stand-in for the game's own assembly: CharacterAnimEvent (relays animation events to its character).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public FootStep m_footStep;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
        m_footStep = GetComponentInParent<FootStep>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate()
    {
    }
}
