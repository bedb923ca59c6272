/*
 * Gives a troll-race player a giant troll body while the True Form status effect is active, and
 * replaces that player's attacks, dodge and guard. Tick runs for the local player and spawns or
 * removes the model. Spawn copies the creature's Visual under the player, scales it and tints it.
 * EnsureProfiles reads the creature's attacks once and caches them for Get and UpdateHeldLog.
 * Static fields carry the shared state: localModel, the dodge animator and the attack sequence.
 * The Harmony patches check LocalActive and LocalAttacking to freeze movement and block native
 * attacks. The published keys let remote copies show the same attack trigger, guard pose and
 * legacy option.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Trol True Form model: the 'Troll' prefab's Visual, with its skinned mesh,
    /// materials, Animator and bone hierarchy, copied onto the player, tinted and scaled.
    /// </summary>
    public static class TrolTrueFormModel
    {
        public const string Creature = "Troll";

        /// <summary>
        /// The local and remote names keep the player's own model apart from the copies built for
        /// other players.
        /// </summary>
        public const string LocalModelName = "TrolTrueFormModel";
        public const string RemoteModelName = "TrolTrueFormRemoteModel";

        /// <summary>
        /// Release cross-fades to this state name when a guard ends, and only if the animator has
        /// it.
        /// </summary>
        public const string MovementState = "Movement";

        /// <summary>Controller option 'Legacy True Form Attacks', published on the player's ZDO.</summary>
        public const string LegacyKey = "RacesOfValheim_TrolTrueFormLegacy";

        /// <summary>
        /// True Form attack drive: which verb punches, slams and swings the log. The key
        /// carries the verb plus a per-attack sequence number because equal writes never
        /// fire ZDO changed events.
        /// </summary>
        public const string AttackTriggerKey = "RacesOfValheim_TrolTrueFormAttack";
        /// <summary>
        /// Counts up with every publish and never resets, so two punches in a row give two
        /// different values.
        /// </summary>
        private static int attackSeq;

        /// <summary>One attack read from the creature's own items.</summary>
        public class Profile
        {
            /// <summary>
            /// The item prefab name, kept for the log lines.
            /// </summary>
            public string Source;
            /// <summary>
            /// The animator trigger taken from the item's attack.
            /// </summary>
            public string Trigger;
            /// <summary>
            /// Base damage before DamageFor scales it by config and skill.
            /// </summary>
            public HitData.DamageTypes Damage;
            public Attack.AttackType Type;
            public float Range;
            public float Height;
            public float Angle;
            public float PushForce;
            public int ToolTier;
            /// <summary>
            /// A reference to the item's shared data rather than a copy of it.
            /// </summary>
            public ItemDrop.ItemData.SharedData Shared;

            /// <summary>The item's 'attach' object, what the creature holds in the hand.</summary>
            public GameObject Attach;
        }

        public enum AttackKind
        {
            Punch,
            Slam,
            Throw,
            /// <summary>The log drawn across.</summary>
            LogSwingH,
            /// <summary>The log lifted over the shoulder first.</summary>
            LogSwingV
        }

        public static bool LocalActive
        {
            // A Unity null check, so a destroyed model also reads as inactive. RemoveLocal clears
            // the field at once because Destroy only takes effect later.
            get { return localModel != null; }
        }
        private static readonly int TrueFormHash = "SE_TrolTrueForm".GetStableHashCode();

        private static GameObject localModel;

        public static Animator LocalAnimator
        {
            // Searches the children on every read, so a caller in a hot path may want to keep the
            // result.
            get { return localModel != null ? localModel.GetComponentInChildren<Animator>() : null; }
        }

        /// <summary>The hooked native attack start (Humanoid.OnAttackTrigger).</summary>
        public static void NotifyAttackTrigger()
        {
            // Only the OnAttackTrigger prefix calls this, and only for the local player while the
            // model is up.
            attackEvents++;
        }

        /// <summary>How many true-form attack starts the drive saw locally, test-suite support.</summary>
        public static int AttackEvents
        {
            get { return attackEvents; }
        }

        /// <summary>
        /// Set by the attack driver. While it is true, the SetControls prefix zeroes all input, and
        /// RemoveLocal resets it so the player is never left frozen.
        /// </summary>
        public static bool LocalAttacking { get; set; }
        private static int attackEvents;

        /// <summary>
        /// One profile per verb. The first item found for a verb wins, and later matches are
        /// skipped.
        /// </summary>
        private static readonly Dictionary<AttackKind, Profile> profiles =
            new Dictionary<AttackKind, Profile>();
        private static bool profilesRead;
        /// <summary>
        /// Path from the Visual root to the creature's right hand, such as "a/b/hand". MeasureTroll
        /// fills it, and it stays null when the hand isn't under Visual, which disables the held
        /// log.
        /// </summary>
        private static string rightHandPath;
        /// <summary>
        /// A negative value means not measured yet. MeasureTroll always leaves it above zero, so it
        /// measures only once.
        /// </summary>
        private static float trollHeight = -1f;

        /// <summary>
        /// Keys of log lines already written, so each message appears once per key rather than
        /// every spawn or item change.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        /// <summary>
        /// Reads the 'Troll' prefab itself for its gestures: its creature item set, whose
        /// attack animations the True Form must produce. No values are invented; nothing
        /// found leaves the verb unbound and it does nothing.
        /// </summary>
        private static void EnsureProfiles()
        {
            // Results are cached for the whole session, so later calls only do the dictionary
            // lookup.
            if (profilesRead)
            {
                return;
            }
            // The prefab cache may not hold the creature yet, for example early in loading. The
            // method then returns without setting profilesRead, so a later Get tries again.
            GameObject troll = PrefabManager.Cache.GetPrefab<GameObject>(Creature);
            Humanoid humanoid = troll != null ? troll.GetComponent<Humanoid>() : null;
            if (humanoid == null)
            {
                return;
            }
            // Only once the prefab is actually in hand, so an earlier call retries later.
            profilesRead = true;

            // Items are scanned in this order: default items, then the random weapons, then each
            // random set. For a verb found in several lists, the earliest one wins.
            List<GameObject> pool = new List<GameObject>();
            if (humanoid.m_defaultItems != null)
            {
                pool.AddRange(humanoid.m_defaultItems);
            }
            if (humanoid.m_randomWeapon != null)
            {
                pool.AddRange(humanoid.m_randomWeapon);
            }
            if (humanoid.m_randomSets != null)
            {
                foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                {
                    if (set != null && set.m_items != null)
                    {
                        pool.AddRange(set.m_items);
                    }
                }
            }

            foreach (GameObject item in pool)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                // Items without an attack animation can't drive a gesture, so they bind to
                // nothing.
                if (shared?.m_attack == null || string.IsNullOrEmpty(shared.m_attack.m_attackAnimation))
                {
                    continue;
                }
                // Names are lowercased first, so the name tests in Classify match regardless of
                // case.
                AttackKind? kind = Classify(item.name.ToLower(), shared);
                if (!kind.HasValue || profiles.ContainsKey(kind.Value))
                {
                    continue;
                }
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
                Jotunn.Logger.LogInfo($"[Trol] True Form {kind.Value} <- '{profile.Source}': trigger '{profile.Trigger}', {profile.Type}, " +
                    $"range {profile.Range:0.0}, blunt {profile.Damage.m_blunt:0} slash {profile.Damage.m_slash:0} " +
                    $"chop {profile.Damage.m_chop:0} pickaxe {profile.Damage.m_pickaxe:0}.");
            }

            // A missing punch only logs a warning. Get(Punch) then returns null and left click
            // does nothing.
            if (!profiles.ContainsKey(AttackKind.Punch))
            {
                Jotunn.Logger.LogWarning($"[Trol] '{Creature}' carries no punch; True Form left click will do nothing.");
            }
        }

        /// <summary>
        /// Which verb an item carries: a projectile attack is the boulder toss whatever
        /// its name; the log and its two strikes are named; everything else is judged
        /// by how it hits.
        /// </summary>
        private static AttackKind? Classify(string name, ItemDrop.ItemData.SharedData shared)
        {
            // The order of checks decides the verb. A projectile attack is Throw even if its name
            // says log or punch. A name holding both "log" and "slam" becomes a log swing. An
            // unnamed Area attack becomes Slam. An item matching none of these returns null and is
            // skipped.
            if (name.Contains("throw") || shared.m_attack.m_attackProjectile != null)
            {
                return AttackKind.Throw;
            }
            if (name.Contains("log"))
            {
                // The "_v" suffix or "vertical" picks the overhead swing, and any other log item
                // is the horizontal one.
                return name.EndsWith("_v") || name.Contains("vertical") ? AttackKind.LogSwingV : AttackKind.LogSwingH;
            }
            if (name.Contains("slam") || shared.m_attack.m_attackType == Attack.AttackType.Area)
            {
                return AttackKind.Slam;
            }
            if (name.Contains("punch"))
            {
                return AttackKind.Punch;
            }
            return null;
        }

        /// <summary>
        /// The trigger the drive committed to, published on the player's own ZDO so the
        /// remote copies play the same gesture. An equal write would look unchanged to the
        /// network, hence the sequence number riding along.
        /// </summary>
        public static void PublishAttackTrigger(Player player, string trigger)
        {
            // Does nothing without a valid network view. The sequence number is then not advanced
            // either.
            ZNetView nview = player != null ? player.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            attackSeq++;
            // The stored value is the trigger, a '#', then the counter, for example "punch#7"
            // after the seventh publish. Readers split at the '#' to get the trigger back.
            nview.GetZDO().Set(AttackTriggerKey, trigger + "#" + attackSeq);
        }

        public static Profile Get(AttackKind kind)
        {
            // Every lookup goes through EnsureProfiles, so the first Get after the prefab becomes
            // available fills the table. Returns null for an unbound verb.
            EnsureProfiles();
            profiles.TryGetValue(kind, out Profile profile);
            return profile;
        }

        public static bool HasState(Animator anim, string state)
        {
            // Checks layer 0 only, under the "Base Layer." prefix. A null animator or an empty
            // name gives false, so callers can pass either one without checking.
            return anim != null && !string.IsNullOrEmpty(state) &&
                   anim.HasState(0, UnityEngine.Animator.StringToHash("Base Layer." + state));
        }

        /// <summary>
        /// Puts the creature's log in the model's right hand while one of the creature
        /// attack items is held; any other item clears it.
        /// </summary>
        public static void UpdateHeldLog(GameObject model, GameObject itemPrefab, ref GameObject current, ref string currentName)
        {
            // The creature attack items are all named "TrolWeapon_*"; other weapons and
            // the player's own kit do not get the substitution.
            string want = itemPrefab != null && itemPrefab.name.StartsWith("TrolWeapon_") ? itemPrefab.name : null;
            // current and currentName belong to the caller. When the wanted item hasn't changed,
            // this returns at once, so calling every frame costs only a string compare.
            if (want == currentName)
            {
                return;
            }

            if (current != null)
            {
                UnityEngine.Object.Destroy(current);
            }
            current = null;
            // The name is recorded before the log is built. If building fails below, it is not
            // retried until the held item changes.
            currentName = want;
            if (want == null || rightHandPath == null)
            {
                return;
            }
            Transform hand = model.transform.Find(rightHandPath);
            if (hand == null)
            {
                return;
            }

            // Whichever log profile exists supplies the attach object, so both swings show the
            // same log.
            Profile profile = Get(AttackKind.LogSwingH) ?? Get(AttackKind.LogSwingV);
            GameObject source = profile != null ? profile.Attach : null;
            if (source == null)
            {
                return;
            }
            current = UnityEngine.Object.Instantiate(source);
            current.SetActive(true);
            current.name = "TrolTrueFormLog";
            // Colliders are removed so the held copy can't collide with or push anything.
            foreach (Collider collider in current.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(collider);
            }
            current.transform.SetParent(hand, false);
            current.transform.localPosition = Vector3.zero;
            current.transform.localRotation = Quaternion.identity;

            // The item's equipoffset sibling centres the model in the grip.
            Transform offset = profile.Attach.transform.parent != null ? profile.Attach.transform.parent.Find("equipoffset") : null;
            if (offset != null)
            {
                // Adds the equipoffset's own position and rotation to the hand-local placement, on
                // top of the zeroed pose set above.
                current.transform.localPosition += offset.position;
                current.transform.localRotation *= offset.rotation;
            }
            float bone = hand.lossyScale.x;
            float costume = model.transform.localScale.x;
            // Cancels the bone's world scale and reapplies the costume scale. For example, a hand
            // lossy scale of 0.02 and a costume of 0.41 give the attach scale times 20.5. A
            // near-zero bone scale keeps the attach scale unchanged, which avoids dividing by
            // zero.
            current.transform.localScale = bone > 0.0001f ? profile.Attach.transform.localScale * (costume / bone) : profile.Attach.transform.localScale;

            if (logged.Add("log/" + profile.Attach.name))
            {
                Jotunn.Logger.LogInfo($"[Trol] True Form log '{profile.Source}' in hand: hand scale {bone:0.###}, " +
                    $"costume {costume:0.###}, offset {(offset != null ? "yes" : "no")}.");
            }
        }

        /// <summary>
        /// Publishes the legacy option and keeps the local model in step with the True
        /// Form status effect.
        /// </summary>
        public static void Tick(Player player)
        {
            // Runs only for the local player. Remote copies are handled by code that reads the
            // published keys.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            bool legacy = TrolConfig.TrueFormLegacy.Value;
            ZNetView nview = player.GetComponent<ZNetView>();
            // Written only when it differs from the stored value, so the ZDO isn't rewritten every
            // tick.
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool(LegacyKey, false) != legacy)
            {
                nview.GetZDO().Set(LegacyKey, legacy);
            }
            // With the legacy option on, the model is never wanted, so turning legacy on mid-form
            // removes it on the next tick.
            bool wanted = !legacy && !player.IsDead() && TrolRace.IsTrol() && player.GetSEMan().HaveStatusEffect(TrueFormHash);
            if (wanted && localModel == null)
            {
                // When Spawn fails, localModel stays null and the next tick tries again while the
                // effect lasts.
                SpawnLocal(player);
                return;
            }
            if (!wanted && localModel != null)
            {
                RemoveLocal(player);
            }
        }

        private static void SpawnLocal(Player player)
        {
            localModel = Spawn(player, LocalModelName);
            // When no model was built, the player's own visual is not hidden and no effect plays.
            if (localModel == null)
            {
                return;
            }
            localModel.AddComponent<TrolTrueFormBehavior>();
            // Hides the player's normal body under a tag; RemoveLocal shows it again under a
            // different tag.
            PlayerVisualHider.Hide(player.transform.Find("Visual"), "trol-trueform-local", true);
            GameObject vfx = PrefabManager.Cache.GetPrefab<GameObject>("vfx_corpse_destruction_medium");
            if (vfx != null)
            {
                Object.Instantiate(vfx, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        public static bool RemoveLocal(Player player)
        {
            if (localModel == null)
            {
                return false;
            }
            // Destroying a Unity object leaves our reference non-null until the frame
            // boundary; revert and HUD must see the model gone in the same frame.
            localModel.SetActive(false);
            // Deactivating first hides the model within this same frame, before Destroy takes
            // effect.
            Object.Destroy(localModel);
            localModel = null;
            LocalAttacking = false;
            if (player != null)
            {
                // The player's own body is only shown again when a player is passed; with null,
                // just the model is dropped.
                PlayerVisualHider.Show(player.transform.Find("Visual"), "trol-trueform-revert", true);
            }
            // True only when a model was actually removed. False means there was none to remove.
            return true;
        }

        public static GameObject Spawn(Player player, string name)
        {
            GameObject troll = PrefabManager.Cache.GetPrefab<GameObject>(Creature);
            Transform visual = troll != null ? troll.transform.Find("Visual") : null;
            if (visual == null)
            {
                Jotunn.Logger.LogWarning($"[Trol] No '{Creature}' Visual to build True Form from; staying in the old shape.");
                return null;
            }
            // Must run before ScaleFor, which falls back to scale 1 while trollHeight is still
            // unmeasured.
            MeasureTroll(troll);

            // From the Visual, not the prefab root, so none of the creature prefab's own
            // components can end up on the player.
            GameObject model = Object.Instantiate(visual.gameObject, player.transform);
            model.name = name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * ScaleFor(player);
            // Runs for both local and remote models, since Spawn is public and takes the model
            // name as a parameter.
            FormFootsteps.Detach(model, Creature);

            // Culling never: the skinned mesh must keep updating behind the first-person view.
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Animators usually stop updating when off screen. This keeps animation running so
                // the model and held log track the pose even when the camera doesn't see it.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Gesture sounds ride the clips' animation events when the model has no
                // AnimationEffect of its own to relay them.
                if (animator.GetComponent("AnimationEffect") == null)
                {
                    // Looked up by type name, so no direct reference to that component type is
                    // needed.
                    animator.gameObject.AddComponent<FormAnimEventSound>();
                }
            }

            Tint(model, SkinColorOf(player));
            return model;
        }

        private static void MeasureTroll(GameObject prefab)
        {
            if (trollHeight > 0f)
            {
                return;
            }
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            // Height in metres, from the collider height times the prefab's vertical scale.
            trollHeight = capsule != null ? capsule.height * prefab.transform.localScale.y : 0f;
            // A missing or tiny collider gives 0 or under 0.5, so the fixed 4.5 is used instead,
            // and ScaleFor never divides by zero.
            if (trollHeight <= 0.5f)
            {
                trollHeight = 4.5f;
            }
            VisEquipment visEquipment = prefab.GetComponent<VisEquipment>();
            Transform hand = visEquipment != null ? visEquipment.m_rightHand : null;
            Transform visualRoot = prefab.transform.Find("Visual");
            // The path is stored rather than the Transform, because the prefab's hand is not the
            // instantiated model's hand. UpdateHeldLog looks the path up on each copy.
            rightHandPath = hand != null && visualRoot != null && hand.IsChildOf(visualRoot)
                ? PathFrom(visualRoot, hand)
                : null;
            Jotunn.Logger.LogInfo($"[Trol] True Form model: '{Creature}' stands {trollHeight:0.00} m at scale 1, " +
                $"right hand '{rightHandPath ?? "not found"}'.");
        }

        private static string PathFrom(Transform root, Transform child)
        {
            List<string> names = new List<string>();
            // Walks up from the child and puts each name at the front, so the root's own name is
            // left out. For example, Visual/A/B/Hand gives "A/B/Hand".
            for (Transform t = child; t != null && t != root; t = t.parent)
            {
                names.Insert(0, t.name);
            }
            return string.Join("/", names);
        }

        /// <summary>
        /// The owner's chosen skin shade. Remote players get the value the owner published
        /// on its ZDO; without one, the local player uses its own setting and others the
        /// default colour.
        /// </summary>
        public static Color SkinColorOf(Player player)
        {
            ZNetView nview = player != null ? player.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsValid())
            {
                // The default of -1 marks a colour that was never published, since real colour
                // channels are never negative.
                Vector3 published = nview.GetZDO().GetVec3("RacesOfValheim_TrolSkinColor", new Vector3(-1f, -1f, -1f));
                if (published.x >= 0f)
                {
                    return new Color(published.x, published.y, published.z);
                }
            }
            // Without a published colour, the local player uses its configured colour and everyone
            // else gets the default.
            return player == Player.m_localPlayer ? TrolConfig.SkinColor.Value : TrolConfig.DefaultSkinColor;
        }

        // Vanilla troll skin as the 'Troll' prefab's materials carry it.
        private static readonly Color VanillaTrollColor = new Color(0.49803922f, 0.65882355f, 0.7882353f, 1f);

        /// <summary>
        /// Shifts the model's hue, saturation and value material properties from the
        /// vanilla troll colour towards the chosen skin colour; the vanilla colour leaves
        /// all three at zero.
        /// </summary>
        private static void Tint(GameObject model, Color skin)
        {
            Color.RGBToHSV(VanillaTrollColor, out float h0, out float s0, out float v0);
            Color.RGBToHSV(skin, out float h, out float s, out float v);
            // Hue difference wrapped into -0.5..0.5, so the shift takes the short way round the
            // colour wheel. For example, h = 0.9 and h0 = 0.1 give 1.3, repeat gives 0.3, and
            // minus 0.5 gives -0.2 rather than +0.8.
            float hue = Mathf.Repeat(h - h0 + 0.5f, 1f) - 0.5f;
            float saturation = Mathf.Clamp(s - s0, -1f, 1f);
            // The brightness difference is halved before clamping, so value shifts are softer than
            // saturation shifts.
            float value = Mathf.Clamp((v - v0) * 0.5f, -1f, 1f);
            int tinted = 0;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so effects on the model keep their own colours.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                // The materials property hands back per-renderer instances, so tinting one model
                // doesn't change the shared prefab materials or other players' models.
                foreach (Material material in renderer.materials)
                {
                    // Materials without a _Hue property are left alone and not counted. Saturation
                    // and value are set only where those properties exist.
                    if (material == null || !material.HasProperty("_Hue"))
                    {
                        continue;
                    }
                    material.SetFloat("_Hue", hue);
                    if (material.HasProperty("_Saturation"))
                    {
                        material.SetFloat("_Saturation", saturation);
                    }
                    if (material.HasProperty("_Value"))
                    {
                        material.SetFloat("_Value", value);
                    }
                    tinted++;
                }
            }
            if (logged.Add("tint/" + model.name))
            {
                Jotunn.Logger.LogInfo($"[Trol] True Form tint: hue {hue:+0.00;-0.00}, saturation {saturation:+0.00;-0.00}, " +
                    $"value {value:+0.00;-0.00} on {tinted} material(s).");
            }
        }

        /// <summary>The model scale that matches the player's height times the configured model size.</summary>
        public static float ScaleFor(Player player)
        {
            // Gives 1 until MeasureTroll has run or when no player is passed.
            if (player == null || trollHeight <= 0f)
            {
                return 1f;
            }
            // Reads the private m_visual field by reflection, so a changed body scale also changes
            // the model size.
            GameObject native = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
            float nativeScale = native != null ? native.transform.localScale.y : 1f;
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            // Without a collider, a fixed 1.85 m height is assumed.
            float playerHeight = capsule != null ? capsule.height : 1.85f;
            // For example, a height of 1.85, a native scale of 1, a troll height of 4.5 and a size
            // of 1 give about 0.41. A size of 2 gives about 0.82.
            return playerHeight * nativeScale / trollHeight * TrolConfig.TrueFormModelSize.Value;
        }

        // ----- Dodge -----

        public static string DodgeState = "jump";
        /// <summary>
        /// Public, so other code can change the dodge clip and its playback speed.
        /// </summary>
        public static float DodgeSpeed = 2f;

        /// <summary>
        /// Set by PlayDodge and cleared by EndDodge. While it is set, the speed patch and TickDodge
        /// keep forcing DodgeSpeed on this animator.
        /// </summary>
        private static Animator dodgeAnimator;
        private static float dodgeStarted;

        /// <summary>
        /// Multiplies root motion while the local True Form player is in a dodge, so 0.5 halves the
        /// roll distance.
        /// </summary>
        private const float RollDistance = 0.5f;

        [HarmonyPatch(typeof(Character), "AddRootMotion")]
        public static class Trol_TrueFormRollDistance_Patch
        {
            public static void Prefix(Character __instance, ref Vector3 vel)
            {
                if (__instance == Player.m_localPlayer && LocalActive && __instance.InDodge())
                {
                    vel *= RollDistance;
                }
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        public static class Trol_TrueFormDodgeSpeed_Patch
        {
            public static void Postfix(CharacterAnimEvent __instance)
            {
                // Acts only on the animation-event component on the tracked dodge animator's
                // object. It reapplies DodgeSpeed after that component's fixed update.
                if (dodgeAnimator != null && __instance.gameObject == dodgeAnimator.gameObject)
                {
                    dodgeAnimator.speed = DodgeSpeed;
                }
            }
        }

        /// <summary>Plays the dodge clip at DodgeSpeed; does nothing without one.</summary>
        public static void PlayDodge(Animator anim)
        {
            // A model without the dodge state plays nothing and leaves nothing tracked.
            if (!HasState(anim, DodgeState))
            {
                return;
            }
            anim.speed = DodgeSpeed;
            // Cross-fades over 0.1 seconds in fixed time on layer 0, so the fade doesn't depend on
            // clip length.
            anim.CrossFadeInFixedTime("Base Layer." + DodgeState, 0.1f, 0);
            dodgeAnimator = anim;
            dodgeStarted = Time.time;
        }

        public static void TickDodge()
        {
            if (dodgeAnimator == null)
            {
                return;
            }
            int stateHash = UnityEngine.Animator.StringToHash("Base Layer." + DodgeState);
            // The dodge counts as playing either while it is the current state or while the layer
            // is fading into it.
            bool playing = dodgeAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash == stateHash ||
                           dodgeAnimator.IsInTransition(0) && dodgeAnimator.GetNextAnimatorStateInfo(0).fullPathHash == stateHash;
            // The first ticks after the start can still read the previous state.
            if (playing || Time.time - dodgeStarted < 0.15f)
            {
                dodgeAnimator.speed = DodgeSpeed;
                return;
            }
            // Once the dodge state has ended, the speed goes back to 1 and tracking stops.
            EndDodge();
        }

        /// <summary>Restores the animator's speed and forgets the roll.</summary>
        public static void EndDodge()
        {
            if (dodgeAnimator != null)
            {
                dodgeAnimator.speed = 1f;
            }
            dodgeAnimator = null;
        }

        // ----- Input and guard -----

        public static string GuardState = "Wakeup";
        public static float GuardTime = 0.13f;
        /// <summary>
        /// Stores "state|time", for example "Wakeup|0.13". An empty string means no guard.
        /// </summary>
        public const string GuardKey = "RacesOfValheim_TrolTrueFormGuard";

        /// <summary>
        /// Guard state + normalized time on the player's ZDO, for the remote copies;
        /// written only when it changes. Cleared on release.
        /// </summary>
        public static void PublishGuard(Player player, bool on)
        {
            ZNetView nview = player != null ? player.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // Formatted with the invariant culture, so a client using a decimal comma writes the
            // same text that ReadGuard parses.
            string value = on ? GuardState + "|" + GuardTime.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            // Compares with the stored value first, so holding guard doesn't rewrite the ZDO every
            // frame.
            if (nview.GetZDO().GetString(GuardKey, "") != value)
            {
                nview.GetZDO().Set(GuardKey, value);
            }
        }

        /// <summary>Parses the published state|time pair.</summary>
        public static bool ReadGuard(ZDO zdo, out string state, out float time)
        {
            state = null;
            time = 0f;
            string raw = zdo.GetString(GuardKey, "");
            // Splits at the last bar, so a state name that contains '|' still parses. Empty text
            // gives -1, and a leading bar gives 0, so both return false with a null state.
            int bar = raw.LastIndexOf('|');
            if (bar <= 0)
            {
                return false;
            }
            state = raw.Substring(0, bar);
            // A malformed time returns false, but state is already set by then.
            return float.TryParse(raw.Substring(bar + 1), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out time);
        }

        /// <summary>The profile's damage scaled by the configured share and the player's club skill.</summary>
        public static HitData.DamageTypes DamageFor(Player player, Profile profile)
        {
            // Works on a clone, so scaling never changes the cached profile damage.
            HitData.DamageTypes damage = profile.Damage.Clone();
            // For example, a share of 0.5 and a skill factor of 0.8 give 0.4, so 70 blunt becomes
            // 28.
            float factor = TrolConfig.TrueFormTrollDamageShare.Value * player.GetRandomSkillFactor(Skills.SkillType.Clubs);
            damage.Modify(factor);
            return damage;
        }

        /// <summary>
        /// Holds the local player still while a True Form attack plays, and stops the
        /// walk while guarding outside a dodge.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        public static class Trol_TrueFormHoldStill_Patch
        {
            public static void Prefix(Player __instance, ref Vector3 __0, ref bool jump, ref bool crouch, ref bool dodge)
            {
                // Applies only while the local player's model is up and an attack is playing.
                if (__instance != Player.m_localPlayer || !LocalActive || !LocalAttacking)
                {
                    return;
                }
                // __0 is the first argument, the move direction. It is zeroed together with jump,
                // crouch and dodge so nothing moves the player mid-swing.
                __0 = Vector3.zero;
                jump = false;
                crouch = false;
                dodge = false;
            }

            public static void Postfix(Player __instance)
            {
                // The postfix covers the opposite case, with the model up but no attack playing.
                if (__instance != Player.m_localPlayer || !LocalActive || LocalAttacking)
                {
                    return;
                }
                if (__instance.IsBlocking() && !__instance.InDodge())
                {
                    // Zeroes the already-set move direction through a field reference, so guarding
                    // stops the walk but a dodge still moves.
                    MoveDir(__instance) = Vector3.zero;
                }
            }

            /// <summary>
            /// A direct reference to Character's private m_moveDir field, built once.
            /// </summary>
            private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
                AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        }

        /// <summary>
        /// Hard-blocks native attacks and their input while the model is up, only on the
        /// local player, so other creatures stay untouched.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        public static class Trol_TrueFormBlockNativeAttack_Patch
        {
            public static bool Prefix(Humanoid __instance)
            {
                // Returning false skips the native StartAttack for the local True Form player.
                // Every other character runs it as usual.
                return __instance != Player.m_localPlayer || !LocalActive;
            }
        }

        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        public static class Trol_TrueFormBlockAttackInput_Patch
        {
            public static bool Prefix(Player __instance)
            {
                // Skips native attack input handling under the same condition, so clicks don't
                // start native attacks.
                return __instance != Player.m_localPlayer || !LocalActive;
            }
        }

        /// <summary>
        /// Blocks the native attack trigger while the model is up and counts it instead.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        public static class Trol_TrueFormAttackTrigger_Patch
        {
            public static bool Prefix(Humanoid __instance)
            {
                if (__instance != Player.m_localPlayer || !LocalActive)
                {
                    return true;
                }
                // Counts the start in place of running the native trigger, which returning false
                // skips.
                NotifyAttackTrigger();
                return false;
            }
        }
    }

    /// <summary>
    /// Holds a guard pose on a True Form model: a short fade into the state, then the
    /// animator frozen at the reached time.
    /// </summary>
    internal class TrolGuardPose
    {
        /// <summary>
        /// Fade length in seconds. It is also the minimum wait before the pose freezes.
        /// </summary>
        private const float Fade = 0.2f;

        /// <summary>
        /// The hash of the state being held. 0 means none, so the next Hold always starts a fade.
        /// </summary>
        private int state;
        /// <summary>
        /// Normalized time the pose should freeze at, clamped to 0..1.
        /// </summary>
        private float target;
        private float fadeStarted;
        private bool fading;

        public void Hold(Animator anim, string name, float time)
        {
            // A state name the model lacks is ignored, and the animator is left as it is.
            if (!TrolTrueFormModel.HasState(anim, name))
            {
                return;
            }
            int hash = UnityEngine.Animator.StringToHash("Base Layer." + name);
            time = Mathf.Clamp01(time);
            // A new state or a new time restarts the fade. Repeated calls with the same pair just
            // keep the frozen pose.
            if (hash != state || time != target)
            {
                state = hash;
                target = time;
                StartFade(anim);
            }
            if (fading)
            {
                anim.speed = 1f;
                // Waits at least Fade seconds and until the layer's transition finishes, with the
                // animator running meanwhile.
                if (Time.time - fadeStarted < Fade || anim.IsInTransition(0))
                {
                    return;
                }
                // Remember the clip length for the next fade's offset.
                AnimatorStateInfo now = anim.GetCurrentAnimatorStateInfo(0);
                if (now.fullPathHash == state && now.length > 0f)
                {
                    // Stored in a static table shared by all poses, so one model's measured length
                    // improves every later fade into that state.
                    lengths[state] = now.length;
                    // If the clip ran past its end, pin the target instead.
                    pinned = now.normalizedTime < 1f ? now.normalizedTime : target;
                }
                else
                {
                    // When the fade landed on a different state, it falls back to the requested
                    // time.
                    pinned = target;
                }
                fading = false;
            }
            // Each call replays the pinned frame at speed 0, so the animator stays frozen on it.
            anim.Play(state, 0, pinned);
            anim.speed = 0f;
        }

        /// <summary>
        /// The normalized time the pose freezes on once the fade has finished.
        /// </summary>
        private float pinned;

        // Starts the fade early by the fade's share of the known clip length, so it
        // lands on the target time.
        private void StartFade(Animator anim)
        {
            // Measured before CrossFade retargets the layer.
            float clipLength = anim.GetCurrentAnimatorStateInfo(0).length;
            float fadeShare;
            // The fade's share of the stored clip length. For example, a 2 s clip gives 0.2 / 2 =
            // 0.1, so a target of 0.13 starts the fade at 0.03. With no stored length, the fade
            // starts right at the target.
            fadeShare = lengths.TryGetValue(state, out float storedLength) && storedLength > 0f ? Fade / storedLength : 0f;
            anim.speed = 1f;
            // The transition length is given in normalized time of the current clip, so Fade /
            // clipLength is about Fade seconds. Max keeps the start time at or above 0.
            anim.CrossFade(state, clipLength > 0f ? Fade / clipLength : Fade, 0, Mathf.Max(0f, target - fadeShare));
            fadeStarted = Time.time;
            fading = true;
        }

        /// <summary>
        /// Maps a state hash to a measured clip length, in seconds. It is only ever added to, and
        /// lasts for the whole session.
        /// </summary>
        private static readonly Dictionary<int, float> lengths = new Dictionary<int, float>();

        /// <summary>Unfreezes the animator and fades back to movement.</summary>
        public void Release(Animator anim)
        {
            // Clearing the state makes a later Hold of the same state start a new fade rather than
            // jump straight to the old frozen frame.
            state = 0;
            fading = false;
            if (anim == null)
            {
                return;
            }
            // Unfreezes the animator before fading back, so the movement state actually plays.
            anim.speed = 1f;
            if (TrolTrueFormModel.HasState(anim, TrolTrueFormModel.MovementState))
            {
                anim.CrossFadeInFixedTime("Base Layer." + TrolTrueFormModel.MovementState, Fade, 0);
            }
        }
    }
}
