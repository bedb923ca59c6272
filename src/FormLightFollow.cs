/*
 * A Harmony postfix on Player.LateUpdate calls Tick for every player each frame. While the
 * player's visual is hidden, a FormLightFollow added to that visual records every light under it
 * with its original local position. Each frame it moves those lights to just ahead of the shown
 * form's head, or to an offset from the player. Once the visual shows again, Restore puts each
 * light back and forgets them, while the component stays for the next hide.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RacesOfValheim
{
	/// <summary>
	/// Keeps the lights of a hidden visual with the player while a form is shown.
	///
	/// While a form is active the player's visual is hidden, but its lights (a torch, for one)
	/// keep shining from the old spot. The lights keep their objects and are only moved, then
	/// put back once the visual shows again.
	/// </summary>
	public class FormLightFollow : MonoBehaviour
	{
		/// <summary>
		/// The lights and the form's head are searched at most four times a second, but the lights
		/// are moved every frame.
		/// </summary>
		private const float RescanInterval = 0.25f;

		// Below this y scale the visual counts as hidden.
		private const float HiddenScale = 0.05f;

		// Ahead of the head so the light neither lands inside it nor sits behind its facing.
		private const float AheadOfHead = 0.3f;

		/// <summary>
		/// Maps each light to its local position before the first move; the key set is also the
		/// list of lights to move.
		/// </summary>
		private readonly Dictionary<Light, Vector3> moved = new Dictionary<Light, Vector3>();
		/// <summary>
		/// A reused buffer for destroyed lights, because the dictionary can't be changed while its
		/// keys are being enumerated.
		/// </summary>
		private readonly List<Light> dead = new List<Light>();
		private float nextScan;

		// Recorded in the player's space.
		private Vector3 anchorOffset = FallbackOffset;
		private Transform head;

		private static readonly Vector3 FallbackOffset = new Vector3(0f, 1.6f, 0.4f);

		/// <summary>Called once a frame for every in-game player; cheap unless it has work to do.</summary>
		public static void Tick(Player player)
		{
			GameObject visual = VisualRef(player);
			if (visual == null)
				return;

			bool hidden = PlayerVisualHider.IsHidden(visual.transform)
				|| visual.transform.localScale.y < HiddenScale;

			FormLightFollow follow = visual.GetComponent<FormLightFollow>();

			// Once visible, lights are only restored if something was moved; the component itself
			// is kept.
			if (!hidden)
			{
				if (follow != null && follow.moved.Count > 0)
					follow.Restore();
				return;
			}

			if (follow == null)
				follow = visual.AddComponent<FormLightFollow>();

			follow.Follow(player);
		}

		private void Follow(Player player)
		{
			if (Time.time >= nextScan)
			{
				nextScan = Time.time + RescanInterval;
				Scan(player);
			}

			Transform t = player.transform;

			// Example: with the head at (0, 1.8, 0) and the player facing +z, the target is (0,
			// 1.8, 0.3). Without a head, the anchor offset is turned into world space from the
			// player transform.
			Vector3 target = head != null
				? head.position + t.forward * AheadOfHead
				: t.TransformPoint(anchorOffset);

			foreach (Light light in moved.Keys)
			{
				if (light != null)
					light.transform.position = target;
			}
		}

		private void Scan(Player player)
		{
			dead.Clear();
			foreach (Light known in moved.Keys)
			{
				if (known == null)
					dead.Add(known);
			}
			foreach (Light gone in dead)
				moved.Remove(gone);

			// Lights are recorded once, inactive ones included, before they are first moved, so a
			// light already known keeps its first position.
			foreach (Light light in GetComponentsInChildren<Light>(true))
			{
				if (!moved.ContainsKey(light))
					moved.Add(light, light.transform.localPosition);
			}

			if (moved.Count == 0)
				return;

			// The active form's root is a direct child of the player; its head bone is the anchor.
			if (head == null || !head.gameObject.activeInHierarchy)
				FindForm(player);
		}

		private void FindForm(Player player)
		{
			// Reset first, so a search that finds nothing leaves the fallback offset.
			head = null;
			anchorOffset = FallbackOffset;

			Transform pt = player.transform;

			foreach (Transform child in pt)
			{
				// Skips the hidden visual itself and inactive children; only a child with an
				// Animator somewhere under it counts as the form.
				if (child == transform || !child.gameObject.activeInHierarchy)
					continue;
				if (child.GetComponentInChildren<Animator>() == null)
					continue;

				head = FindHead(child);
				if (head != null)
					return;

				// Bounds of the meshes alone.
				Bounds b = default;
				bool any = false;
				foreach (Renderer r in child.GetComponentsInChildren<Renderer>())
				{
					if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))
						continue;
					if (any)
						b.Encapsulate(r.bounds);
					else
					{
						b = r.bounds;
						any = true;
					}
				}

				// Example: bounds centred at player-local (0, 1, 0.5) with extents y 0.5 and z 1
				// give the offset (0, 1.3, 1.1).
				if (any)
				{
					// 0.6 of the half-extent up, 0.6 out.
					Vector3 front = pt.InverseTransformPoint(b.center);
					Vector3 ext = pt.InverseTransformVector(b.extents);
					anchorOffset = new Vector3(
						front.x,
						front.y + Mathf.Abs(ext.y) * 0.6f,
						front.z + Mathf.Abs(ext.z) * 0.6f);
					return;
				}
			}
		}

		private static Transform FindHead(Transform root)
		{
			foreach (Transform child in root.GetComponentsInChildren<Transform>())
			{
				if (string.Equals(child.name, "head", StringComparison.OrdinalIgnoreCase))
					return child;
			}
			return null;
		}

		/// <summary>
		/// Only lights still alive are put back, and clearing the head forces a new search the next
		/// time the visual is hidden.
		/// </summary>
		private void Restore()
		{
			foreach (KeyValuePair<Light, Vector3> entry in moved)
			{
				if (entry.Key != null)
					entry.Key.transform.localPosition = entry.Value;
			}
			moved.Clear();
			head = null;
		}

		/// <summary>
		/// Reads Character's private m_visual field through a Harmony field reference.
		/// </summary>
		private static readonly AccessTools.FieldRef<Character, GameObject> VisualRef =
			AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

		[HarmonyPatch(typeof(Player), "LateUpdate")]
		public static class Player_LateUpdate_FormLightFollow_Patch
		{
			public static void Postfix(Player __instance)
			{
				FormLightFollow.Tick(__instance);
			}
		}
	}
}
