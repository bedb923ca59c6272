/*
 * Gives Fenrir players a pair of eyes cloned from the eye meshes of a cached prefab and parented
 * to the head bone. ApplyEyes is reached in two ways: from a Harmony postfix on
 * VisEquipment.UpdateColors, and from an EyeTicker component that it adds, which calls it again
 * every LateUpdate. The owner publishes a ReadyState in the player's ZDO through SetReady. That
 * state, night time and a form key in the same ZDO decide the glow's strength and hue. The file
 * also holds helpers that play animation-event sounds on forms and cut forms off from the player's
 * footsteps.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RacesOfValheim
{
	/// <summary>
	/// Glowing eyes on Fenrir players: dim at night, brighter once the form is ready,
	/// hidden while a form is shown. Built from the eyes of a source model.
	/// </summary>
	public static class FenrirVisuals
	{
		public const string RaceId = "Fenrir";
		/// <summary>
		/// ZDO int key holding a ReadyState value; only the net view's owner writes it, through
		/// SetReady.
		/// </summary>
		public const string ReadyKey = "RacesOfValheim_FenrirReady";
		/// <summary>
		/// ZDO string key; any non-empty value means a form is shown, and the eyes go dark.
		/// </summary>
		private const string FormKey = "RacesOfValheim_FenrirForm";
		private const string EyesName = "FenrirEyes";
		private const string SourceModel = "Skeleton";

		/// <summary>
		/// Offsets along the head frame before scaling: forward, up, and EyeSeparation to each side
		/// of the middle.
		/// </summary>
		private const float EyeForward = 0.094f;
		private const float EyeHeight = 0.18499999f;
		private const float EyeSeparation = 0.039f;
		private const float EyeSize = 1.1f;
		/// <summary>
		/// The yaw is mirrored per side, while the roll is the same for both eyes.
		/// </summary>
		private const float EyeYaw = 22.068f;
		private const float EyeRoll = -180f;

		private static readonly string[] SourceEyeNames = { "eye_l", "eye_r" };
		/// <summary>
		/// Channel values above 1 are kept; PaintEyes receives the hue times the configured
		/// strength and only resets alpha.
		/// </summary>
		private static readonly Color FenringGlow = new Color(2f, 0.372f, 0f, 1f);
		private static readonly Color CultistGlow = new Color(2.691f, 1.797f, 0.455f, 1f);

		/// <summary>
		/// Static, so the missing-source warning is logged at most once per game process.
		/// </summary>
		private static bool warnedSource;

		/// <summary>
		/// Stored in the ZDO as an int. None uses the night strength; Form and Cultist use the
		/// ready strength, and Cultist also uses the other hue.
		/// </summary>
		public enum ReadyState
		{
			None = 0,
			Form = 1,
			Cultist = 2,
		}

		/// <summary>
		/// Only the owner of a valid net view writes, and only when the stored value differs, so
		/// repeat calls with the same state do nothing.
		/// </summary>
		public static void SetReady(Player player, ReadyState ready)
		{
			ZNetView nview = player != null ? player.GetComponent<ZNetView>() : null;
			if (nview == null || !nview.IsValid() || !nview.IsOwner())
				return;

			ZDO zdo = nview.GetZDO();
			if (zdo.GetInt(ReadyKey, 0) != (int)ready)
				zdo.Set(ReadyKey, (int)ready);
		}

		/// <summary>
		/// Safe to call every frame. Wrong race or a dead player removes the eyes and the ticker,
		/// zero strength hides the eyes, and otherwise the eyes are built if missing and then
		/// repainted.
		/// </summary>
		public static void ApplyEyes(Player player)
		{
			if (player == null)
				return;

			Transform headBone = FindHeadBone(player);
			if (headBone == null)
				return;

			Transform eyes = headBone.Find(EyesName);

			// Removing the ticker stops the per-frame calls for this player; only the UpdateColors
			// postfix keeps calling.
			if (DvergarVisuals.GetPlayerRace(player) != RaceId || player.IsDead())
			{
				if (eyes != null)
				{
					// Renamed so Find no longer returns it before the destroy lands.
					eyes.name = "FenrirEyes_Removed";
					UnityEngine.Object.Destroy(eyes.gameObject);
				}
				EyeTicker ticker = player.GetComponent<EyeTicker>();
				if (ticker != null)
					UnityEngine.Object.Destroy(ticker);
				return;
			}

			// The ticker keeps calls coming every frame, so changes in night, ready state or form
			// show without waiting for a colour refresh.
			if (player.GetComponent<EyeTicker>() == null)
				player.gameObject.AddComponent<EyeTicker>();

			Color hue;
			float strength = GetGlowStrength(player, out hue);
			// The eyes are hidden rather than destroyed, so the built eyes are reused when the
			// glow returns.
			if (strength <= 0f)
			{
				if (eyes != null && eyes.gameObject.activeSelf)
					eyes.gameObject.SetActive(false);
				return;
			}

			if (eyes == null)
			{
				// New eyes are not built while attached, on a ship, attacking or sleeping; eyes
				// that already exist are still shown and painted.
				if (player.IsAttached() || player.IsAttachedToShip() || player.InAttack() || player.IsSleeping())
					return;
				eyes = BuildEyes(player, headBone);
				if (eyes == null)
					return;
			}

			if (!eyes.gameObject.activeSelf)
				eyes.gameObject.SetActive(true);

			// Example: in the Form state with a ready strength of 2, the hue (2, 0.372, 0, 1)
			// becomes (4, 0.744, 0, 2), and PaintEyes then forces alpha back to 1.
			PaintEyes(eyes, hue * strength);
		}

		/// <summary>
		/// Returns 0 whenever the eyes should be dark. That means the glow setting is off, there is
		/// no environment, it is not night, the net view is invalid, or a form key is set. The hue
		/// only changes away from the Fenring colour for Cultist.
		/// </summary>
		private static float GetGlowStrength(Player player, out Color hue)
		{
			hue = FenringGlow;
			if (!FenrirConfig.EyeGlow.Value)
				return 0f;
			if (EnvMan.instance == null || !EnvMan.IsNight())
				return 0f;

			ZNetView nview = player.GetComponent<ZNetView>();
			if (nview == null || !nview.IsValid())
				return 0f;

			ZDO zdo = nview.GetZDO();
			if (!string.IsNullOrEmpty(zdo.GetString(FormKey, "")))
				return 0f;

			ReadyState state = (ReadyState)zdo.GetInt(ReadyKey, 0);
			if (state == ReadyState.None)
				return FenrirConfig.EyeNightStrength.Value;
			if (state == ReadyState.Cultist)
				hue = CultistGlow;
			return FenrirConfig.EyeReadyStrength.Value;
		}

		/// <summary>
		/// Returns the first bone in the body model's bone list named exactly Head; null when
		/// equipment, model or bones are missing, and ApplyEyes then does nothing.
		/// </summary>
		private static Transform FindHeadBone(Player player)
		{
			VisEquipment vis = player.GetComponent<VisEquipment>();
			if (vis == null || vis.m_bodyModel == null || vis.m_bodyModel.bones == null)
				return null;

			foreach (Transform bone in vis.m_bodyModel.bones)
			{
				if (bone != null && bone.name == "Head")
					return bone;
			}
			return null;
		}

		private static Transform BuildEyes(Player player, Transform headBone)
		{
			List<Transform> sources = FindSourceEyes();
			if (sources.Count == 0)
				return null;

			// Offsets are local to the head bone, so they are divided by its world x scale.
			// Example: bone scale 0.5 and player scale 1 give scale 2, so the local forward offset
			// is 0.188, which is 0.094 in world space. A near-zero scale stops the build instead
			// of dividing.
			float boneScale = headBone.lossyScale.x;
			if (Mathf.Abs(boneScale) < 0.0001f)
				return null;
			float inverse = 1f / boneScale;

			GameObject holder = new GameObject(EyesName);
			holder.transform.SetParent(headBone, false);

			Vector3 forward, up, right;
			// The eye offsets are laid along the head's forward, up and right axes, measured by
			// RigBindPose for this race.
			RigBindPose.MeasureHeadFrame(player, headBone, RaceId, out forward, out up, out right);
			Quaternion frame = Quaternion.LookRotation(forward, up);
			float scale = player.transform.localScale.x * inverse;

			foreach (Transform source in sources)
			{
				GameObject eye = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
				eye.name = source.name;

				// A name containing _l is the left eye and goes to the negative right side; any
				// other name counts as the right eye.
				float side = source.name.ToLowerInvariant().Contains("_l") ? -1f : 1f;
				eye.transform.localPosition = forward * (EyeForward * scale)
					+ up * (EyeHeight * scale)
					+ right * (side * EyeSeparation * scale);
				eye.transform.localRotation = Quaternion.Euler(0f, EyeYaw * side, EyeRoll) * frame;
				// The source's world scale, divided by the head's world x scale, so that the
				// clone's world size ends up EyeSize times the source's.
				eye.transform.localScale = source.lossyScale * inverse * EyeSize;

				// Keep only the mesh; particles below the root are switched off, all else goes.
				foreach (Component comp in eye.GetComponentsInChildren<Component>(true))
				{
					if (comp is Transform || comp is MeshRenderer || comp is MeshFilter)
						continue;

					if (comp is ParticleSystem || comp is ParticleSystemRenderer)
					{
						// Particles on the eye root itself are neither switched off nor destroyed,
						// since deactivating that object would hide the whole eye.
						if (comp.gameObject != eye)
							comp.gameObject.SetActive(false);
					}
					else
					{
						UnityEngine.Object.Destroy(comp);
					}
				}

				// Every renderer, including those on inactive children, is switched on and kept
				// out of shadow casting and receiving.
				foreach (Renderer r in eye.GetComponentsInChildren<Renderer>(true))
				{
					r.enabled = true;
					r.shadowCastingMode = ShadowCastingMode.Off;
					r.receiveShadows = false;
				}

				eye.SetActive(true);
			}

			return holder.transform;
		}

		/// <summary>
		/// Writes the glow into each colour property the material has. Renderer.material gives each
		/// renderer its own material instance, so the prefab's shared material is not tinted.
		/// </summary>
		private static void PaintEyes(Transform holder, Color glow)
		{
			glow.a = 1f;
			foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
			{
				Material mat = r.material;
				if (mat == null)
					continue;

				if (mat.HasProperty("_Color"))
					mat.SetColor("_Color", glow);
				if (mat.HasProperty("_TintColor"))
					mat.SetColor("_TintColor", glow);
				if (mat.HasProperty("_BaseColor"))
					mat.SetColor("_BaseColor", glow);
				if (mat.HasProperty("_EmissionColor"))
					mat.SetColor("_EmissionColor", glow);
			}
		}

		private static List<Transform> FindSourceEyes()
		{
			List<Transform> found = new List<Transform>();
			// The lookup matches lower-case names against both eye names, inactive children
			// included, and it runs again on every build.
			GameObject model = PrefabManager.Cache.GetPrefab<GameObject>(SourceModel);
			if (model != null)
			{
				foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
				{
					string lower = t.name.ToLower();
					if (lower == SourceEyeNames[0] || lower == SourceEyeNames[1])
						found.Add(t);
				}
			}

			if (found.Count == 0 && !warnedSource)
			{
				warnedSource = true;
				Jotunn.Logger.LogWarning("[Fenrir] No eye_l/eye_r found on 'Skeleton' - the eyes stay dark.");
			}
			return found;
		}

		/// <summary>Refreshes the eyes every frame while the player is a Fenrir.</summary>
		public class EyeTicker : MonoBehaviour
		{
			private Player m_player;

			private void Awake()
			{
				m_player = GetComponent<Player>();
			}

			private void LateUpdate()
			{
				// The Player on this object is gone, so the ticker removes itself.
				if (m_player == null)
				{
					UnityEngine.Object.Destroy(this);
					return;
				}
				FenrirVisuals.ApplyEyes(m_player);
			}
		}
	}

	[HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
	public static class FenrirEyesPatch
	{
		public static void Postfix(VisEquipment __instance)
		{
			// Equipment that doesn't belong to a player is skipped.
			if (!__instance.m_isPlayer)
				return;
			FenrirVisuals.ApplyEyes(__instance.GetComponent<Player>());
		}
	}

	/// <summary>
	/// Plays the sound of an "Effect" animation event on a form, unless the form
	/// already carries an AnimationEffect that handles it.
	/// </summary>
	internal class FormAnimEventSound : MonoBehaviour
	{
		/// <summary>
		/// Shared by all instances, so each attach message and each event target is logged once per
		/// game process.
		/// </summary>
		private static readonly HashSet<string> logged = new HashSet<string>();

		private bool standDown;

		private void Awake()
		{
			// Decided once in Awake; an AnimationEffect added later is not noticed.
			standDown = GetComponent("AnimationEffect") != null;
			if (logged.Add("attach/" + name))
				Jotunn.Logger.LogInfo(standDown
					? $"[FenrirForm] '{name}' already carries AnimationEffect; leaving animation sounds to it."
					: $"[FenrirForm] '{name}' has no AnimationEffect; handling animation sounds here.");
		}

		/// <summary>
		/// Receiver for an animation event named Effect. It needs a GameObject in the object
		/// parameter, and it only spawns a sound when that object has an AudioSource somewhere
		/// below it, inactive ones included.
		/// </summary>
		public void Effect(AnimationEvent e)
		{
			if (standDown)
				return;

			GameObject root = e.objectReferenceParameter as GameObject;
			if (root == null)
				return;

			bool hasAudio = root.GetComponentInChildren<AudioSource>(true) != null;

			if (logged.Add(root.name))
				Jotunn.Logger.LogInfo($"[FenrirForm] animation event Effect on '{name}' -> '{root.name}' "
					+ string.Format("audio={0}{1}.", hasAudio, hasAudio ? "" : ", skipped"));

			if (!hasAudio)
				return;

			FenrirCreatureSound.Spawn(root, transform.position);
		}
	}

	/// <summary>
	/// Clears the footstep reference of every CharacterAnimEvent inside a form.
	/// </summary>
	internal static class FormFootsteps
	{
		private static readonly HashSet<string> logged = new HashSet<string>();

		/// <summary>
		/// Reaches the private m_footStep field through Harmony Traverse on every
		/// CharacterAnimEvent in the form, inactive ones included. Only fields that were set are
		/// cleared and counted; a null form does nothing.
		/// </summary>
		public static void Detach(GameObject form, string formName)
		{
			if (form == null)
				return;

			int cut = 0;
			foreach (CharacterAnimEvent cae in form.GetComponentsInChildren<CharacterAnimEvent>(true))
			{
				var f = HarmonyLib.Traverse.Create(cae).Field("m_footStep");
				if (f.GetValue() != null)
				{
					f.SetValue(null);
					cut++;
				}
			}

			// Logged once per form name, with the count from the first call only.
			if (logged.Add(formName))
				Jotunn.Logger.LogInfo(
					$"[FenrirForm] '{formName}': {cut} animation-event receiver(s) cut from the player's FootStep.");
		}
	}
}
