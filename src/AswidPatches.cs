/*
 * Harmony patches that give the Aswid race its gameplay rules for the local player. These cover
 * consuming a mob killed within a second of a LifeDrain, attaching AswidThrall to eligible
 * monsters, armor and damage bonuses scaled by progression state and night, and blocking attack,
 * run and jump during bat or mist form. They also handle the extra feast food slot, tame hover
 * hints, hiding the stamina bar and reworking the Cold effect. The food patches work as a pair.
 * CanConsumeItem decides whether an Aswid meal may be eaten with three foods active, and EatFood
 * then routes it to the feast slot, refreshes a matching regular food, or hides same-name foods so
 * the base method accepts it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AswidPatches
    {
        /// <summary>
        /// Maps a character's ZDOID to a Time.time value; the Damage postfix compares it with the
        /// kill time and removes the entry once consumed.
        /// </summary>
        public static Dictionary<ZDOID, float> RecentlyLifeDrained = new Dictionary<ZDOID, float>();
    }

    // Detecta quando um inimigo morre logo após o LifeDrain
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Aswid_LifeDrainKill_Patch
    {
        /// <summary>
        /// Runs after every Character.Damage call on this client; the first block only logs hits by
        /// the local player.
        /// </summary>
        public static void Postfix(Character __instance, HitData hit)
        { 
            // Logging debug do lado client do player local
            if (hit != null)
            {
                var attacker = hit.m_attacker;
                // Attackers are compared by ZDOID, since HitData stores the attacker as an id.
                if (attacker == Player.m_localPlayer?.GetZDOID())
                {
                    UnityEngine.Debug.LogWarning($"[Aswid_Patch] Local player damaged {__instance.name}. IsDead: {__instance.IsDead()}");
                }
            }

            // Só conta mortes causadas pelo player local
            if (__instance.IsDead() && hit != null && Player.m_localPlayer != null && hit.m_attacker == Player.m_localPlayer.GetZDOID())
            {
                var nview = __instance.GetComponent<ZNetView>();
                if (AswidRace.IsAswid() && nview != null && nview.IsValid())
                {
                    ZDOID id = __instance.GetZDOID();
                    // Example: drained at Time.time 100.0 and killed at 100.7 gives 0.7 < 1, so
                    // the mob is consumed; killed at 101.2, nothing happens and the entry stays.
                    if (AswidPatches.RecentlyLifeDrained.TryGetValue(id, out float time))
                    {
                        // Consome o mob se morreu dentro de 1s do LifeDrain
                        if (Time.time - time < 1.0f)
                        {
                            UnityEngine.Debug.LogWarning($"[Aswid] {__instance.name} died within 1s of LifeDrain. Consuming!");
                            // The victim's full max health is passed, not the damage of the
                            // killing blow.
                            AswidRace.TryConsumeMob(__instance, __instance.GetMaxHealth());
                            // Removing the entry limits each recorded drain to one consumption.
                            AswidPatches.RecentlyLifeDrained.Remove(id);
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    public static class Aswid_Awake_Patch
    {
        /// <summary>
        /// Runs for every character that wakes up, so each eligible monster gets at most one
        /// AswidThrall thanks to the existing-component check.
        /// </summary>
        public static void Postfix(Character __instance)
        {
            // Alvo deve ser um MonsterAI
            if (__instance.GetComponent<MonsterAI>() == null)
            {
                return;
            }

            // É boss, demônio, domesticável ou já tem thrall
            if (__instance.IsBoss() ||
            __instance.m_faction == Character.Faction.Demon ||
            __instance.GetComponent<Tameable>() != null ||
            __instance.GetComponent<AswidThrall>() != null)
            {
                return;
            }
            
            // Adiciona thrall
            __instance.gameObject.AddComponent<AswidThrall>();
        }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    public static class Aswid_ArmorBonus_Patch
    {
        /// <summary>
        /// Adds ArmorBonusPerState × state × night multiplier; e.g. a bonus of 2 at state 5 adds 10
        /// armor by day and 15 at night with a 1.5 multiplier.
        /// </summary>
        public static void Postfix(Player __instance, ref float __result)
        {
            if (__instance == Player.m_localPlayer && AswidRace.IsAswid())
            {
                int currentProg = BossProgressionManager.GetCurrentProgressionState();
                // EnvMan.instance is checked first, so at state 0 or with no environment manager
                // the multiplier falls back to 1.
                float mod = (EnvMan.instance != null && EnvMan.IsNight()) ? AswidConfig.NightMultiplier.Value : 1f;
                __result += AswidConfig.ArmorBonusPerState.Value * currentProg * mod;
            }
        }
    }

    [HarmonyPatch]
    public static class Aswid_DamageBonus_Patch
    {
        // Patch no GetDamage de ItemData que retorna DamageTypes
        [HarmonyTargetMethod]
        public static System.Reflection.MethodBase TargetMethod()
        {
            // Several GetDamage overloads exist; only the first declared one returning DamageTypes
            // is patched.
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .FirstOrDefault(m => m.Name == "GetDamage" && m.ReturnType == typeof(HitData.DamageTypes));
        }

        public static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Only items currently in the local player's inventory get the bonus, so other
            // players' weapons are unaffected.
            if (Player.m_localPlayer != null && AswidRace.IsAswid() && Player.m_localPlayer.GetInventory().ContainsItem(__instance))
            {
                int currentProg = BossProgressionManager.GetCurrentProgressionState();
                if (currentProg > 0)
                {
                    float mod = (EnvMan.instance != null && EnvMan.IsNight()) ? AswidConfig.NightMultiplier.Value : 1f;
                    float bonus = AswidConfig.DamageBonusPerState.Value * currentProg * mod;
                    // Incrementa apenas os tipos de dano que o item já possui
                    if (__result.m_slash > 0f) __result.m_slash += bonus;
                    // Damage types at zero stay zero: a sword with slash 30 and pierce 0 at state
                    // 4 with bonus 1 ends with slash 34 and pierce 0. Elemental types are never
                    // raised.
                    if (__result.m_blunt > 0f) __result.m_blunt += bonus;
                    if (__result.m_pierce > 0f) __result.m_pierce += bonus;
                    if (__result.m_chop > 0f) __result.m_chop += bonus;
                    if (__result.m_pickaxe > 0f) __result.m_pickaxe += bonus;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class Aswid_Attack_Patch
    {
        /// <summary>
        /// Returning false skips StartAttack entirely, so the local player cannot start an attack
        /// in bat or mist form.
        /// </summary>
        public static bool Prefix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Bloqueado durante transformações temporárias
                if (__instance.GetComponentInChildren<BatFormBehavior>() != null) return false;
                if (__instance.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode())) return false;
            }
            return true;
        }
    }

    public static class AswidFormAttackLoop
    {
        /// <summary>
        /// Shared form check for the input and trigger patches; always false for anyone but the
        /// local player.
        /// </summary>
        public static bool InForm(Humanoid player)
        {
            if (player != Player.m_localPlayer) return false;
            return player.GetComponentInChildren<BatFormBehavior>() != null ||
                   player.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode());
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    public static class Aswid_BlockAttackInput_Patch
    {
        /// <summary>
        /// Skips attack input handling while in a form.
        /// </summary>
        public static bool Prefix(Player __instance)
        {
            return !AswidFormAttackLoop.InForm(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    public static class Aswid_BlockAttackTrigger_Patch
    {
        /// <summary>
        /// Also blocks attack triggers, for attacks already underway when the form began.
        /// </summary>
        public static bool Prefix(Humanoid __instance)
        {
            return !AswidFormAttackLoop.InForm(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "SetRun")]
    public static class Aswid_Run_Patch
    {
        /// <summary>
        /// Forces the run flag off before SetRun stores it.
        /// </summary>
        public static void Prefix(Character __instance, ref bool run)
        {
            // In mist form, running is disabled so the form keeps its own animations
            if (__instance == Player.m_localPlayer && Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode()))
            {
                run = false;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Jump")]
    public static class Aswid_Jump_Patch
    {
        public static bool Prefix(Character __instance)
        {
            // Skipping the original cancels the jump in mist form.
            if (__instance == Player.m_localPlayer && Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_MistForm".GetStableHashCode()))
            {
                return false;
            }
            return true;
        }
    }

    // Player spawn logic patch
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class Aswid_PlayerOnSpawned_Patch
    {
        /// <summary>
        /// Restores the saved feast food when the local player spawns; LoadFood clears it if the
        /// player is not Aswid.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                AswidFoodManager.LoadFood(__instance);
            }
        }
    }

    // Allow eating into the feast slot or refreshing a matching food when all slots are full
    [HarmonyPatch(typeof(Player), "CanConsumeItem")]
    public static class Aswid_CanConsumeItem_Patch
    {
        /// <summary>
        /// Overrides the base result only for Aswid meals eaten by the local Aswid player;
        /// everything else keeps the game's answer.
        /// </summary>
        public static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && AswidRace.IsAswid() && AswidBloodRefinery.IsAswidMeal(item))
            {
                // m_foods is read through Traverse as a plain IList, and its elements are
                // inspected as Player.Food.
                if (Traverse.Create(__instance).Field("m_foods").GetValue() is System.Collections.IList foods)
                {
                    // Three active foods means every regular slot is taken.
                    if (foods.Count >= 3)
                    {
                        bool hasFeast = BossProgressionManager.GetCurrentProgressionState() >= 8;
                        bool hasExtra = AswidFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food extraFood) && extraFood != null;

                        if (hasFeast)
                        {
                            // The feast slot accepts food when empty or at least half burned; e.g.
                            // with a burn time of 1200 and m_time 700 ≥ 600, eating is allowed.
                            if (!hasExtra || extraFood.m_time >= extraFood.m_item.m_shared.m_foodBurnTime * 0.5f)
                            {
                                __result = true;
                                return;
                            }
                        }

                        bool canEatRegular = false;
                        // Otherwise, a same-name food that reports CanEatAgain allows a refresh
                        // instead of a new slot.
                        foreach (var existingFoodObj in foods)
                        {
                            if (existingFoodObj is Player.Food existingFood && existingFood.m_item.m_shared.m_name == item.m_shared.m_name)
                            {
                                if (existingFood.CanEatAgain()) 
                                {
                                    canEatRegular = true;
                                    break;
                                }
                            }
                        }

                        if (canEatRegular)
                        {
                            __result = true;
                        }
                        else
                        {
                            // Refused here so that EatFood's blocking branch is not reached
                            // through the normal consume path.
                            __result = false;
                        }
                    }
                    else
                    {
                        // With fewer than three foods the meal is allowed even if a same-name food
                        // is active; EatFood hides that duplicate for the base call.
                        __result = true;
                    }
                }
            }
        }
    }

    // Support inserting extra foods and keep same food types
    [HarmonyPatch(typeof(Player), "EatFood")]
    public static class Aswid_EatFood_Patch
    {
        /// <summary>
        /// Foods the Prefix pulls out of m_foods and the Postfix puts back during the same EatFood
        /// call.
        /// </summary>
        private static System.Collections.Generic.List<object> hiddenFoods = new System.Collections.Generic.List<object>();

        public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Cleared first so that foods left over from an earlier call are not added back.
            hiddenFoods.Clear();

            if (__instance == Player.m_localPlayer && AswidRace.IsAswid() && AswidBloodRefinery.IsAswidMeal(item))
            {
                if (Traverse.Create(__instance).Field("m_foods").GetValue() is System.Collections.IList foods)
                {
                    // Mirrors the CanConsumeItem decision order: feast slot first, then regular
                    // refresh, then refusal.
                    if (foods.Count >= 3)
                    {
                        bool hasFeast = BossProgressionManager.GetCurrentProgressionState() >= 8;
                        
                        if (hasFeast)
                        {
                            bool hasExtra = AswidFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food extraFood) && extraFood != null;
                            if (!hasExtra || extraFood.m_time >= extraFood.m_item.m_shared.m_foodBurnTime * 0.5f)
                            {
                                // Special handling for the Feast Slot (refreshes itself instead of adding a new slot)
                                AswidFoodManager.SetExtraFood(__instance, item);
                                
                                // Trigger consume sound/animation manually since we bypass base.EatFood
                                var consumeItemEffects = Traverse.Create(__instance).Field("m_consumeItemEffects").GetValue<EffectList>();
                                // The effects spawn at the player's position, parented to the
                                // player's transform.
                                consumeItemEffects?.Create(__instance.transform.position, Quaternion.identity, __instance.transform);
                                
                                var zanim = Traverse.Create(__instance).Field("m_zanim").GetValue<ZSyncAnimation>();
                                // Plays the eat animation that the skipped base method would
                                // otherwise trigger.
                                if (zanim != null) zanim.SetTrigger("eat");
                                
                                // Apply base food heal manually
                                if (item.m_shared.m_food > 0f)
                                {
                                    // Only the health value is healed here; stamina and eitr come
                                    // from the stored extra food entry.
                                    __instance.Heal(item.m_shared.m_food, true);
                                }
                                
                                __result = true;
                                // Returning false skips the base EatFood, so the meal never enters
                                // m_foods.
                                return false;
                            }
                        }

                        // Procura comida do tipo igual para dar refresh em vez de ocupar slot novo
                        bool refreshedRegular = false;
                        foreach (var existingFoodObj in foods)
                        {
                            if (existingFoodObj is Player.Food existingFood && existingFood.m_item.m_shared.m_name == item.m_shared.m_name)
                            {
                                if (existingFood.CanEatAgain())
                                {
                                    RaceFoodRefresh.Refresh(__instance, existingFood, item);
                                    refreshedRegular = true;
                                    break;
                                }
                            }
                        }

                        if (refreshedRegular)
                        {
                            __result = true;
                            return false;
                        }

                        // All slots taken, not same type, and (feast slot unavailable/not a feast food) -> block
                        __result = false;
                        return false; 
                    }
                    else
                    {
                        // menos de 3 comidas: esconde temporariamente as do mesmo tipo para o vanilla aceitar a refeição
                        for (int i = foods.Count - 1; i >= 0; i--)
                        {
                            // The loop runs backward, so RemoveAt(i) only shifts entries already
                            // visited.
                            var existingFoodObj = foods[i];
                            // Elements are untyped here, so m_item is read through Traverse.
                            var eFood = Traverse.Create(existingFoodObj).Field("m_item").GetValue<ItemDrop.ItemData>();
                            if (eFood != null && eFood.m_shared.m_name == item.m_shared.m_name)
                            {
                                hiddenFoods.Add(existingFoodObj);
                                foods.RemoveAt(i);
                            }
                        }
                    }
                }
            }
            // The base EatFood then runs with the same-name foods hidden, so it sees no duplicate.
            return true;
        }

        public static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Hidden foods are appended after whatever the base method added, so the list order
            // can change.
            if (hiddenFoods.Count > 0)
            {
                if (Traverse.Create(__instance).Field("m_foods").GetValue() is System.Collections.IList foods)
                {
                    foreach (var f in hiddenFoods)
                    {
                        foods.Add(f);
                    }
                }
                // Cleared so the next EatFood call starts empty.
                hiddenFoods.Clear();
            }
        }
    }


    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    public static class Aswid_TameHoverText_Patch
    {
        public static void Postfix(Tameable __instance, ref string __result)
        {
            if (Player.m_localPlayer == null || !AswidRace.IsAswid()) return;
            // Already tamed creatures get no hint.
            if (__instance.GetComponent<Character>()?.IsTamed() == true) return;

            // Matching is by lower-cased object name, so "Boar(Clone)" becomes "boar(clone)" and
            // matches "boar".
            string prefabName = __instance.gameObject.name.ToLower();
            int state = BossProgressionManager.GetCurrentProgressionState();
            
            bool canTame = false;
            // Each creature type unlocks at its own state: boar 2, wolf 5, lox 6, asksvin 8; the
            // checks are independent, so one name matching several patterns still yields a single
            // hint.
            if (state >= 2 && prefabName.Contains("boar")) canTame = true;
            if (state >= 5 && prefabName.Contains("wolf")) canTame = true;
            if (state >= 6 && prefabName.Contains("lox")) canTame = true;
            if (state >= 8 && prefabName.Contains("asksvin")) canTame = true;

            if (canTame)
            {
                // Appends a localized hint that includes the configured tame key.
                __result += ModText.Get("rov_hover_aswid_tame", AswidConfig.TameKey.Value.MainKey);
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateStamina")]
    public static class Aswid_HideStamina_Patch
    {
        /// <summary>
        /// Applies to Draugh as well as Aswid local players; other players keep the vanilla stamina
        /// update.
        /// </summary>
        public static bool Prefix(Hud __instance, Player player)
        {
            if (player == Player.m_localPlayer)
            {
                if (AswidRace.IsAswid() || DraughRace.IsDraugh())
                {
                    // Suppress the alternates bar to ensure we don't see the flashing stamina
                    if (__instance.m_staminaBar2Root != null && __instance.m_staminaBar2Root.gameObject.activeSelf)
                    {
                        // The alternate bar is hidden only when it is active, so repeated calls do
                        // nothing extra.
                        __instance.m_staminaBar2Root.gameObject.SetActive(false);
                    }
                    // Skip the vanilla UpdateStamina entirely for these races to guarantee it doesn't flash
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(StatusEffect), "Setup")]
    public static class Aswid_ColdStatus_Patch
    {
        /// <summary>
        /// As a Prefix, this edits the effect's fields before Setup uses them.
        /// </summary>
        public static void Prefix(StatusEffect __instance, Character character)
        {
            if (character == Player.m_localPlayer && AswidRace.IsAswid())
            {
                // Matches either an object name containing "Cold" or the localized name key.
                if (__instance.name.Contains("Cold") || __instance.m_name == "$se_cold_name")
                {
                    // Aplica visual de wraith/ghost genérico
                    var ghostPrefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyWraith");
                    // Falls back to no icon when the trophy prefab or its icons are unavailable.
                    if (ghostPrefab != null && ghostPrefab.m_itemData.m_shared.m_icons.Length > 0)
                        __instance.m_icon = ghostPrefab.m_itemData.m_shared.m_icons[0];
                    else
                        __instance.m_icon = null;
                        
                    __instance.m_name = "$rov_se_aswid_nightaura_name";
                    // An empty start message keeps the effect from announcing itself.
                    __instance.m_startMessage = "";
                    __instance.m_tooltip = "$rov_se_aswid_nightaura_tooltip";
                    
                    // Remover penalidade dos stats
                    if (__instance is SE_Stats stats)
                    {
                        // Neutral values cancel the cold penalties: ×1 regeneration, no stamina
                        // drain, no speed change.
                        stats.m_healthRegenMultiplier = 1f;
                        stats.m_staminaRegenMultiplier = 1f;
                        stats.m_staminaDrainPerSec = 0f;
                        stats.m_speedModifier = 0f;
                    }
                }
            }
        }
    }
}
