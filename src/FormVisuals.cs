/*
 * Two Harmony postfixes and a MonoBehaviour mirror each player's race cosmetics onto other
 * clients. The Awake postfix attaches a RacesVisualController to every Player. The OnSpawned
 * postfix runs only for the local player and copies the "Race" entry from m_customData into the
 * ZDO key "RacesOfValheim_Race". Each frame, the controller on a living remote player reads that
 * key (default "Human") and any race-specific keys, then calls the matching per-race update. Dead
 * players and unmatched races go through RevertAllVisuals instead.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_VisualSync_Patch
    {
        public static void Postfix(Player __instance)
        {
            // The null check keeps one controller per player object, so two Update loops never
            // apply the same visuals at once.
            if (__instance.gameObject.GetComponent<RacesVisualController>() == null)
            {
                __instance.gameObject.AddComponent<RacesVisualController>();
            }
        }
    }

    // Publishes the local player's race to the ZDO on spawn so other clients can read it.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class Player_OnSpawned_Sync_Patch
    {
        public static void Postfix(Player __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Only the local client publishes its own race, and an invalid view has no ZDO to
            // write to.
            if (__instance != Player.m_localPlayer || nview == null || !nview.IsValid())
            {
                return;
            }

            // A player without a "Race" entry writes nothing, so readers fall back to "Human".
            // That value matches no branch in Update and ends in RevertAllVisuals.
            if (__instance.m_customData.TryGetValue("Race", out string race))
            {
                nview.GetZDO().Set("RacesOfValheim_Race", race);
            }
        }
    }

    public class RacesVisualController : MonoBehaviour
    {
        // The race is read from the ZDO every frame rather than cached once.
        private Player m_player;
        /// <summary>
        /// Starts empty, which also means "no form". A remote player whose ZDO has no form
        /// therefore causes no rebuild on the first frame, because "" equals "".
        /// </summary>
        private string m_lastFenrirForm = "";
        private string m_lastSkadiForm = "";
        /// <summary>
        /// The wolf visual copy parented under the player. It is destroyed when the synced form
        /// changes or when visuals revert.
        /// </summary>
        private GameObject m_currentFormInstance;
        /// <summary>
        /// Passed by ref to the aura helpers, so the same aura object can be reached again on later
        /// frames.
        /// </summary>
        private GameObject m_fireAuraVFX;
        private GameObject m_draughAuraVFX;
        /// <summary>
        /// One head-flame helper per controller. Skeleton updates call Apply with a bool every
        /// frame, and revert calls it with false.
        /// </summary>
        private readonly SkeletonVisuals.HeadFlame m_skeletonHeadFlame = new SkeletonVisuals.HeadFlame();

        private void Awake()
        {
            // If no Player sits on this object, the field stays null and Update returns at once.
            m_player = GetComponent<Player>();
        }

        private void Update()
        {
            if (m_player == null) return;
            ZNetView nview = m_player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            // Only remote players are mirrored here.
            if (m_player == Player.m_localPlayer) return;

            // A dead player's cosmetics are reverted.
            if (m_player.IsDead())
            {
                RevertAllVisuals();
                return;
            }

            // Matching is exact and case-sensitive, so "skeleton" or an empty string falls through
            // to the else branch.
            string race = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");

            if (race == "Skeleton")
            {
                UpdateSkeletonVisuals();
                SkeletonRise.CheckRemote(m_player);
            }
            else if (race == "Fenrir")
            {
                UpdateFenrirVisuals();
            }
            else if (race == "Skadi")
            {
                UpdateSkadiVisuals();
            }
            else if (race == "Aswid")
            {
                UpdateAswidVisuals();
            }
            else if (race == "Draugh")
            {
                DraughVisuals.EnsureAura(m_player, true, ref m_draughAuraVFX);
            }
            else if (race == "Trenta")
            {
                TrentaVisuals.ApplyCrown(m_player);
            }
            else if (race == "Trol")
            {
                // Trolls keep their visuals as they are.
            }
            else if (race == "Dvergar")
            {
                DvergarVisuals.ApplyHood(m_player);
                DvergarVisuals.ApplyEyes(m_player);
            }
            else
            {
                // Unmatched races revert every frame. RevertAllVisuals compares the scale before
                // writing it, so an already-reverted player only gets no-op calls.
                RevertAllVisuals();
            }
        }

        private void UpdateAswidVisuals()
        {
        }

        private void UpdateSkeletonVisuals()
        {
            // The synced state, defaulting to 0, selects the rules that supply the scale
            // multiplier and the fire-aura flag.
            int state = m_player.GetComponent<ZNetView>().GetZDO().GetInt("RacesOfValheim_SkeletonState", 0);
            SkeletonProgression.SkeletonRules active = SkeletonProgression.GetRules(state);

            VisEquipment visEq = m_player.GetComponent<VisEquipment>();
            if (visEq != null)
            {
                // Skeletons wear no hair or beard.
                visEq.SetHairItem(0);
                visEq.SetBeardItem(0);

                if (SkeletonConfig.BodyModelEnabled.Value)
                {
                    SkeletonVisuals.SetEquipmentPieceHidden(Traverse.Create(visEq).Field<GameObject>("m_helmetItemInstance").Value, true);
                }

                // Armour pieces are scaled up slightly to sit over the skeleton body.
                foreach (string listName in new[] { "m_chestItemInstances", "m_legItemInstances", "m_shoulderItemInstances" })
                {
                    // The field is looked up by name through reflection. If it is missing or is
                    // not a List<GameObject>, the cast yields null and that list is skipped.
                    var list = visEq.GetType().GetField(listName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(visEq) as System.Collections.Generic.List<GameObject>;
                    if (list == null) continue;
                    foreach (var go in list)
                    {
                        // The 0.01 tolerance stops a rewrite every frame. A piece at scale 1.0
                        // differs by 0.05 and is set to 1.05, while one already at 1.05 is left
                        // alone.
                        if (go != null && Mathf.Abs(go.transform.localScale.x - 1.05f) > 0.01f)
                        {
                            go.transform.localScale = new Vector3(1.05f, 1.05f, 1.05f);
                        }
                    }
                }

                // A jaw bone collapsed to zero scale is restored.
                if (visEq.m_bodyModel != null && visEq.m_bodyModel.bones != null)
                {
                    foreach (var b in visEq.m_bodyModel.bones)
                    {
                        // Only the first bone whose name contains "jaw", in any case, is checked;
                        // the loop then stops.
                        if (b != null && b.name.ToLower().Contains("jaw"))
                        {
                            if (b.localScale == Vector3.zero) b.localScale = Vector3.one;
                            break;
                        }
                    }
                }
            }

            // The head flame only shows on the Hildir skeleton model.
            m_skeletonHeadFlame.Apply(
                m_player,
                SkeletonConfig.HeadFireVFXEnabled.Value
                    && SkeletonConfig.BodyModelEnabled.Value
                    && SkeletonVisuals.GetModel(m_player, state) == "Skeleton_Hildir");

            // Only written when it changes.
            Vector3 targetScale = active.ScaleMultiplier;
            // Unity's Vector3 inequality is approximate, so small float drift does not cause a
            // write each frame.
            if (m_player.transform.localScale != targetScale)
            {
                m_player.transform.localScale = targetScale;
            }

            SkeletonVisuals.EnsureFireAura(m_player, active.FireAura, ref m_fireAuraVFX);
        }

        // Mirrors a remote player's wolf form by copying the form prefab's visual onto them.
        private void UpdateFenrirVisuals()
        {
            // An empty string means the player is not in a wolf form.
            string fenrirForm = m_player.GetComponent<ZNetView>().GetZDO().GetString("RacesOfValheim_FenrirForm", "");

            // Everything below runs only on a change, so the copy is built once per form switch,
            // not every frame.
            if (fenrirForm != m_lastFenrirForm)
            {
                if (m_currentFormInstance != null)
                {
                    Object.Destroy(m_currentFormInstance);
                }

                Transform baseVisual = m_player.transform.Find("Visual");
                if (baseVisual != null)
                {
                    if (string.IsNullOrEmpty(fenrirForm))
                    {
                        PlayerVisualHider.Show(baseVisual, "fenrir-remote-revert", false);
                    }
                    else
                    {
                        PlayerVisualHider.Hide(baseVisual, "fenrir-remote-form", false);
                        // If the prefab or its Visual child is missing, the base visual stays
                        // hidden with no copy. Because m_lastFenrirForm is still updated below,
                        // the lookup is not retried until the form value changes.
                        GameObject formPrefab = PrefabManager.Cache.GetPrefab<GameObject>(fenrirForm);
                        if (formPrefab != null)
                        {
                            Transform wolfVisual = formPrefab.transform.Find("Visual");
                            if (wolfVisual != null)
                            {
                                // Parented at zero offset and identity rotation, so the copy
                                // follows the player's position and facing.
                                m_currentFormInstance = Object.Instantiate(wolfVisual.gameObject, m_player.transform);
                                m_currentFormInstance.transform.localPosition = Vector3.zero;
                                m_currentFormInstance.transform.localRotation = Quaternion.identity;

                                // Looked up by type name and only on the copy's root object.
                                Component evt = m_currentFormInstance.GetComponent("AnimEvent");
                                if (evt != null)
                                {
                                    Destroy(evt);
                                }

                                FormFootsteps.Detach(m_currentFormInstance, fenrirForm);

                                // The copy is only a visual, so its colliders go.
                                foreach (Collider col in m_currentFormInstance.GetComponentsInChildren<Collider>())
                                {
                                    Destroy(col);
                                }

                                m_currentFormInstance.AddComponent<RemoteFenrirAnimator>();
                            }
                        }
                    }
                }

                m_lastFenrirForm = fenrirForm;
            }
        }

        private void UpdateSkadiVisuals()
        {
            ZNetView nview = m_player.GetComponent<ZNetView>();
            string skadiForm = nview.GetZDO().GetString("RacesOfValheim_SkadiForm", "");
            bool isFlying = nview.GetZDO().GetBool("RacesOfValheim_SkadiFlying", false);

            // Mirrors the synced flying state onto the remote player.
            Traverse.Create(m_player).Field("m_flying").SetValue(isFlying);

            Rigidbody rb = m_player.GetComponent<Rigidbody>();
            // Equality here means a mismatch: flying with gravity on, or grounded with gravity
            // off. For example, isFlying true with useGravity true sets gravity off; matching
            // states are not rewritten.
            if (rb != null && rb.useGravity == isFlying)
            {
                rb.useGravity = !isFlying;
            }
        }

        private void RevertAllVisuals()
        {
            if (m_player.transform.localScale != Vector3.one)
            {
                m_player.transform.localScale = Vector3.one;
            }

            PlayerVisualHider.Show(m_player.transform.Find("Visual"), "zdosync-revert", false);

            if (m_currentFormInstance != null)
            {
                Object.Destroy(m_currentFormInstance);
            }

            // False tells each aura helper to drop its effect, and the head flame likewise turns
            // off.
            SkeletonVisuals.EnsureFireAura(m_player, false, ref m_fireAuraVFX);
            DraughVisuals.EnsureAura(m_player, false, ref m_draughAuraVFX);
            m_skeletonHeadFlame.Apply(m_player, false);
            TrentaVisuals.ApplyCrown(m_player);

            Animator animator = m_player.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
                if (head != null)
                {
                    Transform aswidEyes = head.Find("AswidEyes");
                    if (aswidEyes != null)
                    {
                        // The whole eyes object goes, so no part of it is left on the head.
                        Object.Destroy(aswidEyes.gameObject);
                    }
                }
            }

            // Clearing this makes a later form rebuild even if it equals the earlier one. For
            // example, form "X" is shown, the player dies and this resets to "", then respawning
            // with "X" differs from "" and the copy is rebuilt.
            m_lastFenrirForm = "";
            m_lastSkadiForm = "";
        }
    }
}
