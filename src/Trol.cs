/*
 * Gives players whose race reads "Trol" tinted skin and hair, a body scale that grows with
 * progression, carry, armor and regen bonuses, and key-driven abilities: a rock throw, a timed
 * true form and log weapons. Each patch reads the race from the player's ZDO string
 * "RacesOfValheim_Race" when the network view is valid, otherwise from the custom data "Race", and
 * defaults to "Human". The local owner's Player.Update postfix writes its progression state,
 * true-form flag and colors to its ZDO every frame, and every client reads them back to scale and
 * tint remote players. TrolRace is a lazily created singleton whose Update polls keys, breaks
 * worn-out log weapons and starts the revert animation when the true-form effect ends. Its
 * isTransforming flag tells the scale patch to leave the local player's scale alone while a form
 * coroutine animates it.
 */
using HarmonyLib;
using System;
using System.Collections;
using UnityEngine;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Utils;
using Jotunn.Extensions;

namespace RacesOfValheim
{
    /// <summary>
    /// Runs after VisEquipment.UpdateColors on every client, so the Trol tint is applied again each
    /// time the game recolors a player model.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
    public static class TrolSkinColorPatch
    {
        /// <summary>
        /// ZDO key for the owner's skin color, stored as a Vec3 (r, g, b). Publish writes it and
        /// Postfix reads it on every machine.
        /// </summary>
        public const string SkinColorKey = "RacesOfValheim_TrolSkinColor";
        public const string HairColorKey = "RacesOfValheim_TrolHairColor";

        // Colors are stored on the ZDO as Vec3 (r, g, b).
        private static Vector3 ToVec3(Color c) { return new Vector3(c.r, c.g, c.b); }
        /// <summary>
        /// Alpha is always forced to 1, because only the rgb channels travel through the ZDO.
        /// </summary>
        private static Color ToColor(Vector3 v) { return new Color(v.x, v.y, v.z, 1.0f); }

        // Publish the owner's chosen colors onto their player ZDO. Called from the
        // owner-only branch of Trol_PlayerUpdate_Patch.
        public static void Publish(ZDO zdo)
        {
            // Config values are read on every call, so a color changed in the config is published
            // on the next frame.
            Vector3 skin = ToVec3(TrolConfig.SkinColor.Value);
            Vector3 hair = ToVec3(TrolConfig.HairColor.Value);

            // A missing key returns negative infinity, which never equals a real color, so the
            // first call always writes. After that, Publish runs every frame but only writes a key
            // when the color has changed.
            if (zdo.GetVec3(SkinColorKey, Vector3.negativeInfinity) != skin)
                zdo.Set(SkinColorKey, skin);
            if (zdo.GetVec3(HairColorKey, Vector3.negativeInfinity) != hair)
                zdo.Set(HairColorKey, hair);
        }

        // Re-tints on every machine from the ZDO.
        public static void Postfix(VisEquipment __instance)
        {
            // VisEquipment is also used by non-player characters, and these leave without tinting.
            if (!__instance.m_isPlayer) return;

            Player p = __instance.GetComponent<Player>();
            if (p == null) return;

            string race = "Human";
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // A valid ZDO wins over custom data, so remote players are judged by what their
                // owner published.
                race = nv.GetZDO().GetString("RacesOfValheim_Race", "Human");
            }
            else if (p.m_customData != null && p.m_customData.TryGetValue("Race", out string cr))
            {
                race = cr;
            }
            // The comparison is exact and case-sensitive, so any other race string, including the
            // "Human" default, leaves the colors untouched.
            if (race != "Trol") return;

            Color skin;
            Color hair;
            // With a valid view, the colors come from the owner's ZDO, and the config defaults
            // fill in until the owner has published. Without a valid view, the local config colors
            // are used directly.
            if (nv != null && nv.IsValid())
            {
                ZDO zdo = nv.GetZDO();
                skin = ToColor(zdo.GetVec3(SkinColorKey, ToVec3(TrolConfig.DefaultSkinColor)));
                hair = ToColor(zdo.GetVec3(HairColorKey, ToVec3(TrolConfig.DefaultHairColor)));
            }
            else
            {
                skin = TrolConfig.SkinColor.Value;
                hair = TrolConfig.HairColor.Value;
            }

            if (__instance.m_bodyModel != null && __instance.m_bodyModel.material != null)
            {
                // Renderer.material gives this renderer its own material instance, so the tint
                // affects only this player and not the shared body material.
                __instance.m_bodyModel.material.SetColor("_SkinColor", skin);
            }

