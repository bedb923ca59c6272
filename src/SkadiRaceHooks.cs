/*
 * Harmony patches for players whose synced race is Skadi. They colour the skin and show a remote
 * Skadi's current form as a cloned Visual with its own animator driver. For the local Skadi they
 * filter Cold and Freezing, and flag the span of environment status updates. Players share state
 * through ZDO strings: the race, the current form and the latest attack trigger, which the patches
 * read but never write. The form clone depends on UpdateVisuals running again whenever the form
 * string changes.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>The Skadi's skin colour, applied when their visual's colours update.</summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
    public static class SkadiSkinColorPatch
    {
        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;

            Player player = __instance.GetComponent<Player>();
            if (player == null) return;

            // Apply to all players if they are Skadi
            ZNetView nview = player.GetComponent<ZNetView>();
            // Runs for local and remote players alike, since only the synced race string is
            // checked and a missing key counts as Human.
            if (nview != null && nview.IsValid() &&
                nview.GetZDO().GetString("RacesOfValheim_Race", "Human") == "Skadi")
            {
                // Reading material gives this renderer its own material instance, so the tint does
                // not spread to other players' bodies.
                if (__instance.m_bodyModel != null && __instance.m_bodyModel.material != null)
                {
                    // Same values as SkadiIce.Albedo.
                    Color skadiColor = new Color(0.6f, 0.8f, 1f, 1f);
                    __instance.m_bodyModel.material.SetColor("_SkinColor", skadiColor);
                }
            }
        }
    }

    // Shows a remote Skadi's current form: the form prefab's Visual is cloned under the player
    // and the human body is hidden; with no form the human body is shown again.
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class Skadi_MultiplayerVisuals_Patch
    {
        private const string FormSuffix = "_multiplayer";

        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;

            Player player = __instance.GetComponent<Player>();
            // Only remote copies get a form clone; the owner's own form is left to its other code.
            if (player == null || player.IsOwner()) return;

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            if (nview.GetZDO().GetString("RacesOfValheim_Race", "Human") != "Skadi") return;

            string form = nview.GetZDO().GetString("RacesOfValheim_SkadiForm", "");
            Transform humanVisual = player.transform.Find("Visual");

            // Keep only the clone for the current form; remove any other
            string lookFor = form + FormSuffix;
            // At most one child matching the current form survives: duplicates and clones of
            // earlier forms are destroyed each update.
            Transform myForm = null;
            foreach (Transform child in player.transform)
            {
                if (child.name.EndsWith(FormSuffix))
                {
                    if (myForm == null && child.name == lookFor) myForm = child;
                    else UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            // An empty form means human shape again, after any stale clones were removed above.
            if (string.IsNullOrEmpty(form))
            {
                PlayerVisualHider.Show(humanVisual, "skadi-remote-revert", false);
                return;
            }

            if (myForm == null)
            {
                GameObject formPrefab = PrefabManager.Cache.GetPrefab<GameObject>(form);
                Transform srcVisual = formPrefab != null ? formPrefab.transform.Find("Visual") : null;

                if (srcVisual != null)
                {
                    // The clone's name is set to form plus suffix, so the next update finds it and
                    // does not instantiate a second one.
                    GameObject clone = UnityEngine.Object.Instantiate(srcVisual.gameObject, player.transform);
                    clone.name = lookFor;

                    // A Hatchling sits a metre lower; the scale follows the form.
                    clone.transform.localPosition = form == "Hatchling" ? new Vector3(0, -1f, 0) : Vector3.zero;
                    clone.transform.localRotation = Quaternion.identity;
                    clone.transform.localScale = SkadiRace.GetFormScaleForPrefab(form);

                    if (clone.GetComponent<RemoteSkadiAnimator>() == null)
                        clone.AddComponent<RemoteSkadiAnimator>();
                }
            }

            // The human Visual is hidden on every update while a form is set.
            PlayerVisualHider.Hide(humanVisual, "skadi-remote-form", false);
        }
    }

    /// <summary>
    /// Lives on a remote form clone and drives its Animator each frame from the parent player's
    /// motion and synced attack trigger.
    /// </summary>
    public class RemoteSkadiAnimator : MonoBehaviour
    {
        private Animator anim;
        private Player player;
        private ZNetView nview;
        private string lastAttackTrigger;

        private void Start()
        {
            anim = GetComponent<Animator>();
            // The form prefab's Visual may hold its Animator on a child rather than on the root.
            if (anim == null) anim = GetComponentInChildren<Animator>();
            player = GetComponentInParent<Player>();
            nview = player != null ? player.GetComponent<ZNetView>() : null;
            // Seeded with the current trigger so an attack already under way when this
            // visual appears is not replayed
            if (nview != null && nview.IsValid())
                lastAttackTrigger = nview.GetZDO().GetString("RacesOfValheim_SkadiAttackTrigger", "");
        }

        private void Update()
        {
            if (anim == null || player == null) return;

            // Read flying and ground state directly from the player
            bool isFlying = Traverse.Create(player).Field<bool>("m_flying").Value;
            // Flying and grounded are exclusive: a flying player is never reported on the ground.
            bool isGrounded = !isFlying && player.IsOnGround();

            anim.SetBool("onGround", isGrounded);
            anim.SetBool("flying", isFlying);

            Vector3 vel = player.GetVelocity();
            // Only horizontal speed counts; a velocity of (3, -5, 4) gives forward_speed 5.
            vel.y = 0;
            anim.SetFloat("forward_speed", vel.magnitude);

            if (nview != null && nview.IsValid())
            {
                string trigger = nview.GetZDO().GetString("RacesOfValheim_SkadiAttackTrigger", "");
                // A trigger fires only when the synced string changes, so "attack#3" after
                // "attack#2" plays "attack" again even though the base name repeats.
                if (!string.IsNullOrEmpty(trigger) && trigger != lastAttackTrigger)
                {
                    lastAttackTrigger = trigger;
                    // Fire only a trigger the clone's Animator knows, named without its '#' suffix
                    int hash = trigger.LastIndexOf('#');
                    string baseName = hash >= 0 ? trigger.Substring(0, hash) : trigger;
                    // A name the Animator lacks is ignored; the loop stops at the first matching
                    // trigger.
                    foreach (AnimatorControllerParameter p in anim.parameters)
                    {
                        if (p.type == AnimatorControllerParameterType.Trigger && p.name == baseName)
                        {
                            anim.SetTrigger(baseName);
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// For the local Skadi, the progression rules decide whether Cold and Freezing take hold,
    /// and may turn Freezing into Cold.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class SkadiSEManPatch
    {
        // nameHash is by reference so the effect being added can be swapped; returning false skips
        // the original call, so nothing is added.
        public static bool Prefix(SEMan __instance, ref int nameHash)
        {
            Character character = Traverse.Create(__instance).Field<Character>("m_character").Value;
            if ((character == Player.m_localPlayer) && (SkadiRace.Instance != null && SkadiRace.Instance.IsSkadi()))
            {
                SkadiProgression.FormRules rules =
                    SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());

                // Only the local player while Skadi is filtered; other characters pass through
                // untouched.
                if (nameHash == ("Cold".GetStableHashCode()) && rules.ImmuneToCold) return false;

                if (nameHash == ("Freezing".GetStableHashCode()))
                {
                    if (rules.ImmuneToFreezing) return false;

                    if (rules.FreezingToCold)
                    {
                        // Any Freezing already present is removed, then the call goes on to add
                        // Cold in its place.
                        __instance.RemoveStatusEffect("Freezing".GetStableHashCode(), true);
                        nameHash = "Cold".GetStableHashCode();
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// True while the local Skadi's environment status effects are being updated.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    public static class SkadiEnvCheckScope
    {
        /// <summary>
        /// Static and shared: other code can read it to tell whether a check happens inside the
        /// local Skadi's environment update.
        /// </summary>
        public static bool Active;

        public static void Prefix(Player __instance)
        {
            Active = __instance == Player.m_localPlayer && SkadiRace.Instance != null && SkadiRace.Instance.IsSkadi();
        }

        public static void Postfix()
        {
            // Reset after every update so the flag never outlives the call it marks.
            Active = false;
        }
    }
}
