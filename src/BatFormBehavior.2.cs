/*
 * Keeps the local player flying for as long as this component exists. On start and every frame it
 * sets the player's private m_debugFly field through reflection, and the networked debug-fly value
 * when this client owns the ZNetView; it then feeds horizontal speed to the child Animator.
 * Destroying the component clears both values. It always acts on Player.m_localPlayer, not on the
 * object it is attached to.
 */
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    public class BatFormBehavior : MonoBehaviour
    {
        private Animator anim;
        private AswidProgression.FormRules formRules;

        // Reflection is needed only for the player's private debug-fly flag.
        private static readonly FieldInfo DebugFlyField =
            AccessTools.Field(typeof(Player), "m_debugFly");

        public void Initialize(AswidProgression.FormRules rules)
        {
            formRules = rules;
        }

        private void Start()
        {
            anim = GetComponentInChildren<Animator>();
            SetFlying(true);
        }

        private void Update()
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                return;
            }

            SetFlying(true);

            if (anim != null)
            {
                // Vertical velocity is dropped, so forward_speed reflects ground-plane speed only.
                Vector3 velocity = Player.m_localPlayer.GetVelocity();
                velocity.y = 0f;
                float speed = velocity.magnitude;
                anim.SetFloat("forward_speed", speed);
                anim.SetBool("flying", true);
            }
        }

        private void OnDestroy()
        {
            // Leaving the form returns the player to the ground.
            SetFlying(false);
        }

        private static void SetFlying(bool flying)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (DebugFlyField != null)
            {
                DebugFlyField.SetValue(player, flying);
            }

            ZNetView netView = player.GetComponent<ZNetView>();
            // Only the owning client writes the ZDO value.
            if (netView != null && netView.IsValid() && netView.IsOwner())
            {
                netView.GetZDO().Set(ZDOVars.s_debugFly, flying);
            }
        }
    }
}