            // Hair and beard instances take the hair color.
            GameObject hairInst = Traverse.Create(__instance).Field("m_hairItemInstance").GetValue<GameObject>();
            if (hairInst != null)
            {
                // Every renderer under the hair instance gets the hair color, written into the
                // same "_SkinColor" property that the body uses.
                foreach (Renderer r in hairInst.GetComponentsInChildren<Renderer>())
                {
                    if (r.material != null) r.material.SetColor("_SkinColor", hair);
                }
            }

            // The hair and beard instances are private fields, read by reflection on each
            // UpdateColors. A null instance, such as no beard equipped, is simply skipped.
            GameObject beardInst = Traverse.Create(__instance).Field("m_beardItemInstance").GetValue<GameObject>();
            if (beardInst != null)
            {
                foreach (Renderer r in beardInst.GetComponentsInChildren<Renderer>())
                {
                    if (r.material != null) r.material.SetColor("_SkinColor", hair);
                }
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class Trol_VisEquipment_UpdateVisuals_Patch
    {
        /// <summary>
        /// Uses the same lookup order as the other patches: the ZDO string, then the custom data
        /// "Race", then "Human". It also returns "Human" when the object has no Player component.
        /// </summary>
        public static string GetPlayerRace(VisEquipment visEq)
        {
            Player p = visEq.GetComponent<Player>();
            if (p != null)
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    return nv.GetZDO().GetString("RacesOfValheim_Race", "Human");
                }
                if (p.m_customData != null && p.m_customData.TryGetValue("Race", out string race))
                    return race;
            }
            return "Human";
        }

