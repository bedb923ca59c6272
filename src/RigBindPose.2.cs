using System;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim;

public static class RigBindPose
{
    private static readonly HashSet<string> warned = new();

    /// <summary>
    ///     Works out which way the player's facing and up point in the head bone's own coordinates, snapped to axes. Reads
    ///     the body model's bind pose where it has one for the head bone, so the result does not depend on the live pose;
    ///     otherwise falls back to the live bone.
    /// </summary>
    public static void MeasureHeadFrame(Player player, Transform headBone, string raceTag,
        out Vector3 localForward, out Vector3 localUp, out Vector3 localRight)
    {
        var visEquipment = player != null ? player.GetComponent<VisEquipment>() : null;
        var body = visEquipment != null ? visEquipment.m_bodyModel : null;
        var mesh = body != null ? body.sharedMesh : null;

        if (mesh != null && body.bones != null && mesh.bindposes != null && mesh.bindposes.Length != 0)
        {
            var boneIndex = Array.IndexOf(body.bones, headBone);
            if (boneIndex >= 0 && boneIndex < mesh.bindposes.Length)
            {
                var facingInRig = body.transform.InverseTransformDirection(player.transform.forward);
                var upInRig = body.transform.InverseTransformDirection(player.transform.up);

                // The bind pose carries a direction from the rig's space into the head bone's own.
                var bindpose = mesh.bindposes[boneIndex];
                localForward = SnapToAxis(bindpose.MultiplyVector(facingInRig).normalized);
                localUp = SnapToAxis(bindpose.MultiplyVector(upInRig).normalized);
                localRight = Vector3.Cross(localUp, localForward).normalized;
                return;
            }
        }

        WarnOnce(raceTag);
        var playerTransform = player.transform;
        localForward = SnapToAxis(headBone.InverseTransformDirection(playerTransform.forward));
        localUp = SnapToAxis(headBone.InverseTransformDirection(playerTransform.up));
        localRight = Vector3.Cross(localUp, localForward).normalized;
    }

    private static void WarnOnce(string raceTag)
    {
        if (!warned.Add(raceTag ?? "?")) return;
        Jotunn.Logger.LogWarning(
            $"[{raceTag}] No bind pose for the head bone on this rig, so the facing is being read from the live pose instead. That read can land while the head is mid-turn and leave the eyes off the face until they are rebuilt.");
    }

    /// <summary>
    ///     Collapses a direction onto the nearest of the six axes, keeping the sign of its largest component.
    /// </summary>
    public static Vector3 SnapToAxis(Vector3 direction)
    {
        var x = Mathf.Abs(direction.x);
        var y = Mathf.Abs(direction.y);
        var z = Mathf.Abs(direction.z);
        if (x >= y && x >= z) return new Vector3(Mathf.Sign(direction.x), 0f, 0f);
        if (y >= z) return new Vector3(0f, Mathf.Sign(direction.y), 0f);
        return new Vector3(0f, 0f, Mathf.Sign(direction.z));
    }
}
