/*
 * Registers the archer prefab. The sentry is cloned, every RaisedThrall and CharacterDrop on it or
 * its children, active or not, is removed, ShipMount and ShipBust are added, and the result goes
 * to PrefabManager. If the clone fails, only a warning is logged and nothing is registered.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
// A skeleton sentry clone that serves as the archer crewing the bone ships.
public static class BoneShipArcher
{
    public const string Name = "BoneShipArcher";

    public static void Register()
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(Name, "SkeletonSentry");
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning("[BoneShip] Could not clone 'SkeletonSentry'; the ships have no archers.");
            return;
        }
        foreach (RaisedThrall sentry in prefab.GetComponentsInChildren<RaisedThrall>(true))
        {
            if (sentry != null)
            {
                // DestroyImmediate removes the component at once, so the prefab is already
                // stripped when it is registered below.
                Object.DestroyImmediate(sentry);
            }
        }
        foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
        {
            if (drop != null)
            {
                Object.DestroyImmediate(drop);
            }
        }
        prefab.AddComponent<ShipMount>();
        prefab.AddComponent<ShipBust>();
        PrefabManager.Instance.AddPrefab(prefab);
    }
}
}
