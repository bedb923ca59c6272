/*
 * Shows the troll true form on players owned by other clients, using only values synced on each
 * player's ZDO. The Harmony postfix runs after every VisEquipment.UpdateVisuals on a non-owned
 * player and checks the legacy flag, death, race and true-form flag. It spawns the model and hides
 * the vanilla Visual when all agree, and tears the model down otherwise. The spawned child's name
 * is the only state linking one postfix run to the next. The attached RemoteTrolTrueFormAnimator
 * then updates the model each frame: scale, held log, replayed attack triggers and mirrored
 * locomotion.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Shows an observed player's troll true form from their synced state.

    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class Trol_TrueFormRemoteVisuals_Patch
    {
        public static void Postfix(VisEquipment __instance)
        {
            if (__instance == null || !__instance.m_isPlayer)
                return;

            Player player = __instance.GetComponent<Player>();
            if (player == null || player.IsOwner())
                return; // the owner's model is TrolTrueFormBehavior, not this

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;

            ZDO zdo = nview.GetZDO();
            // A missing race reads as "Human", so a player who never set a race never gets the
            // model; the legacy flag switches the model off even when the true-form flag is set.
            bool wants = !zdo.GetBool("RacesOfValheim_TrolTrueFormLegacy", false) &&
                         !player.IsDead() &&
                         zdo.GetString("RacesOfValheim_Race", "Human") == "Trol" &&
                         zdo.GetBool("RacesOfValheim_TrolTrueForm", false);

            // This name lookup is how later calls find the model spawned earlier, so it must match
            // the name passed to Spawn below.
            Transform existing = player.transform.Find("TrolTrueFormRemoteModel");
            Transform visual = player.transform.Find("Visual");

            if (!wants)
            {
                if (existing != null)
                {
                    // Destroy only takes effect at the end of the frame, so deactivating first
                    // hides the model at once; Visual is then shown again.
                    existing.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(existing.gameObject);
                    PlayerVisualHider.Show(visual, "trol-trueform-remote-revert", true);
                }
                return;
            }

            if (existing == null)
            {
                GameObject body = TrolTrueFormModel.Spawn(player, "TrolTrueFormRemoteModel");
                if (body == null)
                    return;

                body.AddComponent<RemoteTrolTrueFormAnimator>();
            }

            // Runs on every call while the form is wanted, not only when the model was just
            // spawned.
            PlayerVisualHider.Hide(visual, "trol-trueform-remote", true);
        }
    }

    // Drives the model's animator and held log from the player's synced state.

    public class RemoteTrolTrueFormAnimator : MonoBehaviour
    {
        private Player player;
        private Animator anim;
        private Animator playerAnim;
        private ZNetView nview;
        private readonly FormLocomotion locomotion = new FormLocomotion();
        private string lastAttack;
        private GameObject heldLog;
        private string heldLogName;

        private void LateUpdate()
        {
            if (player == null)
                return;

            // Repeats the hide every frame so Visual stays hidden between UpdateVisuals calls.
            PlayerVisualHider.Hide(player.transform.Find("Visual"), "trol-trueform-remote", true);
        }

        private void Update()
        {
            // References are resolved lazily because this component is added right after spawning,
            // and the method does nothing until all four are available.
            if (player == null)
                player = GetComponentInParent<Player>();
            if (player == null)
                return;
            if (nview == null)
                nview = player.GetComponent<ZNetView>();
            if (anim == null)
                anim = GetComponentInChildren<Animator>();
            if (playerAnim == null)
            {
                Transform vis = player.transform.Find("Visual");
                if (vis != null)
                    playerAnim = vis.GetComponent<Animator>();
            }
            if (anim == null || playerAnim == null || nview == null || !nview.IsValid())
                return;

            transform.localScale = Vector3.one * TrolTrueFormModel.ScaleFor(player);

            // The ZDO stores the right-hand item as a prefab hash, where 0 means an empty hand; a
            // null prefab lets UpdateHeldLog handle the no-log case.
            int rightItem = nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
            GameObject rightPrefab = rightItem != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(rightItem) : null;
            TrolTrueFormModel.UpdateHeldLog(gameObject, rightPrefab, ref heldLog, ref heldLogName);
            ReplayAttack();
            locomotion.Mirror(anim, playerAnim, player);
        }

        // The first observed value counts as already played; after that every change
        // replays the trigger named before the '#' suffix.
        private void ReplayAttack()
        {
            string value = nview.GetZDO().GetString("RacesOfValheim_TrolTrueFormAttack", "");
            // lastAttack is null only before the first read, so a value already present when this
            // player comes into view, even an empty one, is recorded rather than played.
            if (lastAttack == null)
            {
                lastAttack = value;
                return;
            }
            if (string.IsNullOrEmpty(value) || value == lastAttack)
                return;

            lastAttack = value;
            // For example, "Punch#4" following "Punch#3" plays "Punch"; a value with no '#' is
            // used whole.
            int hash = value.LastIndexOf('#');
            string trigger = hash >= 0 ? value.Substring(0, hash) : value;

            // A name the controller does not declare as a Trigger is dropped quietly, though
            // lastAttack still advances so it is not retried.
            foreach (AnimatorControllerParameter parameter in anim.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == trigger)
                {
                    try
                    {
                        // Zeroes forward speed before the trigger fires.
                        anim.SetFloat("forward_speed", 0f);
                    }
                    catch
                    {
                    }
                    anim.SetTrigger(trigger);
                    return;
                }
            }
        }
    }

}
