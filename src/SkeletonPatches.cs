/*
 * Harmony patches that turn the local player into a playable skeleton when SkeletonRace reports
 * that race, and restore vanilla behaviour otherwise. The food-value, stamina, eating and HUD
 * patches take health and stamina from the tier that BossProgressionManager reports, read through
 * SkeletonProgression rules and SkeletonConfig toggles, instead of from food. A message filter
 * mutes text that repeats in short bursts. The visual patch hides the vanilla body mesh and
 * rebinds a cached skeleton mesh onto the player's bones. The Damage patch records the skeleton's
 * hits for the death patch, which credits kills and raises thralls; a lethal hit becomes a
 * resurrection, and listed undead stop treating the skeleton as an enemy.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System;
using UnityEngine;
using HarmonyLib;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RacesOfValheim
{
    public static class SkeletonPatches
    {
        // body-model-prefab warnings already emitted, by prefab name - the visual update runs on
        // every visual refresh, and a prefab missing from the cache would warn on each one.
        private static void WarnMissingModelOnce(string prefabName)
        {
            // HashSet.Add returns false when the name is already present, so each missing prefab
            // name gets exactly one warning for the session, however many visual refreshes reach
            // it.
            if (!warnedMissingModels.Add(prefabName)) return;
            Jotunn.Logger.LogWarning("[Skeleton] Body model prefab '" + prefabName + "' not found - the race has no mesh at this tier. Check the id in SkeletonProgression.");
        }

        private static Mesh skeletonMesh = null;
        private static Material[] skeletonMaterials = null;

        // per-prefab mesh warnings already made, one entry per missing prefab so the bad
        // id is logged once instead of once per visual refresh
        private static readonly HashSet<string> warnedMissingModels = new HashSet<string>();
        // per-skeleton-part bone-name maps already logged, one entry per (mesh, part) so
        // the log stays readable instead of repeating on every refresh
        private static readonly HashSet<string> loggedBoneMaps = new HashSet<string>();

        /// <summary>
        /// Postfix, so the vanilla food sum is computed first and then overwritten for a skeleton
        /// that refuses food; every other player or race keeps the vanilla numbers.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        public static class Player_GetTotalFoodValue_SkeletonHealth_Patch
        {
            public static void Postfix(Player __instance, ref float hp, ref float stamina)
            {
                if (__instance != Player.m_localPlayer || !SkeletonRace.IsSkeleton()) return;
                // When the config lets the skeleton eat, food stays the source of health and
                // stamina and nothing here applies.
                if (SkeletonConfig.EatsMortalFood.Value) return;

                // health and stamina come from the progression tier instead of food
                int state = BossProgressionManager.GetCurrentProgressionState();
                // The vanilla food hp is discarded, not added to. Example: with m_baseHP 25 and a
                // tier bonus of 40, hp becomes 65 whatever sits in the food slots.
                hp = __instance.m_baseHP + SkeletonProgression.GetMaxHealthBonus(state);
                // Stamina is replaced only when fatigue is on; otherwise it keeps the vanilla
                // value, and the UseStamina patch stops it from being spent.
                if (SkeletonConfig.FeelsFatigue.Value)
                    stamina = __instance.m_baseStamina + SkeletonRace.GetStandInStamina(state);
            }
        }

        [HarmonyPatch(typeof(Player), "UseStamina")]
        public static class Player_UseStamina_Patch
        {
            public static bool Prefix(Player __instance)
            {
                // The race checks do not look at __instance, so the local-player test below is
                // what keeps remote players' stamina use running through vanilla.
                if ((SkeletonRace.IsSkeleton() && !SkeletonConfig.FeelsFatigue.Value) ||
                    DraughRace.IsDraugh())
                {
                    if (__instance == Player.m_localPlayer)
                    {
                        // Returning false skips vanilla UseStamina entirely, so nothing is
                        // deducted for any action.
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Prefix that refuses food for two races: the skeleton when EatsMortalFood is off, and the
        /// Aswid unless the item is a blood-refinery meal or the bypass flag is set.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        public static class Player_ConsumeItem_Patch
        {
            public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__instance == Player.m_localPlayer)
                {
                    if (SkeletonRace.IsSkeleton() && !SkeletonConfig.EatsMortalFood.Value)
                    {
                        // Block eating consumables that give food stats
                        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                        {
                            // Only consumables with a health, stamina or eitr food value are
                            // refused; a consumable with all three at zero still reaches vanilla.
                            if (item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0)
                            {
                                __instance.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skeleton_skeletons_do_not_need_eat"));
                                // Setting __result to false before skipping vanilla reports the
                                // item as not consumed to the caller.
                                __result = false;
                                return false;
                            }
                        }
                    }
                    // This branch runs apart from the skeleton branch; while BypassAswidFoodCheck
                    // is set, normal food is not refused here.
                    if (AswidRace.IsAswid() && !AswidRace.BypassAswidFoodCheck)
                    {
                        // Whitelist blood-refinery meals - they're the only food an Aswid may consume
                        if (!AswidBloodRefinery.IsAswidMeal(item) &&
                            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                        {
                            if (item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0)
                            {
                                __instance.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skeleton_mortal_food_disgusts"));
                                __result = false;
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Prefix that rate-limits identical HUD messages while the local player is a skeleton: a
        /// third request for the same text within five seconds starts a long ban on that text.
        /// </summary>
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        public static class MessageHud_ShowMessage_Patch
        {
            /// <summary>
            /// Per exact text, the times it was recently shown; entries older than five seconds are
            /// pruned only when that text is requested again.
            /// </summary>
            private static Dictionary<string, List<float>> messageTimestamps = new Dictionary<string, List<float>>();
            /// <summary>
            /// Per exact text, the Time.time at which its ban began; the entry stays until the text
            /// is next requested after the ban has run out.
            /// </summary>
            private static Dictionary<string, float> messageBans = new Dictionary<string, float>();
            
            public static bool Prefix(MessageHud __instance, MessageHud.MessageType type, string text)
            {
                if (Player.m_localPlayer != null && SkeletonRace.IsSkeleton())
                {
                    if (string.IsNullOrEmpty(text)) return true;
                    // The lowercase copy serves only the resting checks; the rate limit below is
                    // keyed on the text exactly as given, so different capitalisation counts as a
                    // different message.
                    string textLower = text.ToLower();
                    // resting messages must always show
                    if (text == "$se_resting_name" || text == "$se_resting" || textLower.Contains("resting") || textLower.Contains("riposo"))
                    {
                        // Resting texts, as raw tokens or as localized words, skip both the ban
                        // and the counting and are never recorded.
                        return true;
                    }

                    float currentTime = Time.time;
                    
                    // check if the bubble is currently banned
                    if (messageBans.TryGetValue(text, out float banEndTime))
                    {
                        // The stored value is the ban's start time, so this difference is how long
                        // the ban has lasted. Example: banned at 100 and requested at 5000, 4900
                        // is under 14400, so the text stays hidden.
                        if (currentTime - banEndTime < 14400f) // 4 hours
                        {
                            return false; 
                        }
                        else
                        {
                            // After the ban runs out, both the ban entry and the old timestamps
                            // are dropped so the text starts a fresh count.
                            messageBans.Remove(text);
                            if (messageTimestamps.ContainsKey(text)) messageTimestamps[text].Clear();
                        }
                    }

                    // track the last 5 seconds
                    if (!messageTimestamps.ContainsKey(text)) messageTimestamps[text] = new List<float>();
                    // Example: shown at 10 and 12, requested at 16; the entry at 10 is six seconds
                    // old and removed, leaving one, so the message shows.
                    messageTimestamps[text].RemoveAll(t => currentTime - t > 5f);
                    
                    // ban on 3rd occurrence within the window
                    if (messageTimestamps[text].Count >= 2)
                    {
                        // A count of two means the text already showed twice within five seconds,
                        // so this third request is hidden and the ban starts now; hidden requests
                        // are never added to the timestamps.
                        messageBans[text] = currentTime;
                        return false;
                    }
                    
                    // record the shown message
                    messageTimestamps[text].Add(currentTime);
                }
                return true;
            }
        }
        
        /// <summary>
        /// Prefix that silences eating-related messages for an Aswid local player before they reach
        /// the HUD.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Message")]
        public static class Player_Message_Patch
        {
            public static bool Prefix(Player __instance, MessageHud.MessageType type, string msg)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Apart from the vanilla token these are case-insensitive tests, two of
                    // them localized words; eat must stand as a whole word or a simple form of
                    // one, so words that merely contain the letters eat do not match.
                    if (msg == "$msg_eatanother" || Regex.IsMatch(msg, @"\beat(s|en|ing)?\b", RegexOptions.IgnoreCase) || msg.ToLower().Contains("mangiare") || msg.ToLower().Contains("boccone"))
                    {
                        if (AswidRace.IsAswid())
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Prefix that hides the whole food bar for a skeleton that does not eat and restores it
        /// once that no longer holds, such as after a race change.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateFood")]
        public static class Hud_UpdateFood_Patch
        {
            // All possible food-bar elements, named explicitly. A prefix (not postfix)
            // so vanilla can't re-enable them after this runs.
            private static readonly string[] foodElements = {
                "hudroot/healthpanel/foodicon",
                "hudroot/healthpanel/foodicon (1)",
                "hudroot/healthpanel/food0",
                "hudroot/healthpanel/food1",
                "hudroot/healthpanel/food2",
                "hudroot/healthpanel/FoodText",
                "hudroot/healthpanel/Food"
            };

            /// <summary>
            /// Both branches check activeSelf first and call SetActive only on a change, so the
            /// frequent HUD update does not re-toggle objects that are already in the wanted state.
            /// </summary>
            public static bool Prefix(Hud __instance, Player player)
            {
                try
                {
                    // The try path and the catch path use the same three-part test, so an
                    // exception never changes whether vanilla runs.
                    if (player == Player.m_localPlayer && SkeletonRace.IsSkeleton() && !SkeletonConfig.EatsMortalFood.Value)
                    {
                        if (__instance.m_foodBarRoot != null && __instance.m_foodBarRoot.gameObject.activeSelf)
                        {
                            __instance.m_foodBarRoot.gameObject.SetActive(false);
                        }
                        foreach (var path in foodElements)
                        {
                            Transform t = __instance.transform.Find(path);
                            if (t != null && t.gameObject.activeSelf)
                            {
                                t.gameObject.SetActive(false);
                            }
                        }
                        // Skipping vanilla is what keeps the bar hidden, since vanilla UpdateFood
                        // would show the food slots again.
                        return false; // skip vanilla - it would re-enable these
                    }
                    else
                    {
                        // The restore branch handles other players, other races and a skeleton
                        // allowed to eat, turning back on anything an earlier skeleton pass
                        // disabled before vanilla draws the bar.
                        if (__instance.m_foodBarRoot != null && !__instance.m_foodBarRoot.gameObject.activeSelf)
                        {
                            __instance.m_foodBarRoot.gameObject.SetActive(true);
                        }
                        foreach (var path in foodElements)
                        {
                            Transform t = __instance.transform.Find(path);
                            if (t != null && !t.gameObject.activeSelf)
                            {
                                t.gameObject.SetActive(true);
                            }
                        }
                        return true; // let vanilla run
                    }
                }
                catch (Exception)
                {
                    // During scene transitions the Hud elements may be destroyed while this
                    // method still fires, so never let an exception escape from here.
                    if (player == Player.m_localPlayer && SkeletonRace.IsSkeleton() && !SkeletonConfig.EatsMortalFood.Value)
                    {
                        return false; // mortal food hidden for Skeleton - skip vanilla
                    }
                    return true; // let vanilla run
                }
            }
        }

        /// <summary>
        /// Postfix on every visual refresh that switches between the vanilla body and a skeleton
        /// body named after the current model, reusing the built body while that name stays the
        /// same.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        public static class VisEquipment_UpdateVisuals_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (!__instance.m_isPlayer) return;
                Player player = __instance.GetComponent<Player>();
                if (player == null) return;

                // The race is read for this particular player, so remote skeletons render as
                // skeletons too, while BodyModelEnabled turns the swap off for every player.
                if (SkeletonVisuals.GetPlayerRace(player) == "Skeleton" && SkeletonConfig.BodyModelEnabled.Value)
                {
                    if (__instance.m_bodyModel != null)
                    {
                        // The vanilla renderer is disabled rather than destroyed, because its bone
                        // array is still read below to rebind the skeleton parts.
                        __instance.m_bodyModel.enabled = false;

                        int state = SkeletonVisuals.GetProgressionState(player);
                        SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(state);
                        string modelName = SkeletonVisuals.GetModel(player, state);

                        Transform parentTransform = __instance.m_bodyModel.transform.parent;
                        // The child's name carries the model name, which is how a later refresh
                        // tells whether the existing body is still the right one.
                        string myBodyName = "SkeletonBody_" + modelName;

                        // destroy any other skeleton body models so model swaps clean up
                        for (int i = parentTransform.childCount - 1; i >= 0; i--)
                        {
                            // Walking backwards keeps indices valid while children are removed; a
                            // skeleton body for a different model, such as the one from the
                            // previous tier, is destroyed.
                            Transform child = parentTransform.GetChild(i);
                            if (child.name.StartsWith("SkeletonBody") && child.name != myBodyName)
                            {
                                Object.Destroy(child.gameObject);
                            }
                        }

                        // A body built on an earlier refresh is found here and reused, even one
                        // the revert branch only deactivated.
                        Transform bodyModelTransform = parentTransform.Find(myBodyName);

                        if (bodyModelTransform == null)
                        {
                            // When this lookup fails, the vanilla renderer stays disabled and no
                            // replacement is built on this refresh.
                            GameObject skeletonPrefab = PrefabManager.Cache.GetPrefab<GameObject>(modelName);
                            SkeletonVisuals.LogResolvedPrefabOnce("model " + modelName, skeletonPrefab);
                            if (skeletonPrefab == null)
                            {
                                // no silent fallback - a missing model must surface, not hide
                                WarnMissingModelOnce(modelName);
                            }
                            if (skeletonPrefab != null)
                            {
                                // One empty parent beside the vanilla body holds all copied parts,
                                // so a single Find by name locates the whole body later.
                                GameObject newBodyObj = new GameObject(myBodyName);
                                newBodyObj.transform.SetParent(parentTransform, false);

                                // Passing true includes inactive children, so parts disabled in
                                // the prefab are copied as well.
                                SkinnedMeshRenderer[] skms = skeletonPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                                foreach (var skm in skms)
                                {
                                    GameObject smrObj = Object.Instantiate(skm.gameObject, newBodyObj.transform);
                                    smrObj.name = skm.gameObject.name;

                                    SkinnedMeshRenderer newSmr = smrObj.GetComponent<SkinnedMeshRenderer>();

                                    // re-target bones to the player's rig by name
                                    Transform[] playerBones = __instance.m_bodyModel.bones;
                                    // Logging runs before the rebinding, while newSmr.bones still
                                    // points at the prefab bones whose names are being matched.
                                    LogBoneMapping(modelName, newSmr, playerBones);
                                    // SkinnedMeshRenderer.bones returns a copy of its array, so a
                                    // new array is filled and assigned back as a whole to apply
                                    // the change.
                                    Transform[] newBones = new Transform[newSmr.bones.Length];

                                    for (int i = 0; i < newSmr.bones.Length; i++)
                                    {
                                        // Each slot keeps its index, so the mesh's bone weights
                                        // now follow the player's animated rig bone for bone.
                                        newBones[i] = ResolveBone(playerBones, newSmr.bones[i]);
                                    }
                                    newSmr.bones = newBones;

                                    // The root bone is remapped too, otherwise it would still
                                    // reference a transform from the prefab instead of the player
                                    // rig.
                                    if (newSmr.rootBone != null)
                                    {
                                        newSmr.rootBone = ResolveBone(playerBones, newSmr.rootBone);
                                    }
                                }

                                bodyModelTransform = newBodyObj.transform;
                            }
                        }

                        if (bodyModelTransform != null)
                        {
                            bodyModelTransform.gameObject.SetActive(true);
                        }

                        Animator animator = __instance.GetComponentInChildren<Animator>();
                        if (animator != null)
                        {
                            // With the vanilla renderer disabled, AlwaysAnimate keeps the Animator
                            // moving the bones regardless of what is visible, so the rebound parts
                            // follow the animation.
                            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        }

                        // hide vanilla hair/beard so skeletal heads don't show hair
                        HideItemInstances(__instance, "m_hairItemInstance");
                        // Hair and beard are hidden on every refresh, so instances recreated by a
                        // later refresh are hidden again.
                        HideItemInstances(__instance, "m_beardItemInstance");
                        SkeletonVisuals.FitHelmet(player, __instance, SkeletonVisuals.ShowsHelmet(player));

                        // The jaw and laugh components are added once per player object; later
                        // refreshes find them and skip.
                        if (player.GetComponent<SkeletonJawFix>() == null)
                        {
                            player.gameObject.AddComponent<SkeletonJawFix>();
                        }
                        if (player.GetComponent<SkeletonEvilLaugh>() == null)
                        {
                            player.gameObject.AddComponent<SkeletonEvilLaugh>();
                        }
                        SkeletonEyeGlow.Apply(__instance, modelName);
                    }
                }
                else if (__instance.m_bodyModel != null)
                {
                    // revert to vanilla when the race / body toggle is off
                    __instance.m_bodyModel.enabled = true;

                    // Skeleton bodies are only deactivated here, not destroyed, so switching back
                    // reactivates the same object without rebuilding its bone mapping.
                    Transform parentTransform = __instance.m_bodyModel.transform.parent;
                    if (parentTransform != null)
                    {
                        for (int i = 0; i < parentTransform.childCount; i++)
                        {
                            Transform child = parentTransform.GetChild(i);
                            if (child.name.StartsWith("SkeletonBody"))
                            {
                                child.gameObject.SetActive(false);
                            }
                        }
                    }

                    // restore vanilla hair/beard
                    ShowItemInstances(__instance, "m_hairItemInstance");
                    ShowItemInstances(__instance, "m_beardItemInstance");
                    SkeletonVisuals.UnfitHelmet(__instance); // put the helmet back where vanilla fits it
                    SkeletonEyeGlow.Clear(__instance);
                }
            }

            // toggle vanilla hair/beard visibility
            private static void HideItemInstances(VisEquipment visEq, string fieldName)
            {
                SetItemInstanceActive(visEq, fieldName, false);
            }

            private static void ShowItemInstances(VisEquipment visEq, string fieldName)
            {
                SetItemInstanceActive(visEq, fieldName, true);
            }

            /// <summary>
            /// Reads a private VisEquipment field by name; it handles a field that holds either one
            /// GameObject or a list of them, and a field that is not found returns silently.
            /// </summary>
            private static void SetItemInstanceActive(VisEquipment visEq, string fieldName, bool active)
            {
                try
                {
                    FieldInfo f = typeof(VisEquipment).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f == null) return;
                    object val = f.GetValue(visEq);
                    if (val is GameObject go)
                    {
                        // The 'is' pattern lets through a destroyed GameObject, so this second
                        // check, which uses Unity's overloaded equality, is what skips it.
                        if (go != null) go.SetActive(active);
                    }
                    else if (val is List<GameObject> list)
                    {
                        foreach (var obj in list)
                        {
                            if (obj != null) obj.SetActive(active);
                        }
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning($"Failed to set {fieldName} active={active}: {e.Message}");
                }
            }

            // Resolve a source mesh bone to a player bone by name; unmatched bones fall
            // back to the nearest ancestor that matches, and finally to the first bone.
            private static Transform ResolveBone(Transform[] playerBones, Transform sourceBone)
            {
                // A missing source bone maps to the first player bone, treated as the rig root;
                // playerBones must therefore be non-empty.
                if (sourceBone == null) return playerBones[0];

                // exact name match first
                Transform exact = FindBoneByName(playerBones, sourceBone.name);
                if (exact != null) return exact;

                // walk up to the nearest ancestor that maps to a player bone, so unmapped
                // leaf bones follow their parent instead of all collapsing onto the root.
                Transform ancestor = sourceBone.parent;
                // Example: an unmatched jaw bone whose parent is named Head resolves to the
                // player's Head, so the jaw moves with the head instead of the root.
                while (ancestor != null)
                {
                    Transform mapped = FindBoneByName(playerBones, ancestor.name);
                    if (mapped != null) return mapped;
                    ancestor = ancestor.parent;
                }

                return playerBones[0];
            }

            // rig diagnostics, logged once per part: bone count, then every skull-part bone
            // and every bone that fell back to the root, with the rest poses of skull parts
            // on the source and the player rig.
            private static readonly string[] SkullParts = { "jaw", "teeth", "tooth", "tongue", "chin", "mandible" };

            private static void LogBoneMapping(string modelName, SkinnedMeshRenderer smr, Transform[] playerBones)
            {
                // The key joins model and part name, so a part is logged once per model rather
                // than once per refresh.
                if (!loggedBoneMaps.Add(modelName + "/" + smr.name)) return;

                Jotunn.Logger.LogInfo($"[Skeleton] '{modelName}' part '{smr.name}': {smr.bones.Length} bones.");
                foreach (var sb in smr.bones)
                {
                    if (sb == null) continue;
                    string lower = sb.name.ToLower();
                    bool isSkullPart = false;
                    foreach (var key in SkullParts)
                    {
                        // Substring test on the lowercase name, so a bone named Jaw_L or
                        // UpperTeeth counts as a skull part.
                        if (lower.Contains(key)) { isSkullPart = true; break; }
                    }
                    Transform resolved = ResolveBone(playerBones, sb);
                    // A bone counts as a fallback when it resolved to the first player bone
                    // without a name match of its own, even if an ancestor led it there.
                    bool fellBack = resolved == playerBones[0] && FindBoneByName(playerBones, sb.name) == null;
                    // log only the trouble cases: skull bones, or a bone with no rig match
                    if (!isSkullPart && !fellBack) continue;
                    Transform playerMatch = FindBoneByName(playerBones, sb.name);
                    Jotunn.Logger.LogInfo("[Skeleton]   '" + sb.name + "' -> '" + (resolved != null ? resolved.name : "null") + "'"
                        + (fellBack ? " (ROOT FALLBACK)" : "") + (isSkullPart ? " (skull part)" : ""));
                    if (isSkullPart)
                    {
                        Jotunn.Logger.LogInfo($"[Skeleton]     source rest: pos={sb.localPosition:F4} " +
                            $"rot={sb.localRotation.eulerAngles:F2} scale={sb.localScale:F3}");
                        if (playerMatch != null)
                        {
                            Jotunn.Logger.LogInfo($"[Skeleton]     player rest: pos={playerMatch.localPosition:F4} " +
                                $"rot={playerMatch.localRotation.eulerAngles:F2} scale={playerMatch.localScale:F3}");
                        }
                    }
                }
            }

            internal static Transform FindBoneByName(Transform[] bones, string skelBoneName)
            {
                // An exact, case-sensitive match wins before any normalising, so a rig whose names
                // match the player's never reaches the fuzzy pass.
                foreach (var b in bones) if (b != null && b.name == skelBoneName) return b;
                // Example: Skel_Thigh.L becomes thigh.l here, and the table below turns that into
                // leftupleg, which matches a player bone named LeftUpLeg.
                string mapped = skelBoneName.ToLower()
                    .Replace("skeleton_", "")
                    .Replace("skel_", "")
                    .Replace(" skeleton", "");
                // Only these eleven names are translated; any other name keeps its stripped
                // lowercase form and depends on the containment test below.
                if (mapped == "pelvis") mapped = "hips";
                else if (mapped == "clavicle.l") mapped = "leftshoulder";
                else if (mapped == "clavicle.r") mapped = "rightshoulder";
                else if (mapped == "upperarm.l") mapped = "leftarm";
                else if (mapped == "upperarm.r") mapped = "rightarm";
                else if (mapped == "lowerarm.l") mapped = "leftforearm";
                else if (mapped == "lowerarm.r") mapped = "rightforearm";
                else if (mapped == "thigh.l") mapped = "leftupleg";
                else if (mapped == "thigh.r") mapped = "rightupleg";
                else if (mapped == "calf.l") mapped = "leftleg";
                else if (mapped == "calf.r") mapped = "rightleg";
                foreach (var b in bones)
                {
                    if (b != null)
                    {
                        string low = b.name.ToLower();
                        // Containment runs both ways and the first bone in array order wins, with
                        // no preference for an equal name, so a short name such as head can match
                        // a longer player bone name that comes earlier.
                        if (low == mapped || low.Contains(mapped) || mapped.Contains(low)) return b;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Prefix that turns a lethal hit on the local skeleton into a resurrection, gated by a
        /// cooldown status effect, and blocks all damage while the rise is under way.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        public static class Skeleton_ApplyDamage_Patch
        {
            /// <summary>
            /// The cooldown is both checked and added by this stable name hash.
            /// </summary>
            private static readonly int CooldownHash = StringExtensionMethods.GetStableHashCode("SE_SkeletonResurrectCooldown");
            
            public static bool Prefix(Character __instance, HitData hit)
            {
                Player local = Player.m_localPlayer;
                if (local == null || __instance != local) return true;
                // no damage is taken while rising
                if (SkeletonRise.IsRising(local)) return false;
                // The rising check comes before the race test, so immunity holds throughout the
                // rise; a player who is already dead is never resurrected here.
                if (!SkeletonRace.IsSkeleton() || local.IsDead()) return true;
                // lethal protection depends on the current tier's rules
                if (!SkeletonProgression.GetRules(BossProgressionManager.GetCurrentProgressionState()).AutoResurrect) return true;

                // Damage as it will be taken, scaled by the local damage-taken rate
                float received = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
                
                // Trigger resurrection only if the hit would otherwise be lethal
                if (received < local.GetHealth()) return true;
                // Example: health 30 and a hit totalling 40 at rate 1 gives 40, not below 30, so
                // the hit is lethal; if the cooldown effect is active, it goes to vanilla and
                // kills.
                if (local.GetSEMan().HaveStatusEffect(CooldownHash)) return true;

                // Heal to full
                local.Heal(local.GetMaxHealth(), true);
                // This starts the cooldown that the check above reads on the next lethal hit.
                local.GetSEMan().AddStatusEffect(CooldownHash, true, 0, 0f, -1);

                // Spawn visual effect
                GameObject summonFX = PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton_spawn")
                    ?? PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton");
                if (summonFX != null)
                {
                    Object.Instantiate(summonFX, local.transform.position, Quaternion.identity);
                }
                // Begin starts the rising state that makes both this prefix and the Damage patch
                // drop damage to the local player.
                SkeletonRise.Begin(local);

                local.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skeleton_have_been_resurrected_by_dark"));

                // Skipping vanilla means none of this hit is applied, leaving the player at the
                // full health just restored.
                return false; // Nullify the lethal damage
            }
        }

        /// <summary>
        /// Prefix that adds tier bonuses to the skeleton's outgoing hits and records them for kill
        /// credit, and blocks incoming damage while rising.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Character_Damage_Patch
        {
            /// <summary>
            /// One timestamp shared by all targets: a stun on any enemy delays the next automatic
            /// stun on every enemy.
            /// </summary>
            private static float lastStunTime = 0f;
            // when a skeleton's blow lands, remember it so the target's death still counts
            // as the skeleton's kill even without a live attacker on the last hit
            public static readonly Dictionary<ZDOID, float> RecentSkeletonHits = new Dictionary<ZDOID, float>();
            
            public static bool Prefix(Character __instance, HitData hit)
            {
                if (Player.m_localPlayer == null) return true;

                SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());

                // The rising state is immunity
                if (__instance == Player.m_localPlayer && SkeletonRise.IsRising(Player.m_localPlayer)) return false;

                // The player is the attacker (dealing damage)
                Character attacker = hit.GetAttacker();
                if (attacker != null && attacker == Player.m_localPlayer && SkeletonRace.IsSkeleton())
                {
                    // Each hit overwrites the time for this target's ZDOID;
                    // Character_OnDeath_Patch reads and removes these entries.
                    RecentSkeletonHits[__instance.GetZDOID()] = Time.time;
                    // automatic stagger on hit, limited by a cooldown
                    if (rules.AutoStunFirstHit && Time.time - lastStunTime > SkeletonConfig.AutoStunCooldown.Value)
                    {
                        // Example: with a cooldown of 10 and the last stun at 50, a hit at 58
                        // leaves the stagger multiplier alone, while a hit at 61 sets it and moves
                        // lastStunTime to 61.
                        hit.m_staggerMultiplier = SkeletonConfig.AutoStunStaggerMultiplier.Value;
                        lastStunTime = Time.time;
                    }

                    // poison bonus granted by the tier
                    if (rules.PoisonAttacks)
                    {
                        // The bonus is added to the hit itself before vanilla applies it, so it
                        // lands as part of this same blow.
                        hit.m_damage.m_poison += SkeletonConfig.PoisonAttackBonus.Value;
                    }
                    
                    // lifesteal on physical damage, percent from the tier
                    if (rules.LifestealPercent > 0f)
                    {
                        // Only blunt, slash and pierce count, taken as the hit holds them when
                        // this prefix runs; the added poison is not included.
                        float physicalDamage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                        if (physicalDamage > 0)
                        {
                            // Example: 20 slash plus 10 pierce with a LifestealPercent of 0.1
                            // heals 3; the value is used directly as a fraction.
                            float healAmount = physicalDamage * rules.LifestealPercent;
                            Player.m_localPlayer.Heal(healAmount, true);
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Prefix on a character's death that decides whether the local skeleton earned the kill
        /// and, where the tier allows, raises a tame thrall at the body.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static class Character_OnDeath_Patch
        {
            /// <summary>
            /// Raised thralls tracked for the MaxSummons cap; dead or destroyed entries are cleared
            /// only when the next kill is evaluated.
            /// </summary>
            public static List<Character> activeMinions = new List<Character>();
            // How recently the player must have landed a skeleton hit for the death to count
            private const float KillAttributionWindow = 20f;
            // summoned thralls fade after 2 minutes
            private const float SummonLifetimeSeconds = 120f;

            public static void Prefix(Character __instance)
            {
                if (Player.m_localPlayer == null) return;

                if (SkeletonRace.IsSkeleton())
                {
                    // kills can come without a live attacker ref on the last hit, so also
                    // honor recent landed hits.
                    HitData lastHit = HarmonyLib.Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();

                    // Direct credit: the last recorded hit names the local player as its attacker.
                    bool isSkeletonKill = lastHit != null && lastHit.GetAttacker() == Player.m_localPlayer;
                    ZDOID deadId = __instance.GetZDOID();
                    // Fallback credit from the Damage patch's record. Example: last skeleton hit
                    // at 100, death at 115 is within 20 seconds and counts; a death at 125 does
                    // not.
                    if (!isSkeletonKill &&
                        Character_Damage_Patch.RecentSkeletonHits.TryGetValue(deadId, out float lastHitTime) &&
                        Time.time - lastHitTime <= KillAttributionWindow)
                    {
                        isSkeletonKill = true;
                    }
                    Character_Damage_Patch.RecentSkeletonHits.Remove(deadId);
                    
                    // Also drop stale tally entries so the dictionary can't grow unbounded
                    if (Character_Damage_Patch.RecentSkeletonHits.Count > 0)
                    {
                        // Stale keys are collected first and removed afterwards, because removing
                        // from a Dictionary while enumerating it throws.
                        List<ZDOID> stale = new List<ZDOID>();
                        foreach (var kvp in Character_Damage_Patch.RecentSkeletonHits)
                        {
                            if (Time.time - kvp.Value > KillAttributionWindow) stale.Add(kvp.Key);
                        }
                        foreach (var key in stale) Character_Damage_Patch.RecentSkeletonHits.Remove(key);
                    }
                    
                    if (isSkeletonKill)
                    {
                        SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                        if (rules.SummonOnKill && SkeletonRace.SummonOnKillEnabled && !string.IsNullOrEmpty(rules.SummonPrefab))
                        {
                            // Destroyed minions compare equal to null under Unity's equality, so
                            // thralls removed from the world are cleared here too.
                            activeMinions.RemoveAll(m => m == null || m.IsDead());
                            // Example: with MaxSummons 2 and two living thralls nothing is raised;
                            // once one dies, the next kill raises another.
                            if (activeMinions.Count < rules.MaxSummons)
                            {
                                // raise the slain with the summon prefab and its wakeup
                                // animation, then tame it and have it follow the player
                                GameObject summonPrefab = PrefabManager.Cache.GetPrefab<GameObject>(rules.SummonPrefab);
                                if (summonPrefab == null)
                                {
                                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: no '{rules.SummonPrefab}' prefab in the cache; nothing raised from {__instance.m_name}.");
                                    // A missing prefab ends the whole prefix, so nothing is
                                    // spawned or tracked.
                                    return;
                                }
                                GameObject newMinion = Object.Instantiate(summonPrefab, __instance.transform.position, Quaternion.identity);
                                Character minionCharacter = newMinion.GetComponent<Character>();
                                if (minionCharacter == null)
                                {
                                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no Character component; destroying the spawned instance.");
                                    // The instance is destroyed because without a Character it
                                    // could not be tracked in activeMinions.
                                    Object.Destroy(newMinion);
                                    return;
                                }
                                GameObject summonFX = PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton_spawn")
                                    ?? PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton");
                                if (summonFX != null)
                                {
                                    Object.Instantiate(summonFX, newMinion.transform.position, Quaternion.identity);
                                }
                                else
                                {
                                    Jotunn.Logger.LogWarning("[Skeleton] SummonOnKill: neither 'fx_summon_skeleton_spawn' nor 'fx_summon_skeleton' resolved to a prefab; no rise effect played.");
                                }
                                ZSyncAnimation minionAnimation = newMinion.GetComponent<ZSyncAnimation>();
                                if (minionAnimation != null)
                                {
                                    minionAnimation.SetBool("wakeup", true);
                                }
                                else
                                {
                                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no ZSyncAnimation; cannot play the wakeup animation.");
                                }
                                minionCharacter.m_faction = Character.Faction.Players;
                                if (newMinion.GetComponent<BaseAI>() == null)
                                {
                                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no BaseAI; it will stand where it spawned and never follow.");
                                }
                                else
                                {
                                    MonsterAI monsterAI = newMinion.GetComponent<MonsterAI>();
                                    if (monsterAI == null)
                                    {
                                        Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has a BaseAI but no MonsterAI; cannot set a follow target.");
                                    }
                                    else
                                    {
                                        // Taming and following need MonsterAI; a plain BaseAI
                                        // still gets the faction change but no follow target.
                                        monsterAI.MakeTame();
                                        monsterAI.SetFollowTarget(Player.m_localPlayer.gameObject);
                                    }
                                }
                                // thralls fade after a while
                                RaisedThrall thrall = newMinion.GetComponent<RaisedThrall>();
                                if (thrall == null)
                                {
                                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no RaisedThrall; it will never wither on its own.");
                                }
                                else
                                {
                                    thrall.SetExpiry(SummonLifetimeSeconds);
                                }
                                // Added even when AI or thrall components were missing, so such a
                                // thrall still counts against MaxSummons.
                                activeMinions.Add(minionCharacter);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Postfix on the two-character IsEnemy overload that can only clear hostility, never
        /// create it, and only between the local skeleton and the listed undead.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        public static class BaseAI_IsEnemy_Patch
        {
            public static void Postfix(Character a, Character b, ref bool __result)
            {
                if (!FactionsConfig.Hostility) return;
                if (!__result || !SkeletonRace.IsSkeleton() || Player.m_localPlayer == null) return;

                Character local = Player.m_localPlayer;
                Character other = null;

                // Either argument may be the local player; pairs that do not include the local
                // player are left untouched.
                if (a == local) other = b;
                else if (b == local) other = a;

                if (other != null)
                {
                    // undead kin don't treat a living skeleton as an enemy
                    string otherName = other.gameObject.name.Replace("(Clone)", "").ToLower();
                    // Names are compared after removing the (Clone) suffix and lowercasing, so
                    // spawned copies match their prefab; a draugr prefix covers every draugr
                    // variant, while skeleton names must match exactly.
                    if (otherName == "skeleton" || otherName == "skeleton_noarcher" || otherName == "skeleton_poison" ||
                        otherName == "skeleton_meadows" || otherName == "skeleton_meadows_noarcher" ||
                        otherName == "skeleton_swamps" || otherName == "skeleton_swamps_noarcher" ||
                        otherName == "skeleton_mountains" || otherName == "skeleton_mountains_noarcher" ||
                        otherName == "skeleton_deepnorth" || otherName == "skeleton_friendly" ||
                        otherName.StartsWith("draugr") || otherName == "ghost" || otherName == "wraith")
                    {
                        __result = false;
                    }
                }
            }
        }
    }
}