        public static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer) return;
            if (GetPlayerRace(__instance) != "Trol") return;
        }
    }

    /// <summary>
    /// Runs after Player.Update for every Player object on every client, once per frame. It is the
    /// path by which the owner publishes its state and by which all clients apply scale.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Trol_PlayerUpdate_Patch
    {
        public const string StateKey = "RacesOfValheim_State";
        public const string TrueFormKey = "RacesOfValheim_TrolTrueForm";

        /// <summary>
        /// Returns the resting scale for a progression state: below 4 it is 1.2, from 4 to 5 it is
        /// 1.25, and from 6 up it is 1.3. For example, state 5 gives 1.25. RevertTrueFormRoutine
        /// uses the same thresholds, so after a revert this patch's target matches the coroutine's
        /// end scale.
        /// </summary>
        private static float ScaleForState(int state)
        {
            if (state >= 6) return 1.3f;
            if (state >= 4) return 1.25f;
            return 1.2f;
        }

        public static void Postfix(Player __instance)
        {
            if (__instance == null) return;

            ZNetView nv = __instance.GetComponent<ZNetView>();
            bool hasNv = nv != null && nv.IsValid();

            string race = "Human";
            if (hasNv)
            {
                race = nv.GetZDO().GetString("RacesOfValheim_Race", "Human");
            }
            else if (__instance.m_customData != null && __instance.m_customData.TryGetValue("Race", out string cRace))
            {
                race = cRace;
            }

            // Only the local player's own object takes the owner branch. Every other Player object
            // is treated as remote and read from its ZDO.
            bool isLocal = (__instance == Player.m_localPlayer);
            bool isTrueForm;
            int state;

            if (isLocal)
            {
                // Owner authority: the owner publishes its progression and form state.
                state = BossProgressionManager.GetCurrentProgressionState();
                // Status effects are looked up by the stable hash of their name. A missing SEMan
                // counts as not in true form.
                isTrueForm = __instance.GetSEMan() != null
                             && __instance.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode());

                if (hasNv)
                {
                    // Stage and form are written every frame without a change check, unlike the
                    // colors in Publish.
                    nv.GetZDO().Set(StateKey, state);
                    nv.GetZDO().Set(TrueFormKey, isTrueForm);

                    // Colors ride the same publish as stage and form.
                    if (race == "Trol") TrolSkinColorPatch.Publish(nv.GetZDO());
                }
            }
            else
            {
                // Remote players with no published state fall back to state 1 and normal form,
                // which gives a target scale of 1.2.
                state = hasNv ? nv.GetZDO().GetInt(StateKey, 1) : 1;
                isTrueForm = hasNv && nv.GetZDO().GetBool(TrueFormKey, false);
            }

            // m_visual is private and read by reflection. Without a visual there is nothing to
            // scale, so the patch stops here.
            GameObject v = Traverse.Create(__instance).Field("m_visual").GetValue<GameObject>();
            if (v == null) return;

            float targetScale = ScaleForState(state);
            // The true form overrides the progression scale. State 7 or higher picks the advanced
            // multiplier, which is the same choice TransformToTrueFormRoutine makes.
            if (isTrueForm) targetScale = state >= 7 ? TrolConfig.TrueFormScaleAdvanced.Value : TrolConfig.TrueFormScaleNormal.Value;

            if (race == "Trol")
            {
                // While the local transform or revert coroutine runs, it owns the visual scale,
                // and lerping here too would fight it each frame. Remote players have no such flag
                // and always ease toward their ZDO-derived target.
                if (isLocal && TrolRace.Instance != null && TrolRace.Instance.isTransforming) return;

                // Eases toward the target while the gap is above 0.005. At 60 fps the factor is
                // about 5/60 ≈ 0.083, so going from 1.0 toward 1.2 the first step reaches about
                // 1.0167, and each step closes about 8% of the remaining gap.
                if (Mathf.Abs(v.transform.localScale.x - targetScale) > 0.005f)
                {
                    float scale = Mathf.Lerp(v.transform.localScale.x, targetScale, Time.deltaTime * 5f);
                    v.transform.localScale = new Vector3(scale, scale, scale);
                }
                else if (v.transform.localScale.x != targetScale)
                {
                    // Once inside the 0.005 band, the scale snaps to the exact target so the
                    // easing does not keep making ever smaller changes.
                    v.transform.localScale = new Vector3(targetScale, targetScale, targetScale);
                }
            }
            else if (!RaceScale.ManagesOwnScale(race) && Mathf.Abs(v.transform.localScale.x - 1.0f) > 0.001f)
            {
                // Races that do not manage their own scale are restored to identity.
                v.transform.localScale = Vector3.one;
            }
        }
    }
    /// <summary>
    /// Adds Trol carry capacity on top of whatever the game computed for this player.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    public static class Trol_GetMaxCarryWeight_Patch
    {
        public static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == null) return;

            string race = "Human";
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                race = nv.GetZDO().GetString("RacesOfValheim_Race", "Human");
            }
            else if (__instance.m_customData != null && __instance.m_customData.TryGetValue("Race", out string cRace))
            {
                race = cRace;
            }

            if (race == "Trol")
            {
                // The bonuses stack. At state 6, all three bonuses (base, Bonemass and Yagluth)
                // are added together.
                __result += TrolConfig.CarryWeightBonusBase.Value;
                // The state comes from BossProgressionManager for whichever Player this is called
                // on, not from that player's ZDO.
                int state = BossProgressionManager.GetCurrentProgressionState();
                if (state >= 4) __result += TrolConfig.CarryWeightBonusBonemass.Value;
                if (state >= 6) __result += TrolConfig.CarryWeightBonusYagluth.Value;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    public static class Trol_GetBodyArmor_Patch
    {
        public static void Postfix(Player __instance, ref float __result)
        {
            // Applies only to the local player, and the armor scales linearly with the state. For
            // example, with a per-state bonus of 2 at state 5, armor rises by 10.
            if (__instance == Player.m_localPlayer && TrolRace.IsTrol())
            {
                int state = BossProgressionManager.GetCurrentProgressionState();
                __result += TrolConfig.ArmorBonusPerState.Value * state;
            }
        }
    }

    /// <summary>
    /// Local Trol controller. It registers the items, reads ability keys, runs the form animations
    /// as coroutines and builds the throw damage.
    /// </summary>
    public class TrolRace : MonoBehaviour
    {
        private static TrolRace _instance;

        // True while a transform/revert coroutine animates the visual scale.
        public bool isTransforming = false;
        /// <summary>
        /// True-form status as seen on the previous Update. Together with the current value, it
        /// finds the frame where the effect ends.
        /// </summary>
        private bool wasTrueFormActive = false;

        // Handle of the in-flight transform/revert coroutine, so a reset can cancel it.
        private Coroutine formRoutine = null;

        /// <summary>
        /// A second TrolRace removes only its own component and leaves its GameObject in place. The
        /// first instance stays registered.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }
            _instance = this;
        }

        /// <summary>
        /// The first access creates a GameObject that persists across scene loads. AddComponent
        /// runs Awake right away, which already sets _instance before the assignment here.
        /// </summary>
        public static TrolRace Instance
        {
            get {
                if (_instance == null) {
                    GameObject go = new GameObject("TrolRace");
                    _instance = go.AddComponent<TrolRace>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unlike the patches, an empty race string on the ZDO falls through to the custom data
        /// instead of counting as "Human". The answer applies only to the local player.
        /// </summary>
        public static bool IsTrol()
        {
            if (Player.m_localPlayer == null) return false;
            ZNetView nv = Player.m_localPlayer.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                string race = nv.GetZDO().GetString("RacesOfValheim_Race", "");
                if (!string.IsNullOrEmpty(race)) return race == "Trol";
            }
            return Player.m_localPlayer.m_customData.TryGetValue("Race", out string bRace) && bRace == "Trol";
        }

        /// <summary>
        /// Registers the status effects and the totem, then creates one weapon item per listed log
        /// prefab by cloning "MaceIron" and giving it the log's meshes.
        /// </summary>
        public void CreateModAssets()
        {
            Jotunn.Logger.LogInfo("Initializing Trol Race...");
            TrolStatusEffects.RegisterStatusEffects();
            TrolTotem.Register();

            foreach (string logPrefab in new string[] {
                "beech_log", "beech_log_half", 
                "pine_log", "pine_log_half", 
                "birch_log", "birch_log_half", 
                "oak_log", "oak_log_half", 
                "FirTree_log", "FirTree_log_half", 
                "yggdrasil_shoot_log", "yggdrasil_shoot_log_half", 
                "AshTree_log", "AshTree_log_half", 
                "DeadTree_log", "DeadTree_log_half", 
                "SwampTree1_log", "SwampTree1_log_half", 
                "SwampTree2_log", "SwampTree2_log_half" 
            })
            {
                // Log prefabs that are not found are skipped without a message, so only existing
                // logs become weapons.
                GameObject ogLog = PrefabManager.Cache.GetPrefab<GameObject>(logPrefab);
                if (ogLog != null)
                {
                    // The "TrolWeapon_" prefix is how Update and ThrowRockRoutine recognise these
                    // items and get back the tree prefab name by stripping it.
                    CustomItem logCI = new CustomItem("TrolWeapon_" + logPrefab, "MaceIron", new ItemConfig {
                        Name = "$rov_item_trol_giantslog_name",
                        Description = "$rov_item_trol_giantslog_desc",
                    });

                    if (logCI != null && logCI.ItemPrefab != null)
                    {
                        Transform attach = logCI.ItemPrefab.transform.Find("attach");
                        if (attach != null)
                        {
                            // Object.Destroy takes effect at the end of the frame, so removing the
                            // mace's visual children while iterating over them does not disturb
                            // the loop.
                            foreach (Transform child in attach)
                            {
                                UnityEngine.Object.Destroy(child.gameObject);
                            }
                            
                            GameObject visualRoot = new GameObject("TrolWeaponVisual");
                            visualRoot.transform.SetParent(attach);
                            // Fixed transform that fits the log to the mace's attach point: 0.4
                            // scale, a 90° turn about x, and a 1.5 forward offset.
                            visualRoot.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
                            visualRoot.transform.localRotation = Quaternion.Euler(90, 0, 0);
                            visualRoot.transform.localPosition = new Vector3(0, 0, 1.5f); 

                            MeshRenderer[] renderers = ogLog.GetComponentsInChildren<MeshRenderer>(true);
                            foreach (MeshRenderer r in renderers)
                            {
                                // Renderers whose name contains "lod" in any letter case are
                                // skipped, so only the base meshes are copied.
                                if (r.name.ToLower().Contains("lod")) continue;
                                
                                GameObject newChild = new GameObject(r.gameObject.name);
                                newChild.transform.SetParent(visualRoot.transform);
                                newChild.transform.localPosition = r.transform.localPosition;
                                newChild.transform.localRotation = r.transform.localRotation;
                                newChild.transform.localScale = r.transform.localScale; 
                                
                                MeshFilter nMf = newChild.AddComponent<MeshFilter>();
                                MeshFilter prefabMf = r.GetComponent<MeshFilter>(); 
                                // The mesh and materials are shared references to the log prefab's
                                // own assets, not copies.
                                if (prefabMf != null) nMf.sharedMesh = prefabMf.sharedMesh;
                                
                                MeshRenderer nMr = newChild.AddComponent<MeshRenderer>();
                                nMr.sharedMaterials = r.sharedMaterials;
                            }
                        }
                        
                        ItemDrop idrop = logCI.ItemPrefab.GetComponent<ItemDrop>();
                        // These settings replace the mace's durability stats. Because
                        // destroyBroken is false, the game keeps a broken log, and Update removes
                        // it and spawns the tree drops instead.
                        idrop.m_itemData.m_shared.m_maxDurability = TrolConfig.LogWeaponMaxDurability.Value;
                        idrop.m_itemData.m_shared.m_useDurability = true;
                        idrop.m_itemData.m_shared.m_useDurabilityDrain = TrolConfig.LogWeaponDurabilityDrainPerHit.Value;
                        idrop.m_itemData.m_shared.m_destroyBroken = false;
                        idrop.m_itemData.m_shared.m_weight = 0f; 
                        idrop.m_itemData.m_shared.m_equipDuration = 0.1f; 
                        
                        // The item must be added to ItemManager before it can be spawned or
                        // equipped.
                        ItemManager.Instance.AddItem(logCI);
                    }
                }
            }
        }

        /// <summary>
        /// Runs every frame on the singleton's GameObject, independent of Player.Update.
        /// </summary>
        private void Update()
        {
            // Runs for every client, before the local-only early-out.
            TrolTrueFormModel.Tick(Player.m_localPlayer);

            // Everything below applies only when the local player is a Trol.
            if (!IsTrol()) return;

            // Ability keys are read only while RaceInput allows it. The keys are checked in order,
            // so several can fire in the same frame.
            if (RaceInput.Allowed)
            {
                if (RaceInput.IsDownIgnoringHeldKeys(TrolConfig.ThrowRockKey.Value)) TryThrowRock();
                if (RaceInput.IsDownIgnoringHeldKeys(TrolConfig.TrueFormKey.Value)) TryTrueForm();
                if (RaceInput.IsDownIgnoringHeldKeys(TrolConfig.GrabLogKey.Value)) TryGrabLog();
            }

            // m_rightItem is private, so it is read through reflection.
            ItemDrop.ItemData rightItem = Traverse.Create(Player.m_localPlayer).Field<ItemDrop.ItemData>("m_rightItem").Value;
            if (rightItem != null && rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name.StartsWith("TrolWeapon_"))
            {
                // A log weapon at zero durability is replaced by the original tree's drop list,
                // spawned around the player, and is then unequipped and removed.
                if (rightItem.m_durability <= 0)
                {
                    // For example, "TrolWeapon_oak_log" becomes "oak_log", which is then looked up
                    // in the prefab cache.
                    string treePrefabName = rightItem.m_dropPrefab.name.Substring("TrolWeapon_".Length);
                    GameObject origPrefab = PrefabManager.Cache.GetPrefab<GameObject>(treePrefabName);
                    if (origPrefab != null)
                    {
                        DropOnDestroyed dod = origPrefab.GetComponent<DropOnDestroyed>();
                        if (dod != null && dod.m_dropWhenDestroyed != null)
                        {
                            var drops = dod.m_dropWhenDestroyed.GetDropList();
                            foreach (var loot in drops)
                            {
                                // Each drop is placed at a random horizontal offset of up to 0.5,
                                // and its height is fixed at 0.5 above the player's feet.
                                Vector3 pos = Player.m_localPlayer.transform.position + UnityEngine.Random.insideUnitSphere * .5f;
                                pos.y = Player.m_localPlayer.transform.position.y + .5f;
                                UnityEngine.Object.Instantiate(loot, pos, Quaternion.identity);
                            }
                        }
                    }

                    Player.m_localPlayer.UnequipItem(rightItem, true);
                    Player.m_localPlayer.GetInventory().RemoveItem(rightItem);
                }
            }

            bool currentTrueForm = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode());
            // Falling edge: true form was active last frame and is now gone. The revert starts
            // only when no form coroutine is already running.
            if (wasTrueFormActive && !currentTrueForm && !isTransforming)
            {
                RunFormRoutine(RevertTrueFormRoutine());
            }
            
            wasTrueFormActive = currentTrueForm;
        }

        /// <summary>
        /// Keeps the coroutine handle so HardResetForReset can stop it. Rock throws are started
        /// directly and are not tracked here.
        /// </summary>
        private void RunFormRoutine(IEnumerator routine)
        {
            formRoutine = StartCoroutine(routine);
        }

        // Stops any running form change and drops the true form.
        // Returns whether anything was active.
        public bool HardResetForReset()
        {
            // Without a local player nothing is reset and false is returned.
            Player p = Player.m_localPlayer;
            if (p == null) return false;

            if (formRoutine != null)
            {
                StopCoroutine(formRoutine);
                formRoutine = null;
            }

            int trueFormHash = "SE_TrolTrueForm".GetStableHashCode();
            // Checks all three signs of activity before anything is changed, so the return value
            // reflects the state at the moment of the call.
            bool was = isTransforming || wasTrueFormActive || p.GetSEMan().HaveStatusEffect(trueFormHash);

            if (was)
            {
                // The ZDO flag is cleared right away, so remote clients stop showing the true form
                // even before the next Update publishes.
                p.GetSEMan().RemoveStatusEffect(trueFormHash, true);

                ZNetView zt = p.GetComponent<ZNetView>();
                if (zt != null && zt.IsValid())
                    zt.GetZDO().Set("RacesOfValheim_TrolTrueForm", false);
            }

            // Removing a local true-form model also counts as active.
            if (TrolTrueFormModel.RemoveLocal(p)) was = true;

            isTransforming = false;
            // Clearing this flag means the next Update sees no falling edge, so no revert
            // animation runs and no cooldown is applied after a reset.
            wasTrueFormActive = false;
            return was;
        }

        /// <summary>
        /// Does nothing below state 5. While the form is active, a press below state 8 is ignored.
        /// From state 8 a press removes the effect, and Update's falling-edge check then runs the
        /// revert.
        /// </summary>
        private void TryTrueForm()
        {
            if (BossProgressionManager.GetCurrentProgressionState() < 5) return;

            if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode()))
            {
                if (BossProgressionManager.GetCurrentProgressionState() >= 8 && !isTransforming)
                {
                    Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_TrolTrueForm".GetStableHashCode(), true);
                }
                return;
            }

            // The cooldown status effect blocks a new transform for as long as it exists.
            var cd = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_TrolTrueFormCooldown".GetStableHashCode());
            if (cd != null)
            {
                return;
            }

            if (!isTransforming)
            {
                RunFormRoutine(TransformToTrueFormRoutine());
            }
        }

        /// <summary>
        /// Requires state 7 or higher and an active true form. The object under the cursor, or one
        /// of its parents, must carry a TreeLog.
        /// </summary>
        private void TryGrabLog()
        {
            if (BossProgressionManager.GetCurrentProgressionState() < 7) return;
            
            if (!Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode())) return;

            GameObject go = Player.m_localPlayer.GetHoverObject();
            if (go != null)
            {
                TreeLog tree = go.GetComponentInParent<TreeLog>();
                if (tree != null)
                {
                    TrolLogWeapon.GrabLog(Player.m_localPlayer, tree);
                }
            }
        }

        /// <summary>
        /// The effect is added before the animation, so the owner publishes the true-form flag on
        /// the next frame while the scale is still growing. It also clears any rock-throw cooldown.
        /// </summary>
        private IEnumerator TransformToTrueFormRoutine()
        {
            isTransforming = true;
            Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_TrolTrueForm".GetStableHashCode(), true);
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_TrolThrowRockCooldown".GetStableHashCode(), true);

            float duration = 1.5f;
            float elapsed = 0f;
            GameObject visual = Traverse.Create(Player.m_localPlayer).Field("m_visual").GetValue<GameObject>();
            if (visual != null) {
                Vector3 startScale = visual.transform.localScale;
                // Same threshold as the scale patch, so the end scale here matches that patch's
                // true-form target.
                float multiplier = BossProgressionManager.GetCurrentProgressionState() >= 7 ? TrolConfig.TrueFormScaleAdvanced.Value : TrolConfig.TrueFormScaleNormal.Value;
                Vector3 targetScale = new Vector3(multiplier, multiplier, multiplier);
                while (elapsed < duration) {
                    // Lerps from the starting scale over 1.5 s. The loop exits just before t
                    // reaches 1, so the scale is snapped to the exact target afterward.
                    visual.transform.localScale = Vector3.Lerp(startScale, targetScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                visual.transform.localScale = targetScale;
            }

            // If there is no visual, the effect stays applied and the flag is cleared at once.
            isTransforming = false;
        }

        /// <summary>
        /// Shrinks back to the resting scale for the current state over 1.5 s, then applies the
        /// cooldown.
        /// </summary>
        private IEnumerator RevertTrueFormRoutine()
        {
            isTransforming = true;

            float duration = 1.5f;
            float elapsed = 0f;
            GameObject visual = Traverse.Create(Player.m_localPlayer).Field("m_visual").GetValue<GameObject>();
            if (visual != null) {
                Vector3 startScale = visual.transform.localScale;
                // These thresholds must stay in step with ScaleForState. Otherwise the scale patch
                // would pull the scale to a different value once this routine ends.
                float baseScale = 1.2f;
                int state = BossProgressionManager.GetCurrentProgressionState();
                if (state >= 6) baseScale = 1.3f;
                else if (state >= 4) baseScale = 1.25f;
                
                Vector3 targetScale = new Vector3(baseScale, baseScale, baseScale);
                while (elapsed < duration) {
                    visual.transform.localScale = Vector3.Lerp(startScale, targetScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                visual.transform.localScale = targetScale;
            }

            // From state 8 on, no cooldown is applied, so the true form can be entered again at
            // once.
            if (BossProgressionManager.GetCurrentProgressionState() < 8)
            {
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_TrolTrueFormCooldown".GetStableHashCode(), true);
            }

            isTransforming = false;
        }

        /// <summary>
        /// Needs state 3 or higher, and is blocked while the throw cooldown effect exists.
        /// </summary>
        private void TryThrowRock()
        {
            if (BossProgressionManager.GetCurrentProgressionState() < 3) return;

            var throwCd = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_TrolThrowRockCooldown".GetStableHashCode());
            if (throwCd != null) return;

            StartCoroutine(ThrowRockRoutine());
        }

        private IEnumerator ThrowRockRoutine()
        {
            // The form is sampled once at the start, and both the cooldown and the damage bonus
            // follow that value.
            bool isTrueForm = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode());
            float cooldownTime = isTrueForm ? TrolConfig.ThrowRockCooldownTrueForm.Value : TrolConfig.ThrowRockCooldown.Value;

            StatusEffect cdSE = Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_TrolThrowRockCooldown".GetStableHashCode(), true);
            // The cooldown's lifetime is overwritten with the configured value for the current
            // form.
            if (cdSE != null) cdSE.m_ttl = cooldownTime;

            ZSyncAnimation zanim = Traverse.Create(Player.m_localPlayer).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (zanim != null) zanim.SetTrigger("throw_bomb");

            string logName = "";
            ItemDrop.ItemData rightItem = Traverse.Create(Player.m_localPlayer).Field<ItemDrop.ItemData>("m_rightItem").Value;
            bool isHoldingLog = rightItem != null && rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name.StartsWith("TrolWeapon_");
            
            // The held log is consumed before the delay, so it is gone even if the routine stops
            // after a yield.
            if (isHoldingLog)
            {
                logName = rightItem.m_dropPrefab.name.Substring("TrolWeapon_".Length);
                Player.m_localPlayer.UnequipItem(rightItem, true);
                Player.m_localPlayer.GetInventory().RemoveItem(rightItem);
            }

            // In the true form the release waits for the model's throw event
            // (bounded to 1.5 s); otherwise a fixed delay is used.
            TrolTrueFormBehavior trueForm = isTrueForm
                ? UnityEngine.Object.FindObjectOfType<TrolTrueFormBehavior>() : null;
            // PlayThrow returns the model's event count to wait against. A value of -1 means there
            // is no true-form model, and the fixed delay is used.
            int baseline = trueForm != null ? trueForm.PlayThrow() : -1;

            if (baseline >= 0)
            {
                float started = Time.time;
                // Waits until the model raises a new attack event or 1.5 s pass, whichever comes
                // first.
                while (TrolTrueFormModel.AttackEvents == baseline && Time.time - started < 1.5f)
                    yield return null;
            }
            else
            {
                yield return new WaitForSeconds(0.4f);
            }

            // The player may have been removed during the yields.
            if (Player.m_localPlayer == null) yield break;

            Vector3 eye = Player.m_localPlayer.GetEyePoint();
            Vector3 lookDir = Player.m_localPlayer.GetLookDir();
            // A rock spawns 1.5 ahead of the eye along the look direction. A log spawns at 3.5,
            // farther out to clear the larger model.
            Vector3 spawnPos = eye + lookDir * 1.5f;

            if (isHoldingLog && !string.IsNullOrEmpty(logName))
            {
                Vector3 logSpawnPos = eye + lookDir * 3.5f;

                // Try the dedicated log projectile first.
                GameObject logProjPrefab = TrolGammelLog.GetProjectile(out float logVelocity);
                Projectile logProj = null;
                // GetProjectile also returns the launch speed for the log projectile.
                if (logProjPrefab != null)
                {
                    GameObject logProjObj = UnityEngine.Object.Instantiate(logProjPrefab, logSpawnPos, Quaternion.LookRotation(lookDir));
                    logProj = logProjObj.GetComponent<Projectile>();
                    if (logProj != null)
                    {
                        logProj.Setup(Player.m_localPlayer, lookDir * logVelocity, -1f, BuildThrowHitData(isTrueForm), null, null);
                    }
                    else
                    {
                        // A prefab without a Projectile component is removed through ZNetScene,
                        // and the fallback below is used.
                        ZNetScene.instance.Destroy(logProjObj);
                    }
                }

                // Fallback: the original log prefab with a rigidbody, thrown by
                // hand. Still breaks on impact like the tree did.
                GameObject actualLogPrefab = (logProj == null) ? ZNetScene.instance.GetPrefab(logName) : null;
                // The hand-thrown fallback uses the tree's own log prefab and runs only when no
                // log projectile was set up.
                if (actualLogPrefab != null)
                {
                    GameObject logObj = UnityEngine.Object.Instantiate(actualLogPrefab, logSpawnPos, Quaternion.LookRotation(lookDir));
                    Rigidbody rb = logObj.GetComponent<Rigidbody>();
                    if (rb == null) rb = logObj.GetComponentInChildren<Rigidbody>();
                    
                    if (rb != null)
                    {
                        rb.velocity = lookDir * TrolConfig.ThrowLogVelocity.Value;
                        // Besides the forward speed, a fixed spin of 10 and 5 rad/s about x and y
                        // is added.
                        rb.angularVelocity = new Vector3(10f, 5f, 0);
                    }

                    // Makes the log break on its first real collision, the way it does when a tree
                    // falls.
                    logObj.AddComponent<LogImpactBreaker>();
                }
            }
            else
            {
                // A plain rock throw reuses the game's "troll_throw_projectile" prefab, with the
                // configured speed.
                GameObject projPrefab = ZNetScene.instance.GetPrefab("troll_throw_projectile");
                if (projPrefab != null)
                {
                    GameObject projObj = UnityEngine.Object.Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(lookDir));
                    Projectile proj = projObj.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        proj.Setup(Player.m_localPlayer, lookDir * TrolConfig.ThrowRockProjectileVelocity.Value, -1f, BuildThrowHitData(isTrueForm), null, null);
                    }
                }
            }
        }

        // Blunt damage: the base value plus the Bonemass and Yagluth tiers
        // plus the true-form bonus.
        private static HitData BuildThrowHitData(bool isTrueForm)
        {
            // Example at state 6 in true form: the base damage plus the Bonemass, Yagluth and
            // true-form bonuses. At state 3 in normal form, only the base damage applies.
            HitData hitData = new HitData();
            hitData.m_damage.m_blunt = TrolConfig.ThrowRockBaseDamage.Value;

            if (BossProgressionManager.GetCurrentProgressionState() >= 4)
                hitData.m_damage.m_blunt += TrolConfig.ThrowRockBonemassBonus.Value;
            if (BossProgressionManager.GetCurrentProgressionState() >= 6)
                hitData.m_damage.m_blunt += TrolConfig.ThrowRockYagluthBonus.Value;
            if (isTrueForm)
                hitData.m_damage.m_blunt += TrolConfig.ThrowRockTrueFormBonus.Value;

            hitData.SetAttacker(Player.m_localPlayer);
            return hitData;
        }
    }

    /// <summary>
    /// Breaks a thrown log once it first hits something, by dealing chop damage to its own
    /// Destructible.
    /// </summary>
    public class LogImpactBreaker : MonoBehaviour
    {
        private bool broken = false;
        private float armTime = 0f;
        /// <summary>
        /// Arms only 0.2 s after spawn, so contacts right at the throw point do not break the log.
        /// </summary>
        private void Awake() { armTime = Time.time + 0.2f; }
        private void OnCollisionEnter(Collision collision)
        {
            if (broken || Time.time < armTime) return;
            // Set before damaging, so further collisions are ignored even when there is no
            // Destructible.
            broken = true;
            Destructible dest = GetComponent<Destructible>();
            if (dest != null)
            {
                HitData hit = new HitData();
                // The chop damage is large enough that a single hit should destroy the log.
                hit.m_damage.m_chop = 9999f; 
                // Uses the first contact point, or the log's own position when the collision
                // reports none.
                hit.m_point = collision.contacts.Length > 0 ? collision.contacts[0].point : transform.position;
                dest.Damage(hit);
            }
        }
    }
    
    /// <summary>
    /// Patches SEMan.ModifyHealthRegen and changes the regen multiplier passed by reference.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    public static class Trol_SEMan_ModifyHealthRegen_Patch
    {
        // Boosts the local Trol's health regen from progression state 3 on.
        public static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            // With no local player the null-conditional gives null, which never matches, so the
            // bonus is skipped. For example, a bonus of 0.5 multiplies regen by 1.5.
            if (__instance == Player.m_localPlayer?.GetSEMan() && TrolRace.IsTrol() && BossProgressionManager.GetCurrentProgressionState() >= 3)
            {
                regenMultiplier *= (1.0f + TrolConfig.RegenMultiplierBonus.Value);
            }
        }
    }
}
