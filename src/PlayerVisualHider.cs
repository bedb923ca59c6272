using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Hides a player's visual by its renderers rather than by its scale, so the visual object, its
    // colliders and its effects stay as they are.
    //
    // The component sits on the visual object itself, and from LateUpdate it re-applies the hiding
    // every RescanInterval, so renderers the game re-enables, skinned ones included, or adds later
    // are hidden as well. Show puts every renderer back the way it was found.
    public class PlayerVisualHider : MonoBehaviour
    {
        // Extra logging of hides, shows and sweeps.
        public static bool Diagnostics;

        private struct HiddenRenderer
        {
            public Renderer Renderer;
            public bool WasEnabled;
        }

        private readonly List<HiddenRenderer> m_hidden = new List<HiddenRenderer>();
        private readonly HashSet<Renderer> m_tracked = new HashSet<Renderer>();
        private string m_context = "";

        private const float RescanInterval = 0.25f;
        private const float LogInterval = 2f;
        private float m_nextRescan;
        private float m_nextLog;

        // keepScale leaves the visual's scale alone; otherwise it is set back to one.
        public static void Hide(Transform playerVisual, string context, bool keepScale = false)
        {
            if (playerVisual == null) return;

            if (!playerVisual.gameObject.activeSelf)
                playerVisual.gameObject.SetActive(true);
            if (!keepScale && playerVisual.localScale != Vector3.one)
                playerVisual.localScale = Vector3.one;

            Animator animator = playerVisual.GetComponent<Animator>();
            if (animator != null) animator.keepAnimatorStateOnDisable = true;

            PlayerVisualHider component = playerVisual.GetComponent<PlayerVisualHider>();
            if (component == null) component = playerVisual.gameObject.AddComponent<PlayerVisualHider>();
            bool wasActive = component.enabled;
            component.m_context = context;
            component.enabled = true;
            int hidden = component.HideRenderers();
            if (Diagnostics && (!wasActive || hidden > 0))
            {
                Jotunn.Logger.LogInfo($"[VisualHider] hide '{context}' newlyHidden={hidden} tracked={component.m_hidden.Count} " +
                    $"visualActive={playerVisual.gameObject.activeInHierarchy}");
            }
        }

        public static void Show(Transform playerVisual, string context, bool keepScale = false)
        {
            if (playerVisual == null) return;

            // The visual is made active and its scale restored even when nothing is hidden.
            if (!playerVisual.gameObject.activeSelf)
                playerVisual.gameObject.SetActive(true);
            if (!keepScale && playerVisual.localScale != Vector3.one)
                playerVisual.localScale = Vector3.one;

            PlayerVisualHider component = playerVisual.GetComponent<PlayerVisualHider>();
            if (component == null || !component.enabled) return;

            int restored = component.RestoreRenderers();
            if (Diagnostics) Jotunn.Logger.LogInfo($"[VisualHider] show '{context}' restored={restored} (hidden by '{component.m_context}')");
        }

        public static bool IsHidden(Transform playerVisual)
        {
            if (playerVisual == null) return false;
            PlayerVisualHider component = playerVisual.GetComponent<PlayerVisualHider>();
            return component != null && component.enabled;
        }

        private int HideRenderers()
        {
            int newlyHidden = 0;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;

                if (m_tracked.Contains(renderer))
                {
                    // Already under control: re-assert the flag, never the enabled bit
                    // (forceRenderingOff does not touch it, so the remembered state stays honest).
                    renderer.forceRenderingOff = true;
                    continue;
                }

                if (renderer.forceRenderingOff)
                {
                    // Someone else's holdout: theirs to manage, theirs to return to.
                    continue;
                }

                m_tracked.Add(renderer);
                m_hidden.Add(new HiddenRenderer { Renderer = renderer, WasEnabled = renderer.enabled });
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
                newlyHidden++;
            }

            m_nextRescan = Time.time + RescanInterval;
            return newlyHidden;
        }

        private int RestoreRenderers()
        {
            int restored = 0;
            foreach (HiddenRenderer hidden in m_hidden)
            {
                if (hidden.Renderer == null) continue;
                hidden.Renderer.forceRenderingOff = false;
                hidden.Renderer.enabled = hidden.WasEnabled;
                restored++;
            }
            m_hidden.Clear();
            m_tracked.Clear();
            enabled = false;
            return restored;
        }

        private void LateUpdate()
        {
            if (Time.time < m_nextRescan) return;

            int newlyHidden = HideRenderers();

            if (!Diagnostics || Time.time < m_nextLog) return;

            // Renderers that were hidden and are enabled again by the time this sweep ran: someone
            // re-enabled them since the last sweep.
            int reEnabled = 0;
            string first = "";
            foreach (HiddenRenderer hidden in m_hidden)
            {
                if (hidden.Renderer == null || !hidden.Renderer.enabled) continue;
                if (reEnabled == 0) first = hidden.Renderer.name;
                reEnabled++;
            }

            if (newlyHidden == 0 && reEnabled == 0) return;
            m_nextLog = Time.time + LogInterval;
            Jotunn.Logger.LogInfo($"[VisualHider] sweep '{m_context}' newlyHidden={newlyHidden} reEnabledBehindUs={reEnabled} " +
                $"first='{first}' tracked={m_hidden.Count}");
        }
    }
}
