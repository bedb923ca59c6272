/*
 * Mounts a copy of the Troll prefab's Visual on the local player while the true-form status effect
 * is active and the legacy option is off, hiding the player's own visual, and removes it when
 * those lapse. Spawn measures the troll once for scale and right-hand path, then tints the copy to
 * the synced or configured skin colour. Attack profiles are read lazily from the troll's items on
 * the first Get and cached statically; UpdateHeldLog reuses the log profile's attach object. While
 * the model exists, Harmony prefixes block the local player's vanilla attacks, count attack
 * triggers and freeze movement during LocalAttacking.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // The Troll's true form: the vanilla "Troll" visual mounted on the player,
    // tinted to the player's skin, with attack profiles read from the troll's
    // own items at runtime.
    //
    // Public names are the wire protocol and are never renamed.
    public static class TrolTrueFormModel
    {
        public const string Creature = "Troll";
        public const string LocalModelName = "TrolTrueFormModel";
        public const string RemoteModelName = "TrolTrueFormRemoteModel";
        public const string AttackTriggerKey = "RacesOfValheim_TrolTrueFormAttack";
        public const string LegacyKey = "RacesOfValheim_TrolTrueFormLegacy";

        /// <summary>
        /// Hash of the status effect whose presence Tick requires before spawning the model.
        /// </summary>
        private static readonly int TrueFormHash = "SE_TrolTrueForm".GetStableHashCode();
        /// <summary>
        /// Filled once by EnsureProfiles; each kind keeps the first item classified as it.
        /// </summary>
        private static readonly Dictionary<AttackKind, Profile> profiles = new Dictionary<AttackKind, Profile>();
        /// <summary>
        /// Negative means not yet measured; MeasureTroll sets it once and ScaleFor returns 1 until
        /// then.
        /// </summary>
        private static float trollHeight = -1f;
        /// <summary>
        /// Keys already logged, so the tint and log-in-hand messages appear once per model name or
        /// attach object.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        private static readonly Color VanillaTrollColor = new Color(0.49803922f, 0.65882355f, 0.7882353f, 1f);

        /// <summary>
        /// Static counter appended to every published trigger, so it keeps climbing across spawns.
        /// </summary>
        private static int attackSeq;
        /// <summary>
        /// Set only once the troll's Humanoid is found, so a missing prefab is retried on the next
        /// Get.
        /// </summary>
        private static bool profilesRead;
        /// <summary>
        /// Path from the troll's Visual to its right hand, usable with Find on any copy of that
        /// Visual; null if the hand was not found under it.
        /// </summary>
        private static string rightHandPath;
        /// <summary>
        /// The single local model; its presence is what LocalActive and the Harmony prefixes test.
        /// </summary>
        private static GameObject localModel;
        /// <summary>
        /// Incremented by the OnAttackTrigger prefix; readers compare the count before and after to
        /// see a new trigger.
        /// </summary>
        private static int attackEvents;

        public enum AttackKind
        {
            Punch = 0,
            Slam = 1,
            Throw = 2,
            LogSwingH = 3,
            LogSwingV = 4
        }

        // Everything one troll attack item carries, copied off the prefab.
        public class Profile
        {
            public string Source;
            public string Trigger;
            public HitData.DamageTypes Damage;
            public Attack.AttackType Type;
            public float Range;
            public float Height;
            public float Angle;
            public float PushForce;
            public int ToolTier;
            public ItemDrop.ItemData.SharedData Shared;
            public GameObject Attach;
        }

        public static bool LocalActive => localModel != null;

        public static bool LocalAttacking { get; set; }

        public static int AttackEvents => attackEvents;

        public static void NotifyAttackTrigger()
        {
            attackEvents++;
        }

        public static void Tick(Player player)
        {
            // Only the local player's own model is managed here.
            if (player == null || player != Player.m_localPlayer) return;

            // The legacy choice is mirrored into the player's ZDO, written only when it differs
            // from what is already stored.
            bool legacy = TrolConfig.TrueFormLegacy.Value;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO().GetBool(LegacyKey, false) != legacy)
                view.GetZDO().Set(LegacyKey, legacy);

            // All four conditions must hold; losing any one, for example dying, removes the model
            // on the next call.
            bool wanted = !legacy && !player.IsDead() && TrolRace.IsTrol() &&
                player.GetSEMan().HaveStatusEffect(TrueFormHash);
            if (wanted && localModel == null)
            {
                SpawnLocal(player);
                // Spawning and removal never happen in the same call.
                return;
            }
            if (!wanted && localModel != null)
                RemoveLocal(player);
        }

        private static void SpawnLocal(Player player)
        {
            // On failure localModel stays null, so the next Tick tries again.
            localModel = Spawn(player, LocalModelName);
            if (localModel == null) return;

            localModel.AddComponent<TrolTrueFormBehavior>();
            // Hide and Show use different tags, so the restore in RemoveLocal is a separate call
            // rather than an undo of this one.
            PlayerVisualHider.Hide(player.transform.Find("Visual"), "trol-trueform-local", true);

            // The effect is purely cosmetic and skipped when the prefab is not cached.
            GameObject vfx = PrefabManager.Cache.GetPrefab<GameObject>("vfx_corpse_destruction_medium");
            if (vfx != null)
                UnityEngine.Object.Instantiate(vfx, player.transform.position + Vector3.up, Quaternion.identity);
        }

        public static bool RemoveLocal(Player player)
        {
            // Returns false when there was no model, letting callers tell a real revert from a
            // no-op.
            if (localModel == null) return false;

            // Deactivating first takes the model out of play at once, since Unity's Destroy only
            // takes effect at the end of the frame.
            localModel.SetActive(false);
            UnityEngine.Object.Destroy(localModel);
            localModel = null;
            // Cleared so the hold-still prefix cannot keep a later model frozen.
            LocalAttacking = false;
            if (player != null)
                PlayerVisualHider.Show(player.transform.Find("Visual"), "trol-trueform-revert", true);
            return true;
        }

        /// <summary>
        /// Takes the object name as a parameter so the same build serves LocalModelName and
        /// RemoteModelName; returns null when the troll prefab or its Visual is missing.
        /// </summary>
        public static GameObject Spawn(Player player, string name)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(Creature);
            Transform visual = prefab != null ? prefab.transform.Find("Visual") : null;
            if (visual == null)
            {
                Jotunn.Logger.LogWarning("[Trol] No 'Troll' Visual to build True Form from; staying in the old shape.");
                return null;
            }

            // Must run before ScaleFor, which returns 1 while trollHeight is unmeasured.
            MeasureTroll(prefab);

            GameObject model = UnityEngine.Object.Instantiate(visual.gameObject, player.transform);
            model.name = name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * ScaleFor(player);

            FormFootsteps.Detach(model, Creature);

            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // AlwaysAnimate keeps the animator running even when the model is off-screen.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // FormAnimEventSound is added only when the animator object has no AnimationEffect
                // component.
                if (animator.GetComponent("AnimationEffect") == null)
                    animator.gameObject.AddComponent<FormAnimEventSound>();
            }

            Tint(model, SkinColorOf(player));
            return model;
        }

        // Scales the troll so it stands as tall as the player's own body.
        public static float ScaleFor(Player player)
        {
            // Result is player height times visual scale over troll height times the size setting;
            // for example a 1.85 capsule, visual scale 1, troll height 4.5 and size 1 give about
            // 0.41.
            if (player == null || trollHeight <= 0f) return 1f;

            // m_visual is read through Traverse because it is not public.
            GameObject visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            float visualScale = visual != null ? visual.transform.localScale.y : 1f;
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            float height = capsule != null ? capsule.height : 1.85f;
            return height * visualScale / trollHeight * TrolConfig.TrueFormModelSize.Value;
        }

        private static void MeasureTroll(GameObject prefab)
        {
            // Measures only once; later calls keep the first height and hand path.
            if (trollHeight > 0f) return;

            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            trollHeight = capsule != null ? capsule.height * prefab.transform.localScale.y : 0f;
            // A missing or implausibly small capsule falls back to a fixed 4.5.
            if (trollHeight <= 0.5f) trollHeight = 4.5f;

            VisEquipment equipment = prefab.GetComponent<VisEquipment>();
            Transform hand = equipment != null ? equipment.m_rightHand : null;
            Transform visual = prefab.transform.Find("Visual");
            // The path is only taken when the hand lies under Visual, because the spawned model is
            // a copy of Visual and Find on it needs a path relative to that root.
            if (hand != null && visual != null && hand.IsChildOf(visual))
                rightHandPath = PathFrom(visual, hand);

            Jotunn.Logger.LogInfo(string.Format("[Trol] True Form model: '{0}' stands {1:0.00} m at scale 1, ", Creature, trollHeight) +
                "right hand '" + (rightHandPath ?? "not found") + "'.");
        }

        private static string PathFrom(Transform root, Transform child)
        {
            List<string> parts = new List<string>();
            // Walks up from the child, prepending names until the root, giving for a hand two
            // levels down a path like "A/B/Hand", with the root itself excluded.
            for (Transform t = child; t != null && t != root; t = t.parent)
                parts.Insert(0, t.name);
            return string.Join("/", parts);
        }

        public static Color SkinColorOf(Player player)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                // A negative x marks the colour as unset, since the stored default is (-1, -1,
                // -1).
                Vector3 synced = view.GetZDO().GetVec3("RacesOfValheim_TrolSkinColor", new Vector3(-1f, -1f, -1f));
                if (synced.x >= 0f) return new Color(synced.x, synced.y, synced.z, 1f);
            }
            // Remote players without a synced colour get the default, never the local player's
            // configured colour.
            if (player != Player.m_localPlayer) return TrolConfig.DefaultSkinColor;
            return TrolConfig.SkinColor.Value;
        }

        // Shifts the troll shader's hue, saturation and value from the vanilla
        // troll's blue to the player's skin colour.
        private static void Tint(GameObject model, Color skin)
        {
            Color.RGBToHSV(VanillaTrollColor, out float baseHue, out float baseSat, out float baseVal);
            Color.RGBToHSV(skin, out float hue, out float sat, out float val);

            // Wraps the hue difference into [-0.5, 0.5) so the shift goes the short way round; a
            // skin hue 0.1 against a base hue 0.9 gives Repeat(-0.3, 1) = 0.7, minus 0.5 = +0.2.
            float hueShift = Mathf.Repeat(hue - baseHue + 0.5f, 1f) - 0.5f;
            float satShift = Mathf.Clamp(sat - baseSat, -1f, 1f);
            // The value difference is halved before clamping.
            float valShift = Mathf.Clamp((val - baseVal) * 0.5f, -1f, 1f);

            int count = 0;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                // Renderer.materials returns per-renderer instances, so the tint touches only this
                // model.
                foreach (Material material in renderer.materials)
                {
                    // Only materials exposing _Hue are changed and counted; saturation and value
                    // are set only where their properties exist.
                    if (material == null || !material.HasProperty("_Hue")) continue;
                    material.SetFloat("_Hue", hueShift);
                    if (material.HasProperty("_Saturation")) material.SetFloat("_Saturation", satShift);
                    if (material.HasProperty("_Value")) material.SetFloat("_Value", valShift);
                    count++;
                }
            }

            if (logged.Add("tint/" + model.name))
                Jotunn.Logger.LogInfo(string.Format("[Trol] True Form tint: hue {0:+0.00;-0.00}, saturation {1:+0.00;-0.00}, ", hueShift, satShift) +
                    string.Format("value {0:+0.00;-0.00} on {1} material(s).", valShift, count));
        }

        // Puts the troll's own log in the model's right hand while a troll
        // weapon is held.
        public static void UpdateHeldLog(GameObject model, GameObject itemPrefab, ref GameObject current, ref string currentName)
        {
            // Only prefabs named with the TrolWeapon_ prefix count as a held troll weapon;
            // anything else means no log.
            string wanted = itemPrefab != null && itemPrefab.name.StartsWith("TrolWeapon_") ? itemPrefab.name : null;
            // The caller keeps the current log and its name through the ref parameters, so an
            // unchanged item costs nothing.
            if (wanted == currentName) return;

            // The old log goes before any new one, and currentName is updated even when no new log
            // can be built, so a failed attach is not retried until the item changes.
            if (current != null) UnityEngine.Object.Destroy(current);
            current = null;
            currentName = wanted;
            if (wanted == null || rightHandPath == null) return;

            Transform hand = model.transform.Find(rightHandPath);
            if (hand == null) return;

            // The horizontal log swing's attach object is preferred, with the vertical one as
            // fallback.
            Profile profile = Get(AttackKind.LogSwingH) ?? Get(AttackKind.LogSwingV);
            GameObject attach = profile != null ? profile.Attach : null;
            if (attach == null) return;

            current = UnityEngine.Object.Instantiate(attach);
            current.SetActive(true);
            current.name = "TrolTrueFormLog";
            // Colliders are stripped so the carried log does not collide with anything.
            foreach (Collider collider in current.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(collider);

            // Parenting without keeping world position puts the log at the hand's origin before
            // any offset.
            current.transform.SetParent(hand, false);
            current.transform.localPosition = Vector3.zero;
            current.transform.localRotation = Quaternion.identity;

            // An equipoffset sibling of the attach object in the item prefab, when present, shifts
            // and turns the log by that transform's position and rotation.
            Transform offset = attach.transform.parent != null ? attach.transform.parent.Find("equipoffset") : null;
            if (offset != null)
            {
                current.transform.localPosition += offset.position;
                current.transform.localRotation *= offset.rotation;
            }

            float handScale = hand.lossyScale.x;
            float modelScale = model.transform.localScale.x;
            // Compensates for the hand's accumulated scale; with model scale 0.4 and hand lossy
            // scale 0.2 the attach scale is doubled, and a near-zero hand scale skips the
            // division.
            current.transform.localScale = handScale > 0.0001f
                ? attach.transform.localScale * (modelScale / handScale)
                : attach.transform.localScale;

            if (logged.Add("log/" + attach.name))
                Jotunn.Logger.LogInfo(string.Format("[Trol] True Form log '{0}' in hand: hand scale {1:0.###}, ", profile.Source, handScale) +
                    string.Format("costume {0:0.###}, offset {1}.", modelScale, offset != null ? "yes" : "no"));
        }

        public static Profile Get(AttackKind kind)
        {
            // Reads profiles on first use; returns null for a kind the troll has no item for.
            EnsureProfiles();
            profiles.TryGetValue(kind, out Profile profile);
            return profile;
        }

        // Reads the troll's attack items once, one profile per attack kind.
        private static void EnsureProfiles()
        {
            if (profilesRead) return;

            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(Creature);
            Humanoid troll = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (troll == null) return;
            profilesRead = true;

            List<GameObject> items = new List<GameObject>();
            // Candidates are default items, random weapons and every random set's items, in that
            // order, which decides which item wins a kind.
            if (troll.m_defaultItems != null) items.AddRange(troll.m_defaultItems);
            if (troll.m_randomWeapon != null) items.AddRange(troll.m_randomWeapon);
            if (troll.m_randomSets != null)
            {
                foreach (Humanoid.ItemSet set in troll.m_randomSets)
                    if (set?.m_items != null) items.AddRange(set.m_items);
            }

            foreach (GameObject item in items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // The cast makes this a plain reference comparison rather than Unity's overloaded
                // null check.
                ItemDrop.ItemData.SharedData shared = (object)drop == null ? null : drop.m_itemData?.m_shared;
                // Items without an attack animation cannot drive the model and are skipped.
                if (shared?.m_attack == null || string.IsNullOrEmpty(shared.m_attack.m_attackAnimation)) continue;

                AttackKind? kind = Classify(item.name.ToLower(), shared);
                // The first item of a kind wins; later ones of the same kind are ignored.
                if (!kind.HasValue || profiles.ContainsKey(kind.Value)) continue;

                Attack attack = shared.m_attack;
                Profile profile = new Profile
                {
                    Source = item.name,
                    Trigger = attack.m_attackAnimation,
                    Damage = shared.m_damages,
                    Type = attack.m_attackType,
                    Range = attack.m_attackRange,
                    Height = attack.m_attackHeight,
                    Angle = attack.m_attackAngle,
                    PushForce = shared.m_attackForce,
                    ToolTier = shared.m_toolTier,
                    Shared = shared,
                    Attach = item.transform.Find("attach")?.gameObject
                };
                profiles[kind.Value] = profile;

                Jotunn.Logger.LogInfo(string.Format("[Trol] True Form {0} <- '{1}': trigger '{2}', {3}, ", kind.Value, profile.Source, profile.Trigger, profile.Type) +
                    string.Format("range {0:0.0}, blunt {1:0} slash {2:0} ", profile.Range, profile.Damage.m_blunt, profile.Damage.m_slash) +
                    string.Format("chop {0:0} pickaxe {1:0}.", profile.Damage.m_chop, profile.Damage.m_pickaxe));
            }

            if (!profiles.ContainsKey(AttackKind.Punch))
                Jotunn.Logger.LogWarning("[Trol] 'Troll' carries no punch; True Form left click will do nothing.");
        }

        private static AttackKind? Classify(string name, ItemDrop.ItemData.SharedData shared)
        {
            // The order of tests matters: a projectile makes a Throw whatever the name, a name
            // with log becomes a log swing even for an Area attack, and "_v" or vertical picks the
            // vertical swing.
            if (name.Contains("throw") || shared.m_attack.m_attackProjectile != null)
                return AttackKind.Throw;
            if (name.Contains("log"))
                return name.EndsWith("_v") || name.Contains("vertical") ? AttackKind.LogSwingV : AttackKind.LogSwingH;
            // An Area attack type becomes Slam even when the name says nothing of slamming.
            if (name.Contains("slam") || shared.m_attack.m_attackType == Attack.AttackType.Area)
                return AttackKind.Slam;
            if (name.Contains("punch"))
                return AttackKind.Punch;
            // Unmatched items get no profile.
            return null;
        }

        // A sequence number keeps a repeated trigger from reading as unchanged.
        public static void PublishAttackTrigger(Player player, string trigger)
        {
            // Nothing is published without a valid network view.
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;

            attackSeq++;
            // The value is trigger plus "#" plus the counter, so publishing the same trigger twice
            // still changes the stored string.
            view.GetZDO().Set(AttackTriggerKey, trigger + "#" + attackSeq.ToString());
        }

        public static HitData.DamageTypes DamageFor(Player player, Profile profile)
        {
            // The profile's damage is cloned before scaling, leaving the stored profile untouched.
            HitData.DamageTypes damage = profile.Damage.Clone();
            // The factor is the configured share times the player's Clubs skill roll; a share of
            // 0.5 and a roll of 0.8 scale 70 blunt to 28.
            float factor = TrolConfig.TrueFormTrollDamageShare.Value * player.GetRandomSkillFactor(Skills.SkillType.Clubs);
            damage.Modify(factor);
            return damage;
        }

        // The player stands still while a true form attack plays.
        [HarmonyPatch(typeof(Player), "SetControls")]
        public static class Trol_TrueFormHoldStill_Patch
        {
            /// <summary>
            /// __0 is the first argument, taken by position; it is zeroed along with jump, crouch
            /// and dodge only for the local player with an active model mid-attack.
            /// </summary>
            public static void Prefix(Player __instance, ref Vector3 __0, ref bool jump, ref bool crouch, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer || !LocalActive || !LocalAttacking) return;
                __0 = Vector3.zero;
                jump = false;
                crouch = false;
                dodge = false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        public static class Trol_TrueFormBlockNativeAttack_Patch
        {
            public static bool Prefix(Humanoid __instance)
            {
                // Returning false skips the vanilla StartAttack for the local player while the
                // model exists; everyone else runs it unchanged.
                return __instance != Player.m_localPlayer || !LocalActive;
            }
        }

        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        public static class Trol_TrueFormBlockAttackInput_Patch
        {
            public static bool Prefix(Player __instance)
            {
                // Same gate as the StartAttack prefix, applied to attack input.
                return __instance != Player.m_localPlayer || !LocalActive;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        public static class Trol_TrueFormAttackTrigger_Patch
        {
            public static bool Prefix(Humanoid __instance)
            {
                // The local player's trigger is counted instead of running the vanilla handler.
                if (__instance != Player.m_localPlayer || !LocalActive) return true;
                NotifyAttackTrigger();
                return false;
            }
        }
    }
}
