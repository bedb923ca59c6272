/*
 * Changes how the local player looks and plays when their custom data marks them as Furling, and
 * leaves other players and creatures unchanged. The race check comes from FurlingRace.IsFurling,
 * and most bonuses also wait for an integer progression state from BossProgressionManager, at
 * thresholds from 2 to 8. The head trophy, skin and hair changes read the race from the player's
 * ZDO instead, so remote players look right too. The static IsMining flag is the only shared
 * state: three damage prefixes raise it, and DropTable.GetDropList reads it while the original
 * damage call runs. Two more patches apply to every race: one rescales items attached to the
 * player's bones, and one moves inventory items that lie outside the grid before the grid is
 * drawn.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Jotunn.Managers;
using System;
using System.Linq;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;

namespace RacesOfValheim
{
    /// <summary>
    /// Holds the Harmony patch classes as nested static types and the state they share; Harmony
    /// finds each nested class by its HarmonyPatch attribute.
    /// </summary>
    public static class FurlingPatches
    {
        /// <summary>
        /// Matched exactly and case-sensitively against a creature's object name after "(Clone)" is
        /// removed, so "Goblin(Clone)" matches but a lower-case "goblin" would not.
        /// </summary>
        private static readonly HashSet<string> FurlingFriends = new HashSet<string>
        {
            "Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman", "Lox", "Deathsquito", "Troll"
        };

        /// <summary>
        /// True only while a patched rock or destructible is taking damage from a Furling local
        /// player, between that patch's prefix and postfix.
        /// </summary>
        public static bool IsMining = false;

        [HarmonyPatch(typeof(Player), "Update")]
        public static class Furling_PlayerUpdate_Patch
        {
            /// <summary>
            /// Runs after every Player.Update but returns at once for anyone but the local player,
            /// so only the local visual is ever rescaled.
            /// </summary>
            public static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                if (FurlingRace.IsFurling())
                {
                    // m_visual is not public, so it is read through Traverse reflection each
                    // frame. Unity's Vector3 inequality is approximate, so the scale is written
                    // only when it really differs and is not rewritten every frame.
                    GameObject visual = Traverse.Create(__instance).Field("m_visual").GetValue<GameObject>();
                    if (visual != null && visual.transform.localScale != new Vector3(0.81f, 0.81f, 0.81f))
                    {
                        visual.transform.localScale = new Vector3(0.81f, 0.81f, 0.81f);
                    }
                }
                else
                {
                    GameObject visual = Traverse.Create(__instance).Field("m_visual").GetValue<GameObject>();
                    // Reverts only when the scale still equals the Furling value, so a scale some
                    // other code set is left alone when the player is not Furling.
                    if (visual != null && visual.transform.localScale == new Vector3(0.81f, 0.81f, 0.81f))
                    {
                        visual.transform.localScale = Vector3.one;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        public static class Furling_GetRunSpeedFactor_Patch
        {
            /// <summary>
            /// Multiplies whatever factor the original and earlier patches produced by one plus
            /// FurlingConfig.RunSpeedBonus: at the default 0.1, 1.0 becomes 1.1 and 1.2 becomes 1.32.
            /// </summary>
            public static void Postfix(Character __instance, ref float __result)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                if (!FurlingRace.IsFurling())
                {
                    return;
                }

                __result *= 1f + FurlingConfig.RunSpeedBonus.Value;

            }
        }

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
        public static class Furling_BaseAI_IsEnemy_Patch
        {
            // Can only turn an enemy verdict into a non-enemy one and never the reverse. It does
            // nothing unless FactionsConfig.Hostility is set, the original said "enemy" and the
            // local player is Furling.
            public static void Postfix(Character a, Character b, ref bool __result)
            {
                if (!FactionsConfig.Hostility)
                {
                    return;
                }

                if (!__result || !FurlingRace.IsFurling() || Player.m_localPlayer == null)
                {
                    return;
                }

                Character player = Player.m_localPlayer;
                Character other = null;

                // Handles the local player being either argument; pairs that do not involve the
                // local player keep the original result.
                if (a == player)
                {
                    other = b;
                }
                else if (b == player)
                {
                    other = a;
                }

                if (other == null)
                {
                    return;
                }

                // Example: "GoblinBrute(Clone)" becomes "GoblinBrute", which is in the set, so the
                // local Furling and that creature are no longer enemies.
                string otherName = other.gameObject.name.Replace("(Clone)", "").Trim();
                if (FurlingFriends.Contains(otherName))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        public static class Furling_VisEquipment_UpdateVisuals_Patch
        {
            /// <summary>
            /// Prefers the ZDO string "RacesOfValheim_Race" whenever the player has a valid
            /// ZNetView, so networked players resolve the same way on every client; that lookup
            /// returns "Human" when the key is absent, even if m_customData has a race. The custom
            /// data is read only when there is no valid view, and "Human" is the default for
            /// anything else. IsFurling, by contrast, reads only the local player's custom data.
            /// </summary>
            public static string GetPlayerRace(VisEquipment visEq)
            {
                Player player = visEq.GetComponent<Player>();
                if (player != null)
                {
                    ZNetView nview = player.GetComponent<ZNetView>();
                    if ((UnityEngine.Object)nview != (UnityEngine.Object)null && nview.IsValid())
                    {
                        return nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
                    }
                    string race;
                    if (player.m_customData != null && player.m_customData.TryGetValue("Race", out race))
                    {
                        return race;
                    }
                }
                return "Human";
            }

            /// <summary>
            /// Runs after every visual refresh, so the trophy head, hair and beard visibility are
            /// reapplied each time the game rebuilds equipment visuals.
            /// </summary>
            public static void Postfix(VisEquipment __instance)
            {
                if (!__instance.m_isPlayer)
                {
                    return;
                }

                string race = GetPlayerRace(__instance);

                if (race == "Furling")
                {
                    if (__instance.m_bodyModel != null)
                    {
                        __instance.m_bodyModel.enabled = true;
                        // The trophy hangs off the head bone so it follows head animation; with no
                        // head bone found, the trophy step is skipped but hair and beard are still
                        // handled.
                        Transform headBone = FindBoneByName(__instance.m_bodyModel.bones, "Head");
                        if (headBone != null)
                        {
                            // The fixed child name lets later refreshes reuse the first trophy
                            // instead of stacking a new one on each refresh.
                            Transform existingTrophy = headBone.Find("FurlingHead_Trophy");
                            if (existingTrophy == null)
                            {
                                var prefab = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyGoblin")?.gameObject;
                                if (prefab != null)
                                {
                                    // Deactivating the prefab before Instantiate makes the clone
                                    // start inactive, so Unity runs none of its components' Awake
                                    // or OnEnable before they are stripped below; the prefab's own
                                    // active state is then put back.
                                    bool wasActive = prefab.activeSelf;
                                    prefab.SetActive(false);
                                    GameObject trophyInstance = GameObject.Instantiate(prefab, headBone, false);
                                    prefab.SetActive(wasActive);
                                    trophyInstance.name = "FurlingHead_Trophy";

                                    // Every script, the Rigidbody and all colliders are removed,
                                    // so the copy is only a visual and cannot be picked up,
                                    // collide or fall under physics.
                                    foreach (var comp in trophyInstance.GetComponentsInChildren<MonoBehaviour>())
                                    {
                                        GameObject.DestroyImmediate(comp);
                                    }
                                    if (trophyInstance.GetComponent<Rigidbody>() != null) GameObject.DestroyImmediate(trophyInstance.GetComponent<Rigidbody>());
                                    foreach (var col in trophyInstance.GetComponentsInChildren<Collider>()) GameObject.DestroyImmediate(col);

                                    // Activated only after stripping. Position, rotation and scale
                                    // are fixed offsets relative to the head bone.
                                    trophyInstance.SetActive(true);
                                    trophyInstance.transform.localPosition = new Vector3(0.0005f, 0.0015f, 0f);
                                    trophyInstance.transform.localRotation = Quaternion.Euler(-90f, 0f, 90f);
                                    trophyInstance.transform.localScale = new Vector3(0.005832f, 0.005832f, 0.005832f);

                                    // Reading Renderer.material gives each renderer its own
                                    // material instance, so swapping the shader does not touch the
                                    // shared trophy material; if the shader is not found, the
                                    // original shader stays.
                                    Renderer[] rends = trophyInstance.GetComponentsInChildren<Renderer>();
                                    foreach (var r in rends)
                                    {
                                        if (r.material != null)
                                        {
                                            Shader creatureShader = Shader.Find("Custom/Creature");
                                            if (creatureShader != null)
                                            {
                                                r.material.shader = creatureShader;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A trophy hidden by the non-Furling branch is re-enabled rather
                                // than rebuilt.
                                existingTrophy.gameObject.SetActive(true);
                            }
                            
                        }
                        // Hair is hidden only for model index 0; for index 1 it stays visible and
                        // UpdateColors tints it. Both the single and list field names are tried,
                        // and HideItem ignores whichever does not exist.
                        if (Traverse.Create(__instance).Field<int>("m_modelIndex").Value == 0)
                        {
                            HideItem(__instance, "m_hairItemInstance");
                            HideItem(__instance, "m_hairItemInstances");
                        }
                        HideItem(__instance, "m_beardItemInstance");
                        HideItem(__instance, "m_beardItemInstances");
                        // The helmet is forced visible for Furling players after the hair and
                        // beard have been hidden.
                        ShowItem(__instance, "m_helmetItemInstance");
                    }
                }
                else
                {
                    if (__instance.m_bodyModel != null)
                    {
                        // Body rendering is re-enabled on both branches.
                        __instance.m_bodyModel.enabled = true;
                        Transform headBone = FindBoneByName(__instance.m_bodyModel.bones, "Head");
                        if (headBone != null)
                        {
                            Transform existingTrophy = headBone.Find("FurlingHead_Trophy");
                            // The trophy is hidden rather than destroyed, so switching back to
                            // Furling only needs SetActive(true).
                            if (existingTrophy != null)
                            {
                                existingTrophy.gameObject.SetActive(false);
                            }
                            
                            Transform neckCap = headBone.Find("FulingNeckCap");
                            if (neckCap != null)
                            {
                                // A child named "FulingNeckCap" is destroyed whenever it is
                                // present on a non-Furling player.
                                GameObject.Destroy(neckCap.gameObject);
                            }
                        }
                        
                        ShowItem(__instance, "m_hairItemInstance");
                        ShowItem(__instance, "m_beardItemInstance");
                        ShowItem(__instance, "m_hairItemInstances");
                        ShowItem(__instance, "m_beardItemInstances");
                    }
                }
            }

            /// <summary>
            /// Reads a non-public instance field by name and hides either a single GameObject or
            /// every entry of a List&lt;GameObject&gt;. A missing field, a field of any other type,
            /// or any exception does nothing.
            /// </summary>
            private static void HideItem(VisEquipment visEq, string fieldName)
            {
                try
                {
                    var field = typeof(VisEquipment).GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (field != null)
                    {
                        object instance = field.GetValue(visEq);
                        if (instance is GameObject go)
                        {
                            // The pattern match passes a destroyed Unity object, so Unity's
                            // overloaded null check is still needed before calling SetActive.
                            if (go != null)
                            {
                                go.SetActive(false);
                            }
                        }
                        else if (instance is List<GameObject> list)
                        {
                            foreach (var item in list)
                            {
                                if (item != null)
                                {
                                    item.SetActive(false);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Mirror of HideItem that activates the objects instead, with the same handling of
            /// missing fields, other types, destroyed entries and exceptions.
            /// </summary>
            private static void ShowItem(VisEquipment visEq, string fieldName)
            {
                try
                {
                    var field = typeof(VisEquipment).GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (field != null)
                    {
                        object instance = field.GetValue(visEq);
                        if (instance is GameObject go)
                        {
                            if (go != null)
                            {
                                go.SetActive(true);
                            }
                        }
                        else if (instance is List<GameObject> list)
                        {
                            foreach (var item in list)
                            {
                                if (item != null)
                                {
                                    item.SetActive(true);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Returns the first bone whose name equals the target exactly. Failing that, it
            /// lower-cases the target, strips the listed prefixes, maps some limb names, then takes
            /// the first bone whose lower-cased name contains the target or is contained in it. It
            /// returns null when nothing matches.
            /// </summary>
            private static Transform FindBoneByName(Transform[] bones, string targetBoneName)
            {
                foreach (var b in bones)
                {
                    if (b != null && b.name == targetBoneName)
                    {
                        return b;
                    }
                }

                // Example: "Clavicle.L" becomes "clavicle.l", which the table maps to
                // "leftshoulder", so a bone named "LeftShoulder" is found in the second pass.
                string cleanedTarget = targetBoneName.ToLower().Replace("goblin_", "").Replace("furling_", "").Replace(" goblin", "");

                if (cleanedTarget == "pelvis") cleanedTarget = "hips";
                if (cleanedTarget == "clavicle.l") cleanedTarget = "leftshoulder";
                if (cleanedTarget == "clavicle.r") cleanedTarget = "rightshoulder";
                if (cleanedTarget == "upperarm.l") cleanedTarget = "leftarm";
                if (cleanedTarget == "upperarm.r") cleanedTarget = "rightarm";
                if (cleanedTarget == "lowerarm.l") cleanedTarget = "leftforearm";
                if (cleanedTarget == "lowerarm.r") cleanedTarget = "rightforearm";
                if (cleanedTarget == "thigh.l") cleanedTarget = "leftupleg";
                if (cleanedTarget == "thigh.r") cleanedTarget = "rightupleg";
                if (cleanedTarget == "calf.l") cleanedTarget = "leftleg";
                if (cleanedTarget == "calf.r") cleanedTarget = "rightleg";

                // Because substring matches go both ways, array order decides ties: "head" picks
                // the first bone whose name merely contains "head", wherever it sits in the
                // hierarchy.
                foreach (var b in bones)
                {
                    if (b != null)
                    {
                        string boneLower = b.name.ToLower();
                        if (boneLower == cleanedTarget || boneLower.Contains(cleanedTarget) || cleanedTarget.Contains(boneLower))
                        {
                            return b;
                        }
                    }
                }

                return null;
            }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        public static class Furling_Skills_RaiseSkill_Patch
        {
            /// <summary>
            /// Changes factor by ref before the original applies it, so the skill gain is scaled at
            /// its source. m_player is private and is read with Traverse.
            /// </summary>
            public static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
            {
                Player player = Traverse.Create(__instance).Field("m_player").GetValue<Player>();
                if (player != null && player == Player.m_localPlayer && FurlingRace.IsFurling())
                {
                    // The listed combat skills always take WeaponSkillXPMultiplier, so at the default
                    // 2 factor 1.0 becomes 2.0. The return keeps the Plains bonus below off them.
                    if (skillType == Skills.SkillType.Swords ||
                        skillType == Skills.SkillType.Axes ||
                        skillType == Skills.SkillType.Knives ||
                        skillType == Skills.SkillType.Unarmed ||
                        skillType == Skills.SkillType.Polearms ||
                        skillType == Skills.SkillType.Clubs ||
                        skillType == Skills.SkillType.Bows ||
                        skillType == Skills.SkillType.Crossbows ||
                        skillType == Skills.SkillType.Spears ||
                        skillType == Skills.SkillType.Blocking)
                    {
                        factor *= FurlingConfig.WeaponSkillXPMultiplier.Value;
                        return;
                    }

                    // Every other skill takes PlainsSkillXPMultiplier (default 2) only at progression
                    // 6 or above while the environment manager reports the Plains biome.
                    if (BossProgressionManager.GetCurrentProgressionState() >= 6 && EnvMan.instance != null)
                    {
                        if (EnvMan.instance.GetCurrentBiome() == Heightmap.Biome.Plains)
                        {
                            factor *= FurlingConfig.PlainsSkillXPMultiplier.Value;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "AddNoise")]
        public static class Furling_Character_AddNoise_Patch
        {
            /// <summary>
            /// Returning false makes Harmony skip the original AddNoise. From progression 2, noises
            /// with range up to StealthNoiseRangeThreshold are dropped entirely: at the default 15, a
            /// range of 10 makes no noise, while a range of 20 is added at full strength.
            /// </summary>
            public static bool Prefix(Character __instance, float range)
            {
                if (__instance != null && __instance == Player.m_localPlayer && FurlingRace.IsFurling() && BossProgressionManager.GetCurrentProgressionState() >= 2)
                {
                    if (range <= FurlingConfig.StealthNoiseRangeThreshold.Value)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Furling_Character_Damage_Patch
        {
            /// <summary>
            /// Edits the HitData in place before the original Damage reads it, so resistances and
            /// armor then work on the reduced values.
            /// </summary>
            public static void Prefix(Character __instance, HitData hit)
            {
                if (__instance != null && __instance == Player.m_localPlayer && FurlingRace.IsFurling())
                {
                    int progress = BossProgressionManager.GetCurrentProgressionState();
                    // At progression 8 or above, fire is removed and poison multiplied by
                    // PoisonResistMultiplier; from 3 to 7, fire by WickermanFireResistMultiplier and
                    // poison by PoisonResistMultiplier. Example at the defaults 0.5: fire 40 and
                    // poison 10 become 20 and 5 at progression 5, and 0 and 5 at progression 8.
                    if (progress >= 8)
                    {
                        hit.m_damage.m_fire = 0f;
                        if (hit.m_damage.m_poison > 0f)
                        {
                            hit.m_damage.m_poison *= FurlingConfig.PoisonResistMultiplier.Value;
                        }
                    }
                    else if (progress >= 3)
                    {
                        if (hit.m_damage.m_fire > 0f)
                        {
                            hit.m_damage.m_fire *= FurlingConfig.WickermanFireResistMultiplier.Value;
                        }
                        if (hit.m_damage.m_poison > 0f)
                        {
                            hit.m_damage.m_poison *= FurlingConfig.PoisonResistMultiplier.Value;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        public static class Furling_Projectile_Setup_Patch
        {
            /// <summary>
            /// Gives the local Furling's arrows and bolts fire damage from progression 3. The skill
            /// may come from the HitData or from the ammo's shared data.
            /// </summary>
            public static void Prefix(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                if (owner != null && owner == Player.m_localPlayer && FurlingRace.IsFurling() && BossProgressionManager.GetCurrentProgressionState() >= 3)
                {
                    if ((hitData != null && (hitData.m_skill == Skills.SkillType.Bows || hitData.m_skill == Skills.SkillType.Crossbows)) ||
                        (ammo != null && (ammo.m_shared.m_skillType == Skills.SkillType.Bows || ammo.m_shared.m_skillType == Skills.SkillType.Crossbows)))
                    {
                        // The HitData null check repeats here because the ammo branch of the
                        // condition can pass with no HitData. Fire is raised to at least
                        // FireArrowMinDamage: at the default 22, 0 becomes 22 while 30 stays 30.
                        if (hitData != null && hitData.m_damage.m_fire < FurlingConfig.FireArrowMinDamage.Value)
                        {
                            hitData.m_damage.m_fire = Mathf.Max(hitData.m_damage.m_fire, FurlingConfig.FireArrowMinDamage.Value);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        public static class Furling_InventoryGui_DoCrafting_Patch
        {
            /// <summary>
            /// Runs after the original crafting step and adds a second batch of the same recipe
            /// output for consumables, throwables and ammo, from progression 4.
            /// </summary>
            public static void Prefix(InventoryGui __instance, Player player, out int __state)
            {
                Recipe recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                __state = recipe != null && recipe.m_item != null ? player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name) : -1;
            }

            public static void Postfix(InventoryGui __instance, Player player, int __state)
            {
                if (Player.m_localPlayer != null && FurlingRace.IsFurling() && BossProgressionManager.GetCurrentProgressionState() >= 4)
                {
                    // The recipe, the upgrade item and the variant are private GUI fields, read
                    // with Traverse as they stand when the original returns.
                    Recipe craftRecipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
                    if (craftRecipe == null || craftRecipe.m_item == null)
                    {
                        return;
                    }

                    ItemDrop recipeItemDrop = craftRecipe.m_item;
                    if (__state < 0 || player.GetInventory().CountItems(recipeItemDrop.m_itemData.m_shared.m_name) <= __state)
                    {
                        return;
                    }
                    string itemName = recipeItemDrop.gameObject.name.ToLower();
                    ItemDrop.ItemData.ItemType itemType = recipeItemDrop.m_itemData.m_shared.m_itemType;

                    // Consumables and throwables are recognised by substrings of the lower-cased
                    // prefab name, and ammo by its item type. Example: a prefab named
                    // "MeadHealthMinor" contains "mead" and counts as a consumable.
                    bool isConsumable = itemName.Contains("mead") || itemName.Contains("potion") || itemName.Contains("wine");
                    bool isThrowable = itemName.Contains("bomb") || itemName.Contains("oozeboomb") || itemName.Contains("bile");
                    bool isAmmo = itemType == ItemDrop.ItemData.ItemType.Ammo;

                    if (isConsumable || isThrowable || isAmmo)
                    {
                        int amount = craftRecipe.m_amount;
                        ItemDrop.ItemData upgradeItem = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
                        // Crafting with an upgrade item gives its quality plus one, so upgrading a
                        // quality-2 item yields quality 3; a plain craft is quality 1.
                        int quality = upgradeItem != null ? upgradeItem.m_quality + 1 : 1;
                        int variant = Traverse.Create(__instance).Field("m_craftVariant").GetValue<int>();

                        // AddItem returns null when the item does not fit, which leads to the
                        // world drop below.
                        bool added = player.GetInventory().AddItem(recipeItemDrop.gameObject.name, amount, quality, variant, player.GetPlayerID(), player.GetPlayerName(), false, false) != null;
                        if (!added)
                        {
                            // When the inventory is full, the extra batch spawns one unit forward
                            // and one unit up from the player, and its stack, quality and variant
                            // are set on the new instance.
                            ItemDrop itemDrop = UnityEngine.Object.Instantiate(recipeItemDrop.gameObject, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                            itemDrop.m_itemData.m_stack = amount;
                            itemDrop.m_itemData.m_quality = quality;
                            itemDrop.m_itemData.m_variant = variant;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
        public static class FurlingSkinColorPatch
        {
            /// <summary>
            /// Runs after each colour refresh and reapplies the green skin, because UpdateColors
            /// otherwise restores the player's own skin colour.
            /// </summary>
            public static void Postfix(VisEquipment __instance)
            {
                if (!__instance.m_isPlayer)
                {
                    return;
                }

                string race = Furling_VisEquipment_UpdateVisuals_Patch.GetPlayerRace(__instance);
                if (race == "Furling")
                {
                    if (__instance.m_bodyModel != null && __instance.m_bodyModel.material != null)
                    {
                        // Furling Green
                        Color furlingGreen = new Color(0.4f, 0.75f, 0.25f, 1.0f);
                        // Reading .material gives this body renderer its own material instance, so
                        // other players sharing the material keep their own colour.
                        __instance.m_bodyModel.material.SetColor("_SkinColor", furlingGreen);
                    }

                    // Set strikingly red hair color
                    if (Traverse.Create(__instance).Field<int>("m_modelIndex").Value == 1)
                    {
                        GameObject hairInstance = Traverse.Create(__instance).Field("m_hairItemInstance").GetValue<GameObject>();
                        if (hairInstance != null)
                        {
                            // Every renderer under the hair instance gets the tint, and renderers
                            // without a material are skipped.
                            Renderer[] hairRenderers = hairInstance.GetComponentsInChildren<Renderer>();
                            foreach (var hr in hairRenderers)
                            {
                                if (hr.material != null)
                                {
                                    hr.material.SetColor("_SkinColor", Color.red);
                                }
                            }
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        public static class Furling_CharacterDrop_GenerateDropList_Patch
        {
            /// <summary>
            /// Replaces the generated drop list for kills near a Furling local player at
            /// progression 5 or above; bosses, and objects whose name contains "boss", keep their
            /// original drops.
            /// </summary>
            public static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                if (Player.m_localPlayer == null || !FurlingRace.IsFurling())
                {
                    return;
                }

                if (BossProgressionManager.GetCurrentProgressionState() < 5)
                {
                    return;
                }

                Character character = __instance.GetComponent<Character>();
                if (character != null && (character.IsBoss() || character.gameObject.name.ToLower().Contains("boss")))
                {
                    return;
                }

                // Only creatures within TrophyDoublingRadius (default 25) units of the local player
                // are affected, whoever landed the final hit.
                if (Vector3.Distance(Player.m_localPlayer.transform.position, __instance.transform.position) > FurlingConfig.TrophyDoublingRadius.Value)
                {
                    return;
                }

                // A new list is built instead of editing the entries in place, because
                // KeyValuePair is immutable; trophy amounts are multiplied by TrophyDropMultiplier,
                // so at the default 2, 1 becomes 2.
                List<KeyValuePair<GameObject, int>> newDrops = new List<KeyValuePair<GameObject, int>>();
                foreach (var drop in __result)
                {
                    GameObject dropPrefab = drop.Key;
                    int amount = drop.Value;

                    if (dropPrefab != null)
                    {
                        ItemDrop itemDrop = dropPrefab.GetComponent<ItemDrop>();
                        if (itemDrop != null && itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                        {
                            amount = (int)(amount * FurlingConfig.TrophyDropMultiplier.Value);
                        }
                    }
                    newDrops.Add(new KeyValuePair<GameObject, int>(dropPrefab, amount));
                }

                // GetLevel() - 1 is the number of levels above 1, so a level-1 creature, or a
                // missing Character, gives 0 and no coins.
                int level = character != null ? character.GetLevel() - 1 : 0;

                if (level > 0)
                {
                    GameObject coinPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Coins");
                    if (coinPrefab != null)
                    {
                        // Random.Range with int bounds excludes the maximum, so it returns
                        // CoinsPerStarMin to CoinsPerStarMax. Example at the defaults 1 and 25: a
                        // level-3 creature has level 2 here and drops between 2 and 50 coins.
                        int maxBonus = level * UnityEngine.Random.Range(FurlingConfig.CoinsPerStarMin.Value, FurlingConfig.CoinsPerStarMax.Value + 1);
                        newDrops.Add(new KeyValuePair<GameObject, int>(coinPrefab, maxBonus));
                    }
                }

                __result = newDrops;
            }
        }

        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        public static class Furling_MineRock5_DamageArea_Patch
        {
            /// <summary>
            /// Harmony's __state passes a value from this prefix to the matching postfix, so only
            /// the call that raised IsMining clears it; nested or unrelated calls leave it alone.
            /// </summary>
            public static void Prefix(HitData hit, out bool __state)
            {
                __state = false;
                if (hit == null)
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                if (attacker != null && attacker == Player.m_localPlayer && FurlingRace.IsFurling() && BossProgressionManager.GetCurrentProgressionState() >= 5)
                {
                    FurlingPatches.IsMining = true;
                    __state = true;
                }
            }

            /// <summary>
            /// Clears the flag after the original DamageArea returns, so drop lists built during
            /// that call saw it set and later ones do not.
            /// </summary>
            public static void Postfix(bool __state)
            {
                if (__state)
                {
                    FurlingPatches.IsMining = false;
                }
            }
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        public static class Furling_MineRock_RPC_Damage_Patch
        {
            /// <summary>
            /// Same prefix and postfix pair as the DamageArea patch, applied to single-piece rocks
            /// hit through RPC_Hit.
            /// </summary>
            public static void Prefix(HitData hit, out bool __state)
            {
                __state = false;
                if (hit == null)
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                if (attacker != null && attacker == Player.m_localPlayer && FurlingRace.IsFurling() && BossProgressionManager.GetCurrentProgressionState() >= 5)
                {
                    FurlingPatches.IsMining = true;
                    __state = true;
                }
            }

            public static void Postfix(bool __state)
            {
                if (__state)
                {
                    FurlingPatches.IsMining = false;
                }
            }
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        public static class Furling_Destructible_RPC_Damage_Patch
        {
            /// <summary>
            /// Same prefix and postfix pair, applied to destructibles, so ore-bearing destructibles
            /// also get the extra ore while IsMining is set.
            /// </summary>
            public static void Prefix(HitData hit, out bool __state)
            {
                __state = false;
                if (hit == null)
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                if (attacker != null && attacker == Player.m_localPlayer && FurlingRace.IsFurling() && BossProgressionManager.GetCurrentProgressionState() >= 5)
                {
                    FurlingPatches.IsMining = true;
                    __state = true;
                }
            }

            public static void Postfix(bool __state)
            {
                if (__state)
                {
                    FurlingPatches.IsMining = false;
                }
            }
        }

        [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { typeof(int) })]
        public static class Furling_DropTable_GetDropList_Patch
        {
            // While IsMining is set, every ore or scrap entry is added a second time, which
            // doubles those drops. Example: [CopperOre, Stone, CopperOre] gains two more
            // CopperOre, giving four.
            public static void Postfix(ref List<GameObject> __result)
            {
                if (IsMining && __result != null)
                {
                    // Matches are gathered in a separate list first, because adding to __result
                    // while enumerating it would throw.
                    List<GameObject> rockOres = new List<GameObject>();
                    foreach (var drop in __result)
                    {
                        if (drop == null)
                        {
                            continue;
                        }

                        // Prefab names are compared lower-cased by substring, so any name
                        // containing "copperore" counts, whatever its case or suffix.
                        string name = drop.name.ToLower();
                        if (name.Contains("copperore") || name.Contains("tinore") || name.Contains("ironscrap") ||
                            name.Contains("silverore") || name.Contains("blackmetalscrap") || name.Contains("flametalore"))
                        {
                            rockOres.Add(drop);
                        }
                    }
                    __result.AddRange(rockOres);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        public static class Furling_UpdateFood_EitrDuration_Patch
        {
            /// <summary>
            /// Runs after the game's food update each frame for a Furling local player at
            /// progression 7 or above.
            /// </summary>
            public static void Postfix(Player __instance, float dt)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                if (!FurlingRace.IsFurling())
                {
                    return;
                }

                if (BossProgressionManager.GetCurrentProgressionState() < 7)
                {
                    return;
                }

                // m_foods is private and is read with Traverse; a null list skips the adjustment.
                var foods = Traverse.Create(__instance).Field<List<Player.Food>>("m_foods").Value;
                if (foods == null)
                {
                    return;
                }

                foreach (Player.Food food in foods)
                {
                    if (food != null && food.m_item != null)
                    {
                        // Only foods that give eitr are changed: each frame adds dt times one minus
                        // EitrFoodDigestionSlowdown to m_time, so at the default 0.5 a 0.02 s frame
                        // adds 0.01. The value is capped at m_foodBurnTime, so it never exceeds a
                        // freshly eaten food.
                        if (food.m_item.m_shared.m_foodEitr > 0f)
                        {
                            food.m_time += dt * (1f - FurlingConfig.EitrFoodDigestionSlowdown.Value);
                            float maxTime = food.m_item.m_shared.m_foodBurnTime;
                            if (food.m_time > maxTime)
                            {
                                food.m_time = maxTime;
                            }
                        }
                    }
                }
            }
        }
    }

    public static class FurlingProgression
    {
        public static void UpdateProgression()
        {
            if (!FurlingRace.IsFurling())
            {
                return;
            }
            int bossesKilled = BossProgressionManager.GetCurrentProgressionState();
        }
    }

    /// <summary>
    /// Singleton MonoBehaviour that holds the race check used by every patch and drives
    /// FurlingFireAbility.Tick through its Update.
    /// </summary>
    public class FurlingRace : MonoBehaviour
    {
        private static FurlingRace _instance;

        private void Awake()
        {
            // A second component is destroyed on its own while its GameObject stays, so only the
            // first instance keeps ticking.
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }
            _instance = this;
        }

        public static FurlingRace Instance
        {
            // Lazily creates a GameObject carrying the component; AddComponent runs Awake at once,
            // which also stores the instance. DontDestroyOnLoad keeps it across scene loads.
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("FurlingRace");
                    _instance = go.AddComponent<FurlingRace>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Reads the local player's custom data only; returns false when there is no local player
        /// or no "Race" key, and the comparison with "Furling" is exact and case-sensitive.
        /// </summary>
        public static bool IsFurling()
        {
            return Player.m_localPlayer != null &&
                   Player.m_localPlayer.m_customData.ContainsKey("Race") &&
                   Player.m_localPlayer.m_customData["Race"] == "Furling";
        }

        /// <summary>
        /// Logs and then runs the status-effect and crop registrations, in that order.
        /// </summary>
        public void CreateModAssets()
        {
            Jotunn.Logger.LogInfo("Initializing Furling Race...");
            FurlingStatusEffects.RegisterStatusEffects();
            FurlingCrops.Register();
        }

        /// <summary>
        /// FurlingFireAbility.Tick runs once per frame for as long as this component exists.
        /// </summary>
        private void Update()
        {
            FurlingFireAbility.Tick();
        }
    }

    public static class FurlingStatusEffects
    {
        public static void RegisterStatusEffects()
        {
            // Nothing of its own to register: the only effect the Furling code applies and looks up
            // is the game's own "Burning" (FurlingFireAbility), by name.
        }
    }

    // Scales items attached to a player's body by the world-space scale of the player's visual root.
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class HeldItemScaleFix
    {
        /// <summary>
        /// Builds a typed accessor for the non-public m_visual field once, so each AttachItem call
        /// reads it without a reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Visual =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_visual");

        /// <summary>
        /// __result is the item instance that AttachItem created; non-player equipment and failed
        /// attachments are left as they are.
        /// </summary>
        private static void Postfix(VisEquipment __instance, GameObject __result, int itemHash)
        {
            if (__result == null || !__instance.m_isPlayer)
                return;

            // Troll weapons are left untouched.
            GameObject spawnedItem = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(itemHash)
                : null;
            if (spawnedItem != null && spawnedItem.name.StartsWith("TrolWeapon_"))
                return;

            // Items with no parent are skipped, and so are items whose parent is the body model's
            // own parent, because those sit at the visual root rather than on a bone.
            Transform parentTransform = __result.transform.parent;
            if (parentTransform == null)
                return;

            if (__instance.m_bodyModel != null &&
                parentTransform == __instance.m_bodyModel.transform.parent)
                return;

            GameObject visRoot = Visual(__instance);
            if (visRoot == null)
                return;

            // Only the x axis of the world scale is used. A scale of 0 or less, or within 0.001 of
            // 1, changes nothing; at 0.5, an item of local scale 1 becomes 0.5.
            float parentScaleX = visRoot.transform.lossyScale.x;
            if (parentScaleX <= 0f || Mathf.Abs(parentScaleX - 1f) < 0.001f)
                return;

            __result.transform.localScale *= parentScaleX;
        }
    }

    // Moves inventory items that sit outside the grid to a free slot, or removes them if none is free.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class InventoryGridSafetyPatch
    {
        /// <summary>
        /// Runs before the grid is drawn, so out-of-range positions are corrected or the items
        /// removed before the GUI places slot elements.
        /// </summary>
        public static void Prefix(InventoryGrid __instance)
        {
            Inventory inventory = Traverse.Create(__instance).Field<Inventory>("m_inventory").Value;
            if (inventory == null)
            {
                return;
            }

            // Valid positions are 0 to width - 1 and 0 to height - 1; on an 8x4 grid, an item at
            // (8, 0) is out of range.
            int width = inventory.GetWidth();
            int height = inventory.GetHeight();

            // Iterates a ToList copy, because RemoveItem changes the inventory's item list during
            // the loop.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                Vector2i pos = item.m_gridPos;
                if (pos.x < 0 || pos.x >= width || pos.y < 0 || pos.y >= height)
                {
                    // FindEmptySlot is private and is called with Traverse with the argument
                    // false; an x of -1 in the result means no free slot.
                    Vector2i safePos = Traverse.Create(inventory)
                        .Method("FindEmptySlot", new object[] { false })
                        .GetValue<Vector2i>();

                    if (safePos.x == -1)
                    {
                        // No free slot left: removing the item is the only option.
                        inventory.RemoveItem(item);
                        Jotunn.Logger.LogWarning(
                            $"[InventoryGridSafety] '{item.m_shared.m_name}' was at invalid grid position " +
                            $"{pos} with no empty slot to move it to; removed to stop the inventory crashing.");
                        continue;
                    }

                    Jotunn.Logger.LogWarning(
                        $"[InventoryGridSafety] '{item.m_shared.m_name}' was at invalid grid position " +
                        $"{pos} (grid is {width}x{height}); moved to {safePos}.");
                    // Moving the item only rewrites its grid position; stack and quality are
                    // unchanged.
                    item.m_gridPos = safePos;
                }
            }
        }
    }
}
