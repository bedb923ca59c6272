/*
 * Grants adrenaline for slam AoE hits and shows other players the troll model in place of their
 * own. A postfix on Aoe.OnHit counts successful hits, but only for AoEs carrying the TrolSlamAoe
 * marker. A postfix on VisEquipment.UpdateVisuals reads each non-owned player's synced ZDO flags
 * and spawns or destroys a child model named "TrolTrueFormRemoteModel". That model's
 * RemoteTrolTrueFormAnimator then copies scale, held item, attack triggers, locomotion and guard
 * pose from the ZDO every frame. The player's own Visual stays hidden while the model exists and
 * is shown again when the model is removed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace RacesOfValheim;

/// <summary>
/// Marks a true-form troll slam AoE so that its victims count towards adrenaline.
/// </summary>
internal class TrolSlamAoe : MonoBehaviour
{
}

[HarmonyPatch(typeof(Aoe), "OnHit")]
public static class Trol_SlamAoeAdrenaline_Patch
{
    /// <summary>
    /// A groundslam AoE victim reports nothing to its caster, so count the hit at the AoE itself.
    /// </summary>
    public static void Postfix(Aoe __instance, Collider collider, bool __result)
    {
        // Any other Aoe in the game, and any failed hit, passes through untouched.
        if (!__result || collider == null || __instance.GetComponent<TrolSlamAoe>() == null)
        {
            return;
        }
        FormMelee.GrantAdrenaline(collider.GetComponentInParent<Character>());
    }
}

/// <summary>
/// Drives a remote player's true-form troll model from the owner's synced state.
/// </summary>
public class RemoteTrolTrueFormAnimator : MonoBehaviour
{
    private Player player;
    private Animator anim;
    private Animator playerAnim;
    private ZNetView nview;
    /// <summary>
    /// A null value means the field has not been seeded yet. The first read only records the
    /// current ZDO value, so a player who joins later does not replay an old attack.
    /// </summary>
    private string lastAttack;
    /// <summary>
    /// Remembers whether Hold was applied, so that Release runs once, on the frame the guard ends.
    /// </summary>
    private bool guarding;
    /// <summary>
    /// Both fields are passed by ref to UpdateHeldLog, so the spawned item and its name persist
    /// between frames.
    /// </summary>
    private GameObject heldLog;
    private string heldLogName;

    /// <summary>
    /// Keeps the player's own visual hidden while the model lives.
    /// </summary>
    private void LateUpdate()
    {
        if (player == null)
        {
            return;
        }
        // This runs in LateUpdate, after every Update of the frame, so the hide is re-applied each
        // frame.
        PlayerVisualHider.Hide(player.transform.Find("Visual"), "trol-trueform-remote", true);
    }

    private void Update()
    {
        // Every lookup is lazy and retried each frame, so a model spawned before these parts exist
        // starts working once they appear.
        if (player == null)
        {
            player = GetComponentInParent<Player>();
        }
        if (player == null)
        {
            return;
        }
        if (nview == null)
        {
            nview = player.GetComponent<ZNetView>();
        }
        if (anim == null)
        {
            anim = GetComponentInChildren<Animator>();
        }
        if (playerAnim == null)
        {
            Transform visual = player.transform.Find("Visual");
            if (visual != null)
            {
                playerAnim = visual.GetComponent<Animator>();
            }
        }
        // Nothing below runs until all four are present and the view has a valid ZDO, because
        // every step reads one of them.
        if (anim == null || playerAnim == null || nview == null || !nview.IsValid())
        {
            return;
        }

        // Tracks growth/shrink for mirrors created for a remote player who scaled late.
        base.transform.localScale = Vector3.one * TrolTrueFormModel.ScaleFor(player);

        // Show the item the owner holds in the right hand.
        int rightHash = nview.GetZDO().GetInt(ZDOVars.s_rightItem);
        // When the hash is zero (empty hand) or ObjectDB is missing, UpdateHeldLog receives null.
        GameObject logPrefab = rightHash != 0 && ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(rightHash)
            : null;
        TrolTrueFormModel.UpdateHeldLog(gameObject, logPrefab, ref heldLog, ref heldLogName);

        ReplayAttack();
        // Mirror the owner's locomotion onto the model.
        locomotion.Mirror(anim, playerAnim, player);
        if (TrolTrueFormModel.ReadGuard(nview.GetZDO(), out string kind, out float ratio))
        {
            guardPose.Hold(anim, kind, ratio);
            guarding = true;
        }
        else if (guarding)
        {
            guardPose.Release(anim);
            guarding = false;
        }
    }

    /// <summary>
    /// The owner's player animator keeps playing a one-shot attack long after its animation
    /// event has fired, so an animator <i>state</i> test would loop it. Replay on identifier
    /// <i>change</i> instead.
    /// </summary>
    private void ReplayAttack()
    {
        // The value is a trigger name, optionally followed by '#' and a suffix, so repeating the
        // same attack still changes the string. For example, "slam#12" fires the trigger "slam".
        string current = nview.GetZDO().GetString("RacesOfValheim_TrolTrueFormAttack", "");
        if (lastAttack == null)
        {
            lastAttack = current;
            return;
        }
        if (string.IsNullOrEmpty(current) || current == lastAttack)
        {
            return;
        }
        lastAttack = current;
        int hash = current.LastIndexOf('#');
        string trigger = hash >= 0 ? current.Substring(0, hash) : current;
        // The trigger fires only if the model's controller declares a trigger with that exact
        // name; unknown names are skipped.
        foreach (AnimatorControllerParameter parameter in anim.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == trigger)
            {
                // Any failure to zero forward_speed is ignored, so the trigger still fires.
                try { anim.SetFloat("forward_speed", 0f); } catch { }
                anim.SetTrigger(trigger);
                return;
            }
        }
    }

    private readonly TrolGuardPose guardPose = new TrolGuardPose();
    private readonly FormLocomotion locomotion = new FormLocomotion();
}

[HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
public static class Trol_TrueFormRemoteVisuals_Patch
{
    /// <summary>
    /// Follow remote ZDO state immediately rather than waiting for the next equipment refresh.
    /// </summary>
    public static void Postfix(VisEquipment __instance)
    {
        // Only players that this client does not own are handled.
        if (__instance == null || !__instance.m_isPlayer)
        {
            return;
        }
        Player player = __instance.GetComponent<Player>();
        if (player == null || player.IsOwner())
        {
            return;
        }
        ZNetView nview = player.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        // A missing race key reads as "Human", so players without it never get the model.
        bool active = !zdo.GetBool("RacesOfValheim_TrolTrueFormLegacy")
            && !player.IsDead() && zdo.GetString("RacesOfValheim_Race", "Human") == "Trol"
            && zdo.GetBool("RacesOfValheim_TrolTrueForm");
        Transform existing = player.transform.Find("TrolTrueFormRemoteModel");
        Transform visual = player.transform.Find("Visual");
        if (!active)
        {
            if (existing != null)
            {
                // The model is deactivated first because Destroy only takes effect at the end of
                // the frame.
                existing.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(existing.gameObject);
                // The Visual is shown again only when a model was actually removed.
                PlayerVisualHider.Show(visual, "trol-trueform-remote-revert", true);
            }
            return;
        }

        if (existing == null)
        {
            // If spawning fails, this returns before the hide below, so the normal Visual stays
            // visible.
            GameObject remoteModel = TrolTrueFormModel.Spawn(player, "TrolTrueFormRemoteModel");
            if (remoteModel == null)
            {
                return;
            }
            remoteModel.AddComponent<RemoteTrolTrueFormAnimator>();
        }

        // The hide is re-applied on every visuals refresh while the form is active, including when
        // the model already exists.
        PlayerVisualHider.Hide(visual, "trol-trueform-remote", true);
    }
}
