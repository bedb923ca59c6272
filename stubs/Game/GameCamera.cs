// Stand-in for the game's own assembly: GameCamera. Its transform follows the local player each frame (at eye
// height), through GetCameraPosition.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private const float EyeHeight = 1.6f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        Vector3 pos;
        Quaternion rot;
        GetCameraPosition(Time.deltaTime, out pos, out rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        // Unlike the game's trailing camera, this stub sits at a fixed eye height, facing as the
        // body does.
        pos = player.transform.position + Vector3.up * EyeHeight;
        rot = player.transform.rotation;
    }
}
