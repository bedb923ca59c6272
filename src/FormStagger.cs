/*
 * Tick runs after every Player.LateUpdate and acts only on the first frame of each stagger. A set
 * of player instance IDs marks which players are mid-stagger, so the trigger fires once per
 * stagger rather than every frame. For the local player, a counter and a mark let form attack code
 * ask whether a stagger began since MarkAttack.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
	/// <summary>
	/// A form's heavy hit stops its attack.
	///
	/// When a player starts to stagger, every other active animator under it that runs its own
	/// controller and has a "stagger" trigger gets that trigger too.
	/// </summary>
	internal static class FormStagger
	{
		private const string Trigger = "stagger";

		/// <summary>
		/// Instance IDs of players that are mid-stagger. The ID is removed on the first frame
		/// without a stagger, which allows the next stagger to fire again.
		/// </summary>
		private static readonly HashSet<int> staggering = new HashSet<int>();
		/// <summary>
		/// A reused buffer, filled by GetComponentsInChildren and cleared after each use.
		/// </summary>
		private static readonly List<Animator> animators = new List<Animator>();
		private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
			AccessTools.FieldRefAccess<Character, Animator>("m_animator");

		// Staggers of the local player; an attack is interrupted once the count moves past its mark.
		private static int localStaggers;
		private static int attackMark;

		/// <summary>
		/// Call when a form attack animation begins.
		/// </summary>
		public static void MarkAttack()
		{
			attackMark = localStaggers;
		}

		/// <summary>
		/// Becomes true as soon as a local stagger begins after the last MarkAttack, and stays true
		/// until MarkAttack is called again.
		/// </summary>
		public static bool AttackInterrupted
		{
			get { return localStaggers != attackMark; }
		}

		/// <summary>Called once a frame for every in-game player; cheap unless a stagger just began.</summary>
		public static void Tick(Player player)
		{
			int id = player.GetInstanceID();

			if (!player.IsStaggering())
			{
				staggering.Remove(id);
				return;
			}

			// Add returns false when the ID is already present, so the rest only runs on the first
			// staggering frame.
			if (!staggering.Add(id))
				return;

			if (player == Player.m_localPlayer)
				localStaggers++;

			// The player's own animator and any animator sharing its controller are excluded
			// below.
			Animator legacy = AnimatorRef(player);
			RuntimeAnimatorController vanilla = legacy != null ? legacy.runtimeAnimatorController : null;

			// The false argument leaves out animators on inactive objects.
			player.GetComponentsInChildren(false, animators);

			foreach (Animator anim in animators)
			{
				if (anim == legacy)
					continue;
				if (anim.runtimeAnimatorController == null || anim.runtimeAnimatorController == vanilla)
					continue;
				if (!anim.isActiveAndEnabled)
					continue;
				if (!HasTrigger(anim))
					continue;

				anim.SetTrigger(Trigger);
			}

			animators.Clear();
		}

		private static bool HasTrigger(Animator anim)
		{
			foreach (AnimatorControllerParameter p in anim.parameters)
			{
				if (p.type == AnimatorControllerParameterType.Trigger && p.name == Trigger)
					return true;
			}
			return false;
		}

		[HarmonyPatch(typeof(Player), "LateUpdate")]
		public static class Player_LateUpdate_FormStagger_Patch
		{
			public static void Postfix(Player __instance)
			{
				FormStagger.Tick(__instance);
			}
		}
	}
}
