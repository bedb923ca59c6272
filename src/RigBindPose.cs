/*
 * Works out which of the head bone's local axes face the player's forward, up and right. The bind
 * pose path moves the player's directions into the body renderer's space, then through the bone's
 * bind pose matrix into bone space. The fallback reads them through the bone's current transform
 * instead and warns once per race. Both paths snap each direction to one signed axis.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Measures which of a head bone's own axes point forward, up and right, from
/// the body model's bind pose, falling back to the live pose when the rig has
/// none for that bone.
/// </summary>
public static class RigBindPose
{
    /// <summary>
    /// Race tags that have already been warned about; the set lives for the whole process.
    /// </summary>
    static readonly HashSet<string> warned = new();


    /// <summary>Forward, up and right in the head bone's rotation space.</summary>
    public static void MeasureHeadFrame(Player player, Transform headBone, string raceTag, out Vector3 localForward, out Vector3 localUp, out Vector3 localRight)
    {
        // The bind pose path needs the body renderer, its mesh, a bone list and at least one bind
        // pose. If any of them is missing, the live pose is used.
        var visEquip = player != null ? player.GetComponent<VisEquipment>() : null;
        var renderer = visEquip != null ? visEquip.m_bodyModel : null;
        var mesh = renderer != null ? renderer.sharedMesh : null;
        if (mesh != null && renderer.bones != null && mesh.bindposes != null && mesh.bindposes.Length > 0)
        {
            // Unity keeps bindposes in the same order as the renderer's bones, so the bone's index
            // in one picks its matrix in the other. A bone that is not in the list gives -1.
            var boneIndex = Array.IndexOf(renderer.bones, headBone);
            if (boneIndex >= 0 && boneIndex < mesh.bindposes.Length)
            {
                // Model space is the renderer's, so the avatar root's rotation is taken out first.
                var rootTransform = renderer.transform;
                var playerTransform = player.transform;
                var playerForward = rootTransform.InverseTransformDirection(playerTransform.forward);
                var playerUp = rootTransform.InverseTransformDirection(playerTransform.up);
                var bindpose = mesh.bindposes[boneIndex];
                // The bind pose is fixed, so the result does not depend on where the head is
                // turned now. Right is up crossed with forward, which in Unity's axes turns up
                // (0,1,0) and forward (0,0,1) into (1,0,0).
                localForward = SnapToAxis(bindpose.MultiplyVector(playerForward).normalized);
                localUp = SnapToAxis(bindpose.MultiplyVector(playerUp).normalized);
                localRight = Vector3.Cross(localUp, localForward).normalized;
                return;
            }
        }
        // The live pose changes with animation, so this reading can differ from one call to the
        // next.
        WarnOnce(raceTag);
        var playerPose = player.transform;
        localForward = SnapToAxis(headBone.InverseTransformDirection(playerPose.forward));
        localUp = SnapToAxis(headBone.InverseTransformDirection(playerPose.up));
        localRight = Vector3.Cross(localUp, localForward).normalized;
    }

    /// <summary>
    /// Snaps a direction to the nearest signed axis. The strongest axis wins.
    /// </summary>
    public static Vector3 SnapToAxis(Vector3 direction)
    {
        // Ties go to x, then to y. Mathf.Sign returns 1 for zero, so a zero vector snaps to
        // (1,0,0). Example: (0.6, -0.7, 0.2) is largest in y and becomes (0,-1,0).
        var absX = Mathf.Abs(direction.x);
        var absY = Mathf.Abs(direction.y);
        var absZ = Mathf.Abs(direction.z);
        if (absX >= absY && absX >= absZ)
            return new Vector3(Mathf.Sign(direction.x), 0f, 0f);
        if (absY >= absZ)
            return new Vector3(0f, Mathf.Sign(direction.y), 0f);
        return new Vector3(0f, 0f, Mathf.Sign(direction.z));
    }

    /// <summary>
    /// Says once per race rather than once per call.
    /// </summary>
    static void WarnOnce(string raceTag)
    {
        // HashSet.Add returns false for a tag already present; a null tag is stored as "?".
        if (!warned.Add(raceTag ?? "?"))
            return;

        Jotunn.Logger.LogWarning("[" + raceTag + "] No bind pose for the head bone on this rig, so the facing is being read from the live pose instead. "
            + "That read can land while the head is mid-turn and leave the eyes off the face until they are rebuilt.");
    }
}
