/*
 * Harmony patches that give the Aswid race its Valheim mechanics. Other clients' copies of a
 * player read race and form flags from that player's ZDO, and spawn or remove a cloned bat or
 * wraith body while hiding the normal visual. The local Aswid heals from damage it deals to
 * non-player characters, scaled by progression state and by night, and a kill triggers
 * AswidRace.TryConsumeMob. Blood-magic weapons skip eitr checks and costs, and blood-magic skill
 * gain is multiplied. An extra food entry from AswidFoodManager decays over time, is added to food
 * totals and is kept through death, while AswidProgression maps an integer state to rules.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class Aswid_MultiplayerVisuals_Patch
    {
        public static void Postfix(VisEquipment __instance)
        {
            // Only player avatars are handled; the IsOwner check below also skips the player this
            // client controls, so only other players' copies are reconciled here.
            if (!__instance.m_isPlayer) return;
            Player player = __instance.GetComponent<Player>();
            if (player == null || player.IsOwner()) return;

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // A ZDO without the race key counts as "Human" and gets no form visuals.
                string race = nview.GetZDO().GetString("RacesOfValheim_Race", "Human");
                if (race == "Aswid") // Aswid
                {
                    bool isBat = nview.GetZDO().GetBool("Aswid_IsBatForm", false);
                    bool isMist = nview.GetZDO().GetBool("Aswid_IsMistForm", false);

                    Transform visual = player.transform.Find("Visual");
                    // The child's name is the marker for a spawned bat body; this lookup is what
                    // stops a second clone from being created on later visual updates.
                    Transform batBody = player.transform.Find("AswidBody_Bat");
                    
                    // Creates the body only when the flag is set and none exists, and destroys it
                    // only when the flag is clear and one exists, so repeated calls leave matching
                    // state untouched.
                    if (isBat && batBody == null)
                    {
                        GameObject batPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Bat");
                        if (batPrefab != null)
                        {
                            // Clones the GameObject carrying the bat prefab's Animator and its
                            // children, not the prefab root.
                            Animator batAnim = batPrefab.GetComponentInChildren<Animator>();
                            GameObject bodyClone = batAnim != null ? batAnim.gameObject : null;
                            if (bodyClone != null)
                            {
                                GameObject fakeBat = UnityEngine.Object.Instantiate(bodyClone, player.transform.position, player.transform.rotation, player.transform);
                                // Must match the name searched for above, or a new clone would
                                // spawn on every update.
                                fakeBat.name = "AswidBody_Bat";
                                fakeBat.transform.localPosition = Vector3.zero;
                            }
                        }
                    }
                    else if (!isBat && batBody != null)
                    {
                        UnityEngine.Object.Destroy(batBody.gameObject);
                    }

                    Transform mistBody = player.transform.Find("AswidBody_Mist");
                    if (isMist && mistBody == null)
                    {
                        GameObject wraithPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Wraith");
                        if (wraithPrefab != null)
                        {
                            Transform visualTransform = wraithPrefab.transform.Find("Visual");
                            GameObject wraithVisual = visualTransform != null ? visualTransform.gameObject : null;
                            if (wraithVisual != null)
                            {
                                GameObject fakeMist = UnityEngine.Object.Instantiate(wraithVisual, player.transform.position, player.transform.rotation, player.transform);
                                // Must match the "AswidBody_Mist" lookup so the body is found on
                                // later updates.
                                fakeMist.name = "AswidBody_Mist";
                                fakeMist.transform.localPosition = Vector3.zero;
                                fakeMist.transform.localScale = Vector3.one;
                                // Reading renderer.material gives each renderer its own material
                                // instance, so the 0.3 alpha change only affects this clone;
                                // renderers whose shader lacks _Color are left as they are.
                                foreach (var renderer in fakeMist.GetComponentsInChildren<Renderer>())
                                {
                                    if (renderer.material != null && renderer.material.HasProperty("_Color"))
                                    {
                                        Color c = renderer.material.GetColor("_Color");
                                        c.a = 0.3f;
                                        renderer.material.SetColor("_Color", c);
                                    }
                                }
                            }
                        }
                    }
                    else if (!isMist && mistBody != null)
                    {
                        UnityEngine.Object.Destroy(mistBody.gameObject);
                    }

                    // The normal visual stays hidden while either form flag is set and is shown
                    // again once both are clear.
                    bool inForm = isBat || isMist;
                    if (inForm) PlayerVisualHider.Hide(visual, "aswid-remote-form");
                    else PlayerVisualHider.Show(visual, "aswid-remote-revert");
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Aswid_Damage_Patch
    {
        /// <summary>
        /// Records health before the original Damage runs so the Postfix can tell whether this hit
        /// took the target from alive to dead.
        /// </summary>
        public static void Prefix(Character __instance, HitData hit, out float __state)
        {
            // A null instance stores 0, which makes the kill check in the Postfix fail.
            __state = __instance != null ? __instance.GetHealth() : 0f;
        }

        public static void Postfix(Character __instance, HitData hit, float __state)
        {
            // Lifesteal and consuming only apply when the target is not a player.
            if (hit == null || __instance == null || __instance.IsPlayer()) return;

            Character attacker = hit.GetAttacker();
            // Only hits from this client's own player count, so each client heals only its own
            // Aswid.
            if (attacker != null && attacker.IsPlayer() && attacker == Player.m_localPlayer)
            {
                ZNetView netView = attacker.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid())
                {
                    string race = netView.GetZDO().GetString("RacesOfValheim_Race", "Human");
                    if (race == "Aswid") // Aswid
                    {
                        // Only blunt, slash, pierce, chop, pickaxe and generic damage are summed;
                        // elemental damage types do not add to healing.
                        float totalDamage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_chop + hit.m_damage.m_pickaxe + hit.m_damage.m_damage;
                        if (totalDamage > 0)
                        {
                            int state = BossProgressionManager.GetCurrentProgressionState();
                            AswidProgression.AswidRules rules = AswidProgression.GetRules(state);
                            
                            // Example: state 5 gives 0.10; at night with a multiplier of 1.5 that
                            // becomes 0.15, so a 40-damage hit heals 6.
                            float stealPct = rules.LifestealPercent;

                            if (EnvMan.instance != null && EnvMan.IsNight())
                            {
                                stealPct *= AswidConfig.NightMultiplier.Value;
                            }

                            if (stealPct > 0)
                            {
                                float healAmount = totalDamage * stealPct;
                                Player.m_localPlayer.Heal(healAmount, true);
                            }
                        }

                        // A kill means the target had health above 0 before the hit and 0 or less
                        // after it; the mob's max health is what gets passed to TryConsumeMob.
                        if (__state > 0f && __instance.GetHealth() <= 0f)
                        {
                            if (totalDamage > 0)
                            {
                                AswidRace.TryConsumeMob(__instance, __instance.GetMaxHealth());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the character is the local player, the local player is Aswid, and the
        /// current weapon's skill type is BloodMagic.
        /// </summary>
        public static bool IsLocalAswidWieldingBloodMagic(Character character)
        {
            if (character == null || character != Player.m_localPlayer) return false;
            if (!AswidRace.IsAswid()) return false;
            ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();
            return weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic;
        }

        [HarmonyPatch(typeof(Character), "TryUseEitr")]
        public static class Character_TryUseEitr_Patch
        {
            /// <summary>
            /// Returning false skips the original method and forces a true result, so an eitr check
            /// for a blood-magic weapon always succeeds.
            /// </summary>
            public static bool Prefix(Character __instance, ref bool __result)
            {
                if (!IsLocalAswidWieldingBloodMagic(__instance)) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "HaveEitr")]
        public static class Player_HaveEitr_Patch
        {
            /// <summary>
            /// Overrides the result after the original runs, so the player reports having eitr even
            /// when the pool is empty.
            /// </summary>
            public static void Postfix(Player __instance, ref bool __result)
            {
                if (IsLocalAswidWieldingBloodMagic(__instance))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UseEitr")]
        public static class Player_UseEitr_Patch
        {
            /// <summary>
            /// Returning false skips the original, so no eitr is deducted while a blood-magic
            /// weapon is held.
            /// </summary>
            public static bool Prefix(Player __instance)
            {
                return !IsLocalAswidWieldingBloodMagic(__instance);
            }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        public static class Aswid_Skills_RaiseSkill_Patch
        {
            public static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
            {
                // The player is read through reflection from Skills' m_player field.
                Player player = Traverse.Create(__instance).Field("m_player").GetValue<Player>();
                if (player != null && player == Player.m_localPlayer && AswidRace.IsAswid())
                {
                    if (skillType == Skills.SkillType.BloodMagic)
                    {
                        // Scales the factor before the original RaiseSkill uses it, so only
                        // blood-magic gains for the local Aswid change.
                        factor *= AswidConfig.BloodMagicSkillGainMultiplier.Value;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    public static class Aswid_PlayerUpdateFood_Patch
    {
        public static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            if (__instance != Player.m_localPlayer || !AswidRace.IsAswid()) return;

            // The extra food slot is separate from the player's normal food list, so its timer and
            // values are advanced here on each food update.
            if (AswidFoodManager.ExtraFoods.TryGetValue(__instance, out var extraFood))
            {
                if (extraFood == null) return;

                extraFood.m_time += dt;
                // If the item or its shared data is missing, the timer still advances but the
                // values are neither decayed nor expired.
                if (extraFood.m_item != null && extraFood.m_item.m_shared != null)
                {
                    // The entry is removed through AswidFoodManager once its elapsed time reaches
                    // the item's burn time.
                    if (extraFood.m_time >= extraFood.m_item.m_shared.m_foodBurnTime)
                    {
                        AswidFoodManager.ClearFood(__instance);
                    }
                    else
                    {
                        // Example: food 50 and burn time 1000 at 500 seconds gives percent 0.5, so
                        // health becomes Lerp(50, 10, 0.5) = 30; the values fall linearly to 20%
                        // of their full size.
                        float percent = extraFood.m_time / extraFood.m_item.m_shared.m_foodBurnTime;
                        extraFood.m_health = Mathf.Lerp(extraFood.m_item.m_shared.m_food, extraFood.m_item.m_shared.m_food * 0.2f, percent);
                        extraFood.m_stamina = Mathf.Lerp(extraFood.m_item.m_shared.m_foodStamina, extraFood.m_item.m_shared.m_foodStamina * 0.2f, percent);
                        extraFood.m_eitr = Mathf.Lerp(extraFood.m_item.m_shared.m_foodEitr, extraFood.m_item.m_shared.m_foodEitr * 0.2f, percent);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class Aswid_PlayerGetTotalFoodValue_Patch
    {
        /// <summary>
        /// Adds the extra slot's current values into the totals the original just computed, so the
        /// bonus raises max health, stamina and eitr.
        /// </summary>
        public static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance != Player.m_localPlayer || !AswidRace.IsAswid()) return;

            if (AswidFoodManager.ExtraFoods.TryGetValue(__instance, out var extraFood))
            {
                if (extraFood == null) return;

                hp += extraFood.m_health;
                stamina += extraFood.m_stamina;
                eitr += extraFood.m_eitr;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "ClearFood")]
    public static class Aswid_Player_ClearFood_Patch
    {
        public static bool Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && AswidRace.IsAswid())
            {
                // Food is preserved only for the local Aswid when dead or at zero health; any
                // other ClearFood call runs normally.
                if (__instance.IsDead() || __instance.GetHealth() <= 0f)
                {
                    Jotunn.Logger.LogInfo("[AswidRace] Preserving food buffs through death (Aswid racial trait).");
                    // Returning false skips the original ClearFood entirely.
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Defines Aswid's progression states.
    /// </summary>
    public static class AswidProgression
    {
        public class AswidRules
        {
            public float BonusHealth;
            public float BonusStamina;
            public bool HasSurtlingForm;
            public float LifestealPercent;
        }

        /// <summary>
        /// Gets the passive rules for Aswid based on the current progression state.
        /// </summary>
        public static AswidRules GetRules(int state)
        {
            AswidRules rules = new AswidRules();
            // Each state step adds 2% lifesteal: state 0 gives 0 and no healing, state 4 gives
            // 0.08.
            rules.LifestealPercent = (state * 2f) / 100f;
            // HasSurtlingForm is set from state 8 up.
            if (state >= 8)
            {
                rules.HasSurtlingForm = true;
            }
            return rules;
        }

        public enum FormType
        {
            None,
            Bat,
        }

        public class FormRules
        {
            public FormType Form;
            public bool NeedsNight;
        }

        /// <summary>
        /// State 3 or higher allows bat form at any time, state 2 allows it only at night, and
        /// lower states get no form.
        /// </summary>
        public static FormRules GetGKeyRules(int state)
        {
            FormRules rules = new FormRules();
            if (state >= 3)
            {
                rules.Form = FormType.Bat;
                rules.NeedsNight = false;
            }
            else if (state >= 2)
            {
                rules.Form = FormType.Bat;
                rules.NeedsNight = true;
            }

            // Callers get null rather than a rules object with Form None, so they must check for
            // null.
            if (rules.Form == FormType.None) return null;
            return rules;
        }
    }
}
