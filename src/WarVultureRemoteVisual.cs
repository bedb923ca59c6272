using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Gives every player a component that shows the bird on other machines'
    // copies of a mounted player.
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class WarVulturePlayerAwakePatch
    {
        public static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<WarVultureRemoteVisual>() == null)
            {
                __instance.gameObject.AddComponent<WarVultureRemoteVisual>();
            }
        }
    }

    public class WarVultureRemoteVisual : MonoBehaviour
    {
        private const string HolderName = "WarVultureRemoteModel";

        private Player player;
        private WarVultureRig rig;

        private void Awake()
        {
            player = GetComponent<Player>();
        }

        // The ZDO flag is the same state the local mount writes, and it replicates
        // to every client including the owner - but the owner already has its own
        // mount visual, so a clone there would be a second bird.
        private void Update()
        {
            if (player == null)
            {
                return;
            }
            if (player == Player.m_localPlayer)
            {
                Hide();
                return;
            }
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                Hide();
                return;
            }

            bool shouldShow = nview.GetZDO().GetBool(WarVultureMount.MountedKey, false) && !player.IsDead();
            if (shouldShow && rig == null)
            {
                rig = WarVultureVisual.Spawn(player.transform, HolderName);
            }
            else if (!shouldShow && rig != null)
            {
                Hide();
            }

            if (rig != null)
            {
                Vector3 velocity = player.GetVelocity();
                rig.Drive(new Vector3(velocity.x, 0f, velocity.z).magnitude);
            }
        }

        private void Hide()
        {
            if (rig == null)
            {
                return;
            }
            Destroy(rig.gameObject);
            rig = null;
        }

        private void OnDestroy()
        {
            Hide();
        }
    }
}
