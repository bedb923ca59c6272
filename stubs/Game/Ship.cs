// Stand-in for the game's own assembly: Ship. Its speed setting and sail force are kept; it does not float or move here.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public float m_sailForceFactor = 0.1f;
    public BoxCollider m_floatCollider;

    private Speed m_speed = Speed.Stop;
    private float m_sailSize;
    private Vector3 m_sailForce = Vector3.zero;
    private Vector3 m_windChangeVelocity = Vector3.zero;

    private void FixedUpdate()
    {
        UpdateSail();
        GetSailForce(m_sailSize, Time.fixedDeltaTime);
    }

    public Speed GetSpeedSetting()
    {
        return m_speed;
    }

    // The sail opens with the speed setting.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSail()
    {
        m_sailSize = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 target = transform.forward * (m_sailForceFactor * sailSize);
        m_sailForce = Vector3.SmoothDamp(m_sailForce, target, ref m_windChangeVelocity, 1f, 99f);
        return m_sailForce;
    }
}
