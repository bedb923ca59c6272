using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Trigger that teleports a player entering it to its linked portal.
    /// </summary>
    public class TrentaPortalLink : MonoBehaviour
    {
        public TrentaPortalLink Other;
        private float reentryBlockedUntil = -1f;
        private void OnTriggerEnter(Collider other)
        {
            if (Other == null || Time.time < reentryBlockedUntil)
            {
                return;
            }

            Player player = other.GetComponentInParent<Player>();
            if (player == null)
            {
                return;
            }

            // Land 1.5m in front of the linked portal, facing along its forward direction.
            Vector3 landingPos = Other.transform.position + (Other.transform.forward * 1.5f);
            player.TeleportTo(landingPos, Other.transform.rotation, true);

            // Keep the linked portal from sending the player straight back.
            Other.reentryBlockedUntil = Time.time + 1.5f;
        }
    }
}
