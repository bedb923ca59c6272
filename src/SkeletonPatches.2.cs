using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Harmony patches that implement the Skeleton race's traits: health bonus,
    /// weapon auto-stun/poison, lifesteal, summon on kill, and auto-resurrect.
    /// </summary>
    public static class SkeletonPatches
    {
        private static Mesh skeletonMesh = null;
        private static Material[] skeletonMaterials = null;

        // ── Body model failure warnings ──────────────────────────────
        // Each body-model problem is reported once per session: a missing model prefab,
        // and the finished bone table once per model part.

        /// <summary>
        /// Logs, once per prefab, that a race's body model prefab did not resolve.
        /// </summary>
        private static void WarnMissingModelOnce(string prefabName)
        {
            if (!warnedMissingModels.Add(prefabName))
                return;

            Jotunn.Logger.LogWarning(
                $"[Skeleton] Body model prefab '{prefabName}' not found - the race has no mesh at this tier. " +
                "Check the id in SkeletonProgression.");
        }

        private static readonly HashSet<string> warnedMissingModels = new HashSet<string>();
        private static readonly HashSet<string> loggedBoneMaps = new HashSet<string>();

        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        public static class Player_GetTotalFoodValue_SkeletonHealth_Patch
        {
            public static void Postfix(Player __instance, ref float hp)
            {
                if (__instance != Player.m_localPlayer || !SkeletonRace.IsSkeleton())
                    return;

                int scourge = BossProgressionManager.GetCurrentProgressionState();
                hp = __instance.m_baseHP + SkeletonProgression.GetMaxHealthBonus(scourge);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        public static class Player_UseStamina_Patch
        {
            public static bool Prefix(Player __instance)
            {
                if ((SkeletonRace.IsSkeleton() || AswidRace.IsAswid() || DraughRace.IsDraugh()) && __instance == Player.m_localPlayer)
                {
                    return false; // block the stamina consumption
                }

                return true;
            }
        }

        // ── Food eating restriction ─────────────
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        public static class Player_ConsumeItem_Patch
        {
            public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__instance != Player.m_localPlayer)
                    return true;

                if (SkeletonRace.IsSkeleton() && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                {
                    // Skeletons refuse anything that carries real food value.
                    if (item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0)
                    {
                        __instance.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skeleton_skeletons_do_not_need_eat"));
                        __result = false;
                        return false; // skip original to prevent eating
                    }
                }

                // Mortal food disgusts the Aswid — anything with real food value is
                // refused, while their own meals go through.
                if (AswidRace.IsAswid() && !AswidRace.BypassAswidFoodCheck
                    && !AswidBloodRefinery.IsAswidMeal(item)
                    && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                {
                    if (item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0)
                    {
                        __instance.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skeleton_mortal_food_disgusts"));
                        __result = false;
                        return false; // skip original to prevent eating
                    }
                }

                return true;
            }
        }

        // ── Message spam guard ───────────────────────────────
        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
        public static class MessageHud_ShowMessage_Patch
        {
            // Tracks how many times the exact same message pops up in a short burst.
            // If a hook enters a spam loop, this mutes the message for a long while.
            private static Dictionary<string, List<float>> messageTimestamps = new Dictionary<string, List<float>>();
            private static Dictionary<string, float>       messageBans       = new Dictionary<string, float>();

            public static bool Prefix(MessageHud __instance, MessageHud.MessageType type, string text)
            {
                if (Player.m_localPlayer != null && SkeletonRace.IsSkeleton())
                {
                    if (string.IsNullOrEmpty(text))
                        return true;

                    string lower = text.ToLower();
                    if (text == "$se_resting_name" || text == "$se_resting" || lower.Contains("resting") || lower.Contains("riposo"))
                        return true; // Allow native resting notification!

                    // ── BAN LIST ──
                    float currentTime = Time.time;
                    if (messageBans.TryGetValue(text, out float banTimestamp))
                    {
                        if (currentTime - banTimestamp < 14400f) // 4 hours ban
                        {
                            return false; // Muted!
                        }
                        else // Ban expired
                        {
                            messageBans.Remove(text);
                            if (messageTimestamps.ContainsKey(text))
                                messageTimestamps[text].Clear();
                        }
                    }

                    if (!messageTimestamps.ContainsKey(text))
                        messageTimestamps[text] = new List<float>();

                    // Clean out timestamps older than 5 seconds
                    messageTimestamps[text].RemoveAll(t => currentTime - t > 5f);

                    // If this message has already triggered 2 times in 5 seconds, it is a spam loop!
                    if (messageTimestamps[text].Count >= 2)
                    {
                        messageBans[text] = currentTime;
                        return false;
                    }

                    messageTimestamps[text].Add(currentTime);
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        public static class Player_Message_Patch
        {
            public static bool Prefix(Player __instance, MessageHud.MessageType type, string msg)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Suppress vanilla eating popups for the Aswid
                    if (msg == "$msg_eatanother" || System.Text.RegularExpressions.Regex.IsMatch(msg, @"\beat\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || msg.ToLower().Contains("mangiare") || msg.ToLower().Contains("boccone"))
                    {
                        if (AswidRace.IsAswid())
                        {
                            return false; // Suppress!
                        }
                    }
                }
                return true; // Run original method if not suppressed
            }
        }

        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateFood))]
        public static class Hud_UpdateFood_Patch
        {
            private static readonly string[] foodElements =
            {
                "hudroot/healthpanel/foodicon",
                "hudroot/healthpanel/foodicon (1)",
                "hudroot/healthpanel/food0",
                "hudroot/healthpanel/food1",
                "hudroot/healthpanel/food2",
                "hudroot/healthpanel/FoodText",
                "hudroot/healthpanel/Food"
            };

            public static bool Prefix(Hud __instance, Player player)
            {
                try
                {
                    if (player == Player.m_localPlayer && SkeletonRace.IsSkeleton())
                    {
                        // Completely hide the native food bar root
                        if (__instance.m_foodBarRoot != null && __instance.m_foodBarRoot.gameObject.activeSelf)
                        {
                            __instance.m_foodBarRoot.gameObject.SetActive(false);
                        }

                        // Completely hide the native food gauges and labels
                        foreach (string path in foodElements)
                        {
                            var elem = __instance.transform.Find(path);
                            if (elem != null && elem.gameObject.activeSelf)
                            {
                                elem.gameObject.SetActive(false);
                            }
                        }

                        return false; // skip original method
                    }

                    // Restore food bar root if it was disabled by our patch for this player or others
                    if (__instance.m_foodBarRoot != null && !__instance.m_foodBarRoot.gameObject.activeSelf)
                    {
                        __instance.m_foodBarRoot.gameObject.SetActive(true);
                    }

                    // Restore native food gauges and labels
                    foreach (string path in foodElements)
                    {
                        var elem = __instance.transform.Find(path);
                        if (elem != null && !elem.gameObject.activeSelf)
                        {
                            elem.gameObject.SetActive(true);
                        }
                    }

                    return true; // Run original method for other races!
                }
                catch (System.Exception)
                {
                    // Failsafe! If anything here throws, skip the original for a skeleton
                    // local player and let it run for everyone else.
                    if (player == Player.m_localPlayer && SkeletonRace.IsSkeleton())
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        // ── Transparent head removal & skeleton body model ──
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
        public static class VisEquipment_UpdateVisuals_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (!__instance.m_isPlayer) return;

                Player p = __instance.GetComponent<Player>();
                if (p == null) return;

                if (SkeletonVisuals.GetPlayerRace(p) == "Skeleton" && SkeletonConfig.BodyModelEnabled.Value)
                {
                    if (__instance.m_bodyModel != null)
                    {
                        __instance.m_bodyModel.enabled = false;

                        int state = SkeletonVisuals.GetProgressionState(p);
                        SkeletonProgression.GetRules(state);

                        // Resolve the model for this state; it is re-rigged onto the
                        // player's own skeleton below.
                        string targetModelName = SkeletonVisuals.GetModel(p, state);
                        string targetPartName = "SkeletonBody_" + targetModelName;

                        // Remove old models if pose changed
                        Transform parentTransform = __instance.m_bodyModel.transform.parent;
                        for (int i = parentTransform.childCount - 1; i >= 0; i--)
                        {
                            Transform child = parentTransform.GetChild(i);
                            if (child.name.StartsWith("SkeletonBody") && child.name != targetPartName)
                            {
                                UnityEngine.Object.Destroy(child.gameObject);
                            }
                        }

                        Transform skelModel = parentTransform.Find(targetPartName);
                        if (skelModel == null)
                        {
                            GameObject skelPrefab = PrefabManager.Cache.GetPrefab<GameObject>(targetModelName);
                            SkeletonVisuals.LogResolvedPrefabOnce("model " + targetModelName, skelPrefab);
                            if (skelPrefab == null)
                                WarnMissingModelOnce(targetModelName);
                            if (skelPrefab != null)
                            {
                                GameObject skelPart = new GameObject(targetPartName);
                                skelPart.transform.SetParent(parentTransform, false);

                                // Copy all SkinnedMeshRenderers from the prefab
                                SkinnedMeshRenderer[] smrs = skelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                                foreach (var smr in smrs)
                                {
                                    GameObject bodyObj = UnityEngine.Object.Instantiate(smr.gameObject, skelPart.transform);
                                    bodyObj.name = smr.gameObject.name;
                                    SkinnedMeshRenderer bodySmr = bodyObj.GetComponent<SkinnedMeshRenderer>();

                                    Transform[] playerBones = __instance.m_bodyModel.bones;

                                    // One-time bone diagnostics per model part.
                                    LogBoneMapping(targetModelName, bodySmr, playerBones);

                                    // Map bones dynamically by name lookup to handle prefabs with bone arrays
                                    // of different lengths and orders
                                    Transform[] newBones = new Transform[bodySmr.bones.Length];
                                    for (int i = 0; i < bodySmr.bones.Length; i++)
                                    {
                                        newBones[i] = ResolveBone(playerBones, bodySmr.bones[i]);
                                    }
                                    bodySmr.bones = newBones;

                                    // Set rootBone
                                    if (bodySmr.rootBone != null)
                                    {
                                        bodySmr.rootBone = ResolveBone(playerBones, bodySmr.rootBone);
                                    }
                                }
                                skelModel = skelPart.transform;
                            }
                        }

                        if (skelModel != null)
                        {
                            skelModel.gameObject.SetActive(true);
                        }

                        // Force animator to always update so body bones are always driven, even with hair items on head
                        Animator anim = __instance.GetComponentInChildren<Animator>();
                        if (anim != null)
                        {
                            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        }

                        // ── Head: helmet, hair and beard OFF ──
                        HideItemInstances(__instance, "m_hairItemInstance");
                        HideItemInstances(__instance, "m_beardItemInstance");
                        SetHelmetVisible(__instance, false);

                        // Add jaw fix component
                        SkeletonJawFix jawFix = p.GetComponent<SkeletonJawFix>();
                        if (jawFix == null)
                        {
                            p.gameObject.AddComponent<SkeletonJawFix>();
                        }

                        // Idle vocalization
                        SkeletonEvilLaugh idleSound = p.GetComponent<SkeletonEvilLaugh>();
                        if (idleSound == null)
                        {
                            idleSound = p.gameObject.AddComponent<SkeletonEvilLaugh>();
                        }

                        // Eye glow for this model
                        SkeletonEyeGlow.Apply(__instance, targetModelName);
                    }
                }
                else
                {
                    if (__instance.m_bodyModel != null)
                    {
                        // The skeleton branch disables the vanilla human model,
                        // so re-enable it for every other race.
                        __instance.m_bodyModel.enabled = true;
                        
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
                        
                        // Restore hair, beard, and helmet for mortal races
                        ShowItemInstances(__instance, "m_hairItemInstance");
                        ShowItemInstances(__instance, "m_beardItemInstance");
                        SetHelmetVisible(__instance, true);
                        SkeletonEyeGlow.Clear(__instance);
                    }
                }
            }

            private static void SetHelmetVisible(VisEquipment visEq, bool visible)
            {
                // Apply the flag directly to the helmet piece.
                SkeletonVisuals.SetEquipmentPieceHidden(
                    Traverse.Create(visEq).Field<GameObject>("m_helmetItemInstance").Value, !visible);
            }

            private static void HideItemInstances(VisEquipment visEq, string fieldName)
            {
                SetItemInstanceActive(visEq, fieldName, false);
            }

            private static void ShowItemInstances(VisEquipment visEq, string fieldName)
            {
                SetItemInstanceActive(visEq, fieldName, true);
            }

            private static void SetItemInstanceActive(VisEquipment visEq, string fieldName, bool active)
            {
                try
                {
                    FieldInfo field = typeof(VisEquipment).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field == null) return;

                    object value = field.GetValue(visEq);
                    
                    // Type A: GameObject
                    if (value is GameObject go)
                    {
                        if (go != null)
                        {
                            go.SetActive(active);
                        }
                    }
                    // Type B: List<GameObject>
                    else if (value is System.Collections.Generic.List<GameObject> list)
                    {
                        foreach (var item in list)
                        {
                            if (item != null)
                            {
                                item.SetActive(active);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning($"Failed to set {fieldName} active={active}: {ex.Message}");
                }
            }

            // Map a source skeleton bone to the player's rig by name, walking up
            // the hierarchy until something matches; root is the last resort.
            private static Transform ResolveBone(Transform[] playerBones, Transform sourceBone)
            {
                if (sourceBone == null) return playerBones[0];

                Transform exact = FindBoneByName(playerBones, sourceBone.name);
                if (exact != null) return exact;

                for (Transform p = sourceBone.parent; p != null; p = p.parent)
                {
                    Transform match = FindBoneByName(playerBones, p.name);
                    if (match != null) return match;
                }

                return playerBones[0];
            }

            // Bone-name fragments that mark head parts; LogBoneMapping logs
            // their rest transforms in detail.
            private static readonly string[] SkullParts = new[]
            {
                "jaw", "teeth", "tooth", "tongue", "chin", "mandible"
            };

            private static void LogBoneMapping(string modelName, SkinnedMeshRenderer smr, Transform[] playerBones)
            {
                if (!loggedBoneMaps.Add(modelName + "/" + smr.name))
                    return; // already logged this session

                Jotunn.Logger.LogInfo(
                    $"[Skeleton] '{modelName}' part '{smr.name}': {smr.bones.Length} bones.");

                // Flag bones that fall back to the root, and log skull-part bones
                // with their rest transforms.
                foreach (Transform bone in smr.bones)
                {
                    if (bone == null) continue;
                    string source = bone.name.ToLower();
                    bool isSkullPart = false;
                    foreach (string part in SkullParts)
                    {
                        if (source.Contains(part)) { isSkullPart = true; break; }
                    }

                    Transform resolved = ResolveBone(playerBones, bone);
                    bool fallback = resolved == playerBones[0]
                        && FindBoneByName(playerBones, bone.name) == null;

                    if (isSkullPart || fallback)
                    {
                        Transform respadMatch = FindBoneByName(playerBones, bone.name);
                        Jotunn.Logger.LogInfo(
                            $"[Skeleton]   '{bone.name}' -> '{(resolved != null ? resolved.name : "null")}'" +
                            (fallback ? " (ROOT FALLBACK)" : "") +
                            (isSkullPart ? " (skull part)" : ""));

                        if (isSkullPart)
                        {
                            Jotunn.Logger.LogInfo(
                                $"[Skeleton]     source rest: pos={bone.localPosition:F4} " +
                                $"rot={bone.localRotation.eulerAngles:F2} scale={bone.localScale:F3}");
                            if (respadMatch != null)
                                Jotunn.Logger.LogInfo(
                                    $"[Skeleton]     player rest: pos={respadMatch.localPosition:F4} " +
                                    $"rot={respadMatch.localRotation.eulerAngles:F2} scale={respadMatch.localScale:F3}");
                        }
                    }
                }
            }

            internal static Transform FindBoneByName(Transform[] bones, string skelBoneName)
            {
                // Exact name matches come first, so a fuzzy match never takes
                // a bone that has an exact counterpart.
                foreach (Transform bone in bones)
                    if (bone != null && bone.name == skelBoneName)
                        return bone;

                string stripped = skelBoneName.ToLower()
                    .Replace("skeleton_", "")
                    .Replace("skel_", "")
                    .Replace(" skeleton", "");

                if (stripped == "pelvis") stripped = "hips";
                if (stripped == "clavicle.l") stripped = "leftshoulder";
                if (stripped == "clavicle.r") stripped = "rightshoulder";
                if (stripped == "upperarm.l") stripped = "leftarm";
                if (stripped == "upperarm.r") stripped = "rightarm";
                if (stripped == "lowerarm.l") stripped = "leftforearm";
                if (stripped == "lowerarm.r") stripped = "rightforearm";
                if (stripped == "thigh.l") stripped = "leftupleg";
                if (stripped == "thigh.r") stripped = "rightupleg";
                if (stripped == "calf.l") stripped = "leftleg";
                if (stripped == "calf.r") stripped = "rightleg";

                foreach (var bone in bones)
                {
                    if (bone == null) continue;
                    string boneName = bone.name.ToLower();

                    if (boneName == stripped || boneName.Contains(stripped) || stripped.Contains(boneName))
                    {
                        return bone;
                    }
                }

                return null;
            }
        }

        // ── Auto-resurrect, auto-stun first hit, poison & lifesteal ──
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        public static class Character_Damage_Patch
        {
            private static float lastStunTime = 0;

            // Attribution window for kills credited to this race's hits (the
            // summon-on-kill effect checks who put the victim down).
            public static readonly Dictionary<ZDOID, float> RecentSkeletonHits
                = new Dictionary<ZDOID, float>();

            public static bool Prefix(Character __instance, HitData hit)
            {
                if (Player.m_localPlayer == null)
                    return true;

                SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());

                // While rising the local player takes no damage.
                if (__instance == Player.m_localPlayer && SkeletonRise.IsRising(Player.m_localPlayer))
                    return false;

                // DEATH → WAKE UP CYCLE (all scourges)

                // Player Death Interception / Auto-resurrection
                if (__instance == Player.m_localPlayer && SkeletonRace.IsSkeleton() 
                    && rules.AutoResurrect
                    && hit.GetTotalDamage() >= __instance.GetHealth()
                    && !Player.m_localPlayer.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_SkeletonResurrectCooldown")))
                {
                    Player.m_localPlayer.Heal(Player.m_localPlayer.GetMaxHealth(), true);
                    Player.m_localPlayer.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode("SE_SkeletonResurrectCooldown"), true, 0, 0, -1);

                    // Play spawn particles
                    GameObject resPfx = PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton_spawn") ?? PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton");
                    if (resPfx != null)
                    {
                        UnityEngine.Object.Instantiate(resPfx, Player.m_localPlayer.transform.position, Quaternion.identity);
                    }

                    // Heal to full, then rise animation
                    SkeletonRise.Begin(Player.m_localPlayer);

                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skeleton_have_been_resurrected_by_dark"));
                    return false; // skip die
                }

                Character attacker = hit.GetAttacker();
                if (attacker != null && attacker == Player.m_localPlayer && SkeletonRace.IsSkeleton())
                {
                    // Track hits by this race for the summon-on-kill attribution.
                    RecentSkeletonHits[__instance.GetZDOID()] = Time.time;

                    // Auto-stun first hit
                    if (rules.AutoStunFirstHit && (Time.time - lastStunTime > SkeletonConfig.AutoStunCooldown.Value))
                    {
                        hit.m_staggerMultiplier = SkeletonConfig.AutoStunStaggerMultiplier.Value;
                        lastStunTime = Time.time;
                    }

                    // Poison attacks
                    if (rules.PoisonAttacks)
                    {
                        hit.m_damage.m_poison += SkeletonConfig.PoisonAttackBonus.Value;
                    }

                    if (rules.LifestealPercent > 0)
                    {
                        float totalDamage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                        if (totalDamage > 0)
                        {
                            float healAmount = totalDamage * rules.LifestealPercent;
                            Player.m_localPlayer.Heal(healAmount, true);
                        }
                    }
                }

                return true;
            }
        }

        // ── Skeleton summon on kill ───────────────────────
        // When a skeleton whose rules allow it kills something, the rules'
        // summon prefab is spawned at the victim's position, woken
        // (ZSyncAnimation "wakeup"), sided with the players and set to follow
        // the summoner. The live count is capped by the rules.
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        public static class Character_OnDeath_Patch
        {
            public static List<Character> activeMinions = new List<Character>();

            // Hits older than this no longer credit the kill to the player.
            private const float KillAttributionWindow = 20f;

            // Lifetime handed to the summon's RaisedThrall.
            private const float SummonLifetimeSeconds = 120f;

            public static void Prefix(Character __instance)
            {
                if (Player.m_localPlayer == null || !SkeletonRace.IsSkeleton())
                    return;

                // Two attribution paths: (a) the killing blow was the player's
                // (m_lastHit), or (b) the player damaged the victim within the window.
                HitData lastHit = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
                bool byPlayer = lastHit != null && lastHit.GetAttacker() == Player.m_localPlayer;

                ZDOID victimZdo = __instance.GetZDOID();
                if (!byPlayer && Character_Damage_Patch.RecentSkeletonHits.TryGetValue(victimZdo, out float hitAt)
                    && (Time.time - hitAt) <= KillAttributionWindow)
                    byPlayer = true;
                Character_Damage_Patch.RecentSkeletonHits.Remove(victimZdo);

                // Prune stale entries so the table can't grow without bound.
                if (Character_Damage_Patch.RecentSkeletonHits.Count > 0)
                {
                    var stale = new List<ZDOID>();

                    foreach (var kv in Character_Damage_Patch.RecentSkeletonHits)
                    {
                        if ((Time.time - kv.Value) > KillAttributionWindow)
                            stale.Add(kv.Key);
                    }

                    foreach (var k in stale)
                        Character_Damage_Patch.RecentSkeletonHits.Remove(k);
                }

                if (!byPlayer)
                    return;

                SkeletonProgression.SkeletonRules rules = SkeletonProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                if (!rules.SummonOnKill || string.IsNullOrEmpty(rules.SummonPrefab))
                    return;

                // Prune dead/freed minions and cap the live count.
                activeMinions.RemoveAll(m => m == null || m.IsDead());
                if (activeMinions.Count >= rules.MaxSummons)
                    return;

                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(rules.SummonPrefab);
                if (prefab == null)
                {
                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: no '{rules.SummonPrefab}' prefab in the cache; nothing raised from {__instance.m_name}.");
                    return;
                }

                GameObject minion = UnityEngine.Object.Instantiate(prefab, __instance.transform.position, Quaternion.identity);

                Character minionChar = minion.GetComponent<Character>();
                if (minionChar == null)
                {
                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no Character component; destroying the spawned instance.");
                    UnityEngine.Object.Destroy(minion);
                    return;
                }

                // Rise effect, falling back to the bare effect name.
                GameObject spawnPfx = PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton_spawn")
                                   ?? PrefabManager.Cache.GetPrefab<GameObject>("fx_summon_skeleton");
                if (spawnPfx != null)
                    UnityEngine.Object.Instantiate(spawnPfx, minion.transform.position, Quaternion.identity);
                else
                    Jotunn.Logger.LogWarning("[Skeleton] SummonOnKill: neither 'fx_summon_skeleton_spawn' nor 'fx_summon_skeleton' resolved to a prefab; no rise effect played.");

                // Trigger the prefab's own wakeup animation.
                ZSyncAnimation zsa = minion.GetComponent<ZSyncAnimation>();
                if (zsa != null)
                    zsa.SetBool("wakeup", true);
                else
                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no ZSyncAnimation; cannot play the wakeup animation.");

                // Side it with the players.
                minionChar.m_faction = Character.Faction.Players;

                // Hunt alongside the player.
                BaseAI minionAI = minion.GetComponent<BaseAI>();
                if (minionAI == null)
                {
                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no BaseAI; it will stand where it spawned and never follow.");
                }
                else
                {
                    MonsterAI monsterAI = minion.GetComponent<MonsterAI>();
                    if (monsterAI == null)
                    {
                        Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has a BaseAI but no MonsterAI; cannot set a follow target.");
                    }
                    else
                    {
                        monsterAI.MakeTame();
                        monsterAI.SetFollowTarget(Player.m_localPlayer.gameObject);
                    }
                }

                // Temporary life: the prefab's RaisedThrall withers it after the lifetime.
                RaisedThrall thrall = minion.GetComponent<RaisedThrall>();
                if (thrall == null)
                {
                    Jotunn.Logger.LogWarning($"[Skeleton] SummonOnKill: '{rules.SummonPrefab}' has no RaisedThrall; it will never wither on its own.");
                }
                else
                {
                    thrall.SetExpiry(SummonLifetimeSeconds);
                }

                activeMinions.Add(minionChar);
            }
        }

        // ------------------
        // Skeletal Guard Allied
        // ------------------
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new System.Type[] { typeof(Character), typeof(Character) })]
        public static class BaseAI_IsEnemy_Patch
        {
            // Hostile by default — vanilla draugr/skeletons see skeleton players
            // as enemies. Only the "Factions" config opts into allied skeletons.
            public static void Postfix(Character a, Character b, ref bool __result)
            {
                if (!FactionsConfig.Hostility)
                    return; // original vanilla evaluation stands
                if (!__result || !SkeletonRace.IsSkeleton() || Player.m_localPlayer == null)
                    return;

                Character player = Player.m_localPlayer;
                Character skeleton = null;

                if (a == player) skeleton = b;
                else if (b == player) skeleton = a;

                if (skeleton != null)
                {
                    string name = skeleton.gameObject.name.Replace("(Clone)", "").ToLower();
                    if (name == "skeleton" || name == "skeleton_noarcher" || name == "skeleton_poison" || name == "skeleton_friendly" || name.StartsWith("draugr") || name == "ghost" || name == "wraith")
                    {
                        __result = false;
                    }
                }
            }
        }
    }
}
