using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    public class SkeletonRiseCostume : MonoBehaviour
    {
        private const string HiderContext = "skeleton-rise";

        public long StartedTicks;

        private Player m_player;
        private GameObject m_model;

        // Wall-clock end of the rise.
        private float m_endsAt;

        public bool IsPlaying => m_model != null;
        public void Play(GameObject template, float seconds)
        {
            m_player = GetComponent<Player>();
            End();

            m_model = Instantiate(template, transform);
            m_model.name = "SkeletonRiseCostume";
            m_model.transform.localPosition = template.transform.localPosition;
            m_model.transform.localRotation = template.transform.localRotation;
            m_model.transform.localScale = template.transform.localScale;

            Animator animator = m_model.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.applyRootMotion = false;
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                bool hasWakeup = false;
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == "wakeup")
                        hasWakeup = true;
                }
                if (hasWakeup)
                {
                    animator.SetBool("wakeup", true);
                    // Apply the flag and let the controller transition into Wakeup, rather
                    // than spending the first visible frames standing against Idle.
                    animator.Update(0f);
                    animator.Update(0f);
                }
                else
                {
                    Logger.LogWarning("[Skeleton] Rise: the model's Animator has no 'wakeup' bool; it will stand instead of rising.");
                }
            }

            // The real rig's Visual is hidden for the duration and shown again in End.
            PlayerVisualHider.Hide(transform.Find("Visual"), HiderContext, false);

            m_endsAt = Time.time + seconds;
        }

        private void Update()
        {
            if (m_model == null)
                return;

            if (Time.time >= m_endsAt || m_player == null || m_player.IsDead())
                End();
        }

        /// <summary>
        /// Removes the costume model and shows the player again.
        /// </summary>
        private void End()
        {
            if (m_model == null)
                return;

            m_model.SetActive(false);
            Destroy(m_model);
            m_model = null;
            PlayerVisualHider.Show(transform.Find("Visual"), HiderContext, false);
        }

        private void OnDestroy() => End();
    }

    /// <summary>
    /// Holds the rising local player in place: movement input is zeroed, and attacks,
    /// jumps, crouches and dodges are cancelled before the controls are applied.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class SkeletonRiseControlsPatch
    {
        public static void Prefix(Player __instance,
                                  ref Vector3 __0,
                                  ref bool attack,
                                  ref bool attackHold,
                                  ref bool secondaryAttack,
                                  ref bool secondaryAttackHold,
                                  ref bool jump,
                                  ref bool crouch,
                                  ref bool dodge)
        {
            if (__instance != Player.m_localPlayer || !SkeletonRise.IsRising(__instance))
                return;

            __0 = Vector3.zero;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            jump = false;
            crouch = false;
            dodge = false;
        }
    }
}
