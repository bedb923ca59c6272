/*
 * Harmony patches that give players whose synced race string is "Aswid" their race traits. Most
 * patches act only for the local player, checked with AswidRace.IsAswid() or the race key in the
 * player's ZDO. The visuals patch instead acts on remote players and rebuilds bat and mist bodies
 * from flags the owner writes to the ZDO. Lifesteal, the surtling-form scale and the stamina bonus
 * all read the same boss progression state through AswidProgression.GetRules. An extra food slot
 * held in AswidFoodManager.ExtraFoods is ticked, totalled and consumed alongside the normal food
 * list. The swim patch sets a static flag that UseStamina reads while OnSwimming is running.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Aswid_PlayerUpdate_Patch
    {
        public static void Postfix(Player __instance)
        {
            if (__instance == null) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            // A missing race key reads as "Human", so players who never picked a race are never
            // treated as Aswid.
            if (nview != null && nview.IsValid() && nview.GetZDO().GetString("RacesOfValheim_Race", "Human") == "Aswid")
            {
                // Only the local player's own key press flips the toggle, so remote Aswid copies
                // in the same Update loop never change the shared static flags.
                if (__instance == Player.m_localPlayer && RaceInput.Allowed && RaceInput.IsDownIgnoringHeldKeys(AswidConfig.ToggleDevourKey.Value))
                {
                    AswidRace.DevourEnabled = !AswidRace.DevourEnabled;
                    // The aura flag always follows the devour flag, so one key press switches
                    // both.
                    AswidRace.AuraEnabled = AswidRace.DevourEnabled;
                    string msg = ModText.Get(AswidRace.DevourEnabled ? "rov_msg_aswid_aura_enabled" : "rov_msg_aswid_aura_disabled");
                    __instance.Message(MessageHud.MessageType.Center, msg);
                }

                // A remote Aswid is sized by the state and forms its owner writes to its ZDO.
                bool local = __instance == Player.m_localPlayer;
                var rules = AswidProgression.GetRules(local ? BossProgressionManager.GetCurrentProgressionState()
                    : nview.GetZDO().GetInt("RacesOfValheim_AswidState", 0));
                bool transformed = local ? AswidRace.Instance == null || AswidRace.Instance.IsTransformed || AswidRace.Instance.IsTransforming
                    : nview.GetZDO().GetBool("Aswid_IsBatForm", false) || nview.GetZDO().GetBool("Aswid_IsMistForm", false);
                // This runs every frame and overwrites the scale, so it is limited to
                // untransformed players, and skipped mid-transformation, to leave a form's own
                // scale alone; at progression state 8 or more the player is 1.1 times normal size,
                // and below that the scale is reset to one.
                if (!transformed)
                {
                    if (rules != null && rules.HasSurtlingForm)
                    {
                        __instance.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
                    }
                    else
                    {
                        __instance.transform.localScale = Vector3.one;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class Aswid_MultiplayerVisuals_Patch
    {
        public static void Postfix(VisEquipment __instance)
        {
            // Only player visuals are handled here.
            if (!__instance.m_isPlayer) return;
            
            Player player = __instance.GetComponent<Player>();
            // The owning client is skipped, so only copies of the player seen by other clients are
            // changed here.
            if (player == null || player.IsOwner()) return; // Only apply to remote players

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO().GetString("RacesOfValheim_Race", "Human") == "Aswid")
            {
                bool isBat = nview.GetZDO().GetBool("Aswid_IsBatForm", false);
                bool isMist = nview.GetZDO().GetBool("Aswid_IsMistForm", false);

                // The private flying flag is set through reflection so the remote copy matches the
                // owner's bat state.
                Traverse.Create(player).Field("m_flying").SetValue(isBat);
                
                Rigidbody rb = player.GetComponent<Rigidbody>();
                // Gravity is written only when it is wrong for the form (on while a bat, off
                // otherwise), so an unchanged state costs no write.
                if (rb != null && rb.useGravity == isBat)
                {
                    rb.useGravity = !isBat;
                }

                Transform visual = player.transform.Find("Visual");
                Transform batBody = player.transform.Find("AswidBody_Bat");

                // The bat body is cloned once from the first Animator object in the "Bat" prefab,
                // and its name is how later calls find it again.
                if (isBat && batBody == null)
                {
                    GameObject batPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Bat");
                    if (batPrefab != null)
                    {
                        GameObject? batVisual = batPrefab.GetComponentInChildren<Animator>()?.gameObject;
                        if (batVisual != null)
                        {
                            GameObject clone = Object.Instantiate(batVisual, player.transform.position, player.transform.rotation, player.transform);
                            clone.name = "AswidBody_Bat";
                            clone.transform.localPosition = Vector3.zero;
                        }
                    }
                }
                else if (!isBat && batBody != null)
                {
                    // Clearing the synced flag removes the clone, so a later bat flag builds a
                    // fresh one.
                    Object.Destroy(batBody.gameObject);
                }

                // Mist (suspended) body
                Transform mistBody = player.transform.Find("AswidBody_Mist");
                // The mist body follows the same create-once, destroy-on-clear pattern, using the
                // "Visual" child of the "Wraith" prefab.
                if (isMist && mistBody == null)
                {
                    GameObject wraithPrefab = PrefabManager.Cache.GetPrefab<GameObject>("Wraith");
                    if (wraithPrefab != null)
                    {
                        GameObject? ghostVisual = wraithPrefab.transform.Find("Visual")?.gameObject;
                        if (ghostVisual != null)
                        {
                            GameObject clone = Object.Instantiate(ghostVisual, player.transform.position, player.transform.rotation, player.transform);
                            clone.name = "AswidBody_Mist";
                            clone.transform.localPosition = Vector3.zero;
                            clone.transform.localScale = Vector3.one; // Ensure proper scaling if Wraith is scaled diff than Player
                            
                            // Ghostly/translucent material look if possible
                            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>())
                            {
                                // In Unity, reading r.material gives this renderer its own
                                // material instance, so setting alpha to 0.3 fades only the clone
                                // and not the shared prefab material.
                                if (r.material != null && r.material.HasProperty("_Color"))
                                {
                                    Color c = r.material.GetColor("_Color");
                                    c.a = 0.3f;
                                    r.material.SetColor("_Color", c);
                                }
                            }
                        }
                    }
                }
                else if (!isMist && mistBody != null)
                {
                    Object.Destroy(mistBody.gameObject);
                }

                // The normal body is hidden while either form is shown and shown again when
                // neither flag is set.
                if (isBat || isMist)
                {
                    PlayerVisualHider.Hide(visual, "aswid-remote-form");
                }
                else
                {
                    PlayerVisualHider.Show(visual, "aswid-remote-revert");
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Aswid_Damage_Patch
    {
        // Prefix records target HP before the hit so the Postfix can detect lethal blows.
        // __state is an out-parameter passed from prefix → postfix.
        public static void Prefix(Character __instance, HitData hit, out float __state)
        {
            // A null target records 0, which makes the lethal-blow check in the Postfix fail.
            __state = __instance != null ? __instance.GetHealth() : 0f;
            // A hit on the local Aswid starts the bat form's combat lock.
            if (__instance == Player.m_localPlayer && AswidRace.IsAswid()) AswidRace.LastHurtTime = Time.time;
        }

        public static void Postfix(Character __instance, HitData hit, float __state)
        {
            // Player targets are skipped, so neither lifesteal nor consuming applies in
            // player-versus-player hits.
            if (hit == null || __instance == null || __instance.IsPlayer()) return;

            Character attacker = hit.GetAttacker();
            // Only the local attacker is handled, because the heal below is always applied to
            // Player.m_localPlayer.
            if (attacker != null && attacker.IsPlayer() && attacker == Player.m_localPlayer)
            {
                var nview = attacker.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetString("RacesOfValheim_Race", "Human") == "Aswid")
                {
                    // Lifesteal
                    float dmg = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + 
                                hit.m_damage.m_chop + hit.m_damage.m_pickaxe + hit.m_damage.m_damage;
                    if (dmg > 0f)
                    {
                        var rules = AswidProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());
                        // GetRules never returns null; for example state 5 gives 0.10, and with a
                        // night multiplier of 2 that becomes 0.20, so a 50-damage hit heals 10.
                        float lifestealPercent = rules.LifestealPercent;

                        if (EnvMan.instance != null && EnvMan.IsNight())
                        {
                            lifestealPercent *= AswidConfig.NightMultiplier.Value;
                        }

                        if (lifestealPercent > 0f)
                        {
                            float healAmount = dmg * lifestealPercent;
                            Player.m_localPlayer.Heal(healAmount, true);
                        }
                    }

                    // The target counts as killed by this hit only if it had health before the
                    // hit, has none after, and the hit carried counted damage.
                    if (__state > 0f && __instance.GetHealth() <= 0f && dmg > 0f)
                    {
                        AswidRace.TryConsumeMob(__instance, __instance.GetMaxHealth());
                    }
                }
            }
        }
        /// <summary>
        /// Shared by the three eitr patches below; true only for the local Aswid player holding a
        /// weapon whose skill is BloodMagic.
        /// </summary>
        public static bool IsLocalAswidWieldingBloodMagic(Character character)
        {
            if (character == null || character != Player.m_localPlayer) return false;
            if (!AswidRace.IsAswid()) return false;
            
            ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();
            return weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.TryUseEitr))]
        public static class Character_TryUseEitr_Patch
        {
            public static bool Prefix(Character __instance, ref bool __result)
            {
                // Returning false skips the original method, and the forced result lets the cast
                // go ahead with no eitr check.
                if (!IsLocalAswidWieldingBloodMagic(__instance)) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveEitr))]
        public static class Player_HaveEitr_Patch
        {
            /// <summary>
            /// The Postfix overrides whatever the original returned, so the eitr check passes even
            /// when the eitr pool is empty.
            /// </summary>
            public static void Postfix(Player __instance, ref bool __result)
            {
                if (IsLocalAswidWieldingBloodMagic(__instance))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
        public static class Player_UseEitr_Patch
        {
            /// <summary>
            /// Skipping the original leaves the eitr pool untouched for blood-magic use.
            /// </summary>
            public static bool Prefix(Player __instance)
            {
                if (IsLocalAswidWieldingBloodMagic(__instance))
                {
                    return false; // Skip actual Eitr depletion
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        public static class Aswid_Skills_RaiseSkill_Patch
        {
            public static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
            {
                // The owning player is a private field, read through reflection, so that only the
                // local player's skills are scaled.
                var player = Traverse.Create(__instance).Field("m_player").GetValue<Player>();
                if (player != null && player == Player.m_localPlayer && AswidRace.IsAswid())
                {
                    if (skillType == Skills.SkillType.BloodMagic)
                    {
                        // The factor is scaled before the original applies it; a multiplier of 2
                        // doubles each blood-magic gain.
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

            if (AswidFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food f) && f != null)
            {
                // The extra food ages by the same frame time that the normal foods are ticked
                // with.
                f.m_time += dt;
                if (f.m_item != null && f.m_item.m_shared != null)
                {
                    // When burn time is reached the slot is cleared; a burn time of zero clears it
                    // at once, before the division below could run.
                    if (f.m_time >= f.m_item.m_shared.m_foodBurnTime)
                    {
                        AswidFoodManager.ClearFood(__instance);
                    }
                    else
                    {
                        // t goes from 0 up toward 1; for example with a 1200 s burn time, 600 s
                        // gives t = 0.5, and 50 food health lerps from 50 toward 10 to give 30.
                        float t = f.m_time / f.m_item.m_shared.m_foodBurnTime;
                        f.m_health = Mathf.Lerp(f.m_item.m_shared.m_food, f.m_item.m_shared.m_food * 0.2f, t);
                        f.m_stamina = Mathf.Lerp(f.m_item.m_shared.m_foodStamina, f.m_item.m_shared.m_foodStamina * 0.2f, t);
                        f.m_eitr = Mathf.Lerp(f.m_item.m_shared.m_foodEitr, f.m_item.m_shared.m_foodEitr * 0.2f, t);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class Aswid_PlayerGetTotalFoodValue_Patch
    {
        public static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance != Player.m_localPlayer || !AswidRace.IsAswid()) return;
            
            // The extra slot's current, already decayed values are added on top of the totals from
            // the normal foods.
            if (AswidFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food f) && f != null)
            {
                hp += f.m_health;
                stamina += f.m_stamina;
                eitr += f.m_eitr;
            }

            // Add the race stamina bonus
            stamina += AswidRace.GetStaminaBonus(BossProgressionManager.GetCurrentProgressionState());
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class Aswid_UseStamina_Patch
    {
        public static void Prefix(Player __instance, ref float v)
        {
            if (__instance != Player.m_localPlayer || !AswidRace.IsAswid()) return;

            // The cost multiplier applies to every stamina use, and the swim multiplier stacks on
            // it; for example 0.8 times 1.5 gives 1.2 times the base cost.
            v *= AswidConfig.StaminaCostMultiplier.Value;
            // The swim flag is only true during OnSwimming, so only costs charged inside that call
            // get the swim multiplier.
            if (Aswid_SwimCost_Patch.Swimming && AswidConfig.RunningWaterEnabled.Value)
            {
                v *= AswidConfig.SwimStaminaMultiplier.Value;
            }
        }
    }

    /// <summary>
    /// Tracks whether the local player is swimming, so UseStamina can apply the swim
    /// stamina multiplier. The Finalizer resets the flag once OnSwimming returns.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSwimming")]
    public static class Aswid_SwimCost_Patch
    {
        public static bool Swimming { get; private set; }

        public static void Prefix(Player __instance)
        {
            // The flag is set only for the local player, so a remote player's OnSwimming leaves it
            // false.
            Swimming = __instance == Player.m_localPlayer;
        }

        public static void Finalizer()
        {
            // A Harmony Finalizer runs even if OnSwimming throws, so the flag cannot stay set
            // afterwards.
            Swimming = false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    public static class Aswid_SeaCameraSway_Patch
    {
        private const float DegreesAtStrengthOne = 4f;
        private static float sway;

        public static void Postfix(float dt, ref Quaternion rot)
        {
            bool active = AswidRace.OnWater && AswidConfig.SeaCameraSway.Value && AswidRace.IsAswid()
                && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead();
            // Sway moves toward 1 or 0 at one unit per second, so the roll fades in or out over
            // about a second instead of snapping.
            sway = Mathf.MoveTowards(sway, active ? 1f : 0f, dt);
            if (sway <= 0f) return;

            float t = Time.time;
            // The two sine terms together peak at about 1.4, so at strength 1 the roll reaches
            // about 5.6 degrees either way.
            float roll = (Mathf.Sin(t * 0.9f) + 0.4f * Mathf.Sin(t * 2.3f))
                * DegreesAtStrengthOne * AswidConfig.SeaCameraSwayStrength.Value * sway;
            // Rolling about the forward axis tilts the horizon without changing where the camera
            // points.
            rot *= Quaternion.AngleAxis(roll, Vector3.forward);
        }
    }

    [HarmonyPatch(typeof(Player), "RemoveOneFood")]
    public static class Aswid_PlayerRemoveOneFood_Patch
    {
        public static bool Prefix(Player __instance, System.Collections.Generic.List<Player.Food> ___m_foods, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !AswidRace.IsAswid()) return true;

            // If we have an extra food, there is a chance it gets consumed instead of a real one.
            if (AswidFoodManager.ExtraFoods.TryGetValue(__instance, out Player.Food extra) && extra != null)
            {
                // A null food list counts as empty, so the extra slot is always the one chosen.
                int count = ___m_foods != null ? ___m_foods.Count : 0;
                // Random.Range with ints excludes the maximum, so roll lies in 0..count and the
                // extra slot is picked with chance 1/(count+1); with three normal foods that is 1
                // in 4.
                int roll = UnityEngine.Random.Range(0, count + 1);
                
                if (roll >= count)
                {
                    // Consume the extra food instead of a regular one
                    AswidFoodManager.ClearFood(__instance);
                    // The true result reports that a food was removed even though the normal list
                    // was left unchanged.
                    __result = true;
                    return false; // Skip original method
                }
            }
            return true; // Run original method
        }
    }

    [HarmonyPatch(typeof(Player), "ClearFood")]
    public static class Aswid_Player_ClearFood_Patch
    {
        public static bool Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && AswidRace.IsAswid())
            {
                // Preserve food buffs through death.
                if (__instance.IsDead() || __instance.GetHealth() <= 0f)
                {
                    Jotunn.Logger.LogInfo("[AswidRace] Preserving food buffs through death (Aswid racial trait).");
                    return false; // Prevent ClearFood
                }
            }
            return true; // Run ClearFood
        }
    }
}
