/*
 * Harmony patches that give the local Draugh player abilities, each unlocked by a minimum
 * progression state from BossProgressionManager. Physical hits gain poison and stagger bonuses,
 * and parries splash poison and may set off a frost burst limited by a cooldown. Being wet, skill
 * loss on death and death itself are also changed. Undying Will cancels a death and sets
 * DraughRace.isUndying; while that flag is set, ApplyDamage on the player is skipped, and at a
 * higher state a kill by the player clears it with a heal. Cooldowns are kept as Time.time stamps
 * in static fields on DraughRace or on the patch class, and every call shares them.
 */
using UnityEngine;
using Jotunn.Managers;
using HarmonyLib;

namespace RacesOfValheim
{
    public static class DraughProgressionPatches
    {
        /// <summary>
        /// Postfix on SE_Wet.Setup: for the local Draugh at state 2 or above, health regen comes
        /// from config, the stamina regen multiplier is set to 1.0 so stamina regen is not scaled,
        /// and the tooltip key is replaced.
        /// </summary>
        [HarmonyPatch(typeof(SE_Wet), "Setup")]
        public static class SE_Wet_Setup_Patch
        {
            public static void Postfix(SE_Wet __instance, Character character)
            {
                if (character == Player.m_localPlayer && DraughRace.IsDraugh() && BossProgressionManager.GetCurrentProgressionState() >= 2)
                {
                    __instance.m_healthRegenMultiplier = DraughConfig.WetHealthRegenMultiplier.Value;
                    __instance.m_staminaRegenMultiplier = 1.0f;
                    __instance.m_tooltip = "$rov_se_draugh_wet_tooltip";
                }
            }
        }

        /// <summary>
        /// Prefix, so the added poison and the scaled physical damage are already in the HitData
        /// when the original Character.Damage processes it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Draugh_DealDamage_Patch
        {
            public static void Prefix(Character __instance, HitData hit)
            {
                // A hit with no resolvable attacker is left untouched, since GetAttacker is
                // compared right below.
                if (hit == null || __instance == null || hit.GetAttacker() == null)
                    return;

                if (hit.GetAttacker() == Player.m_localPlayer && DraughRace.IsDraugh())
                {
                    int state = BossProgressionManager.GetCurrentProgressionState();

                    if (state >= 3)
                    {
                        // Only blunt, slash, pierce and chop are summed; e.g. 20 slash plus 10
                        // pierce with PoisonOnHitPercent 0.2 adds 30 × 0.2 = 6 poison.
                        float damage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_chop;
                        // Hits made with the BloodMagic or ElementalMagic skill get no poison,
                        // even if they carry physical damage.
                        if (damage > 0f && hit.m_skill != Skills.SkillType.BloodMagic && hit.m_skill != Skills.SkillType.ElementalMagic)
                        {
                            hit.m_damage.m_poison += damage * DraughConfig.PoisonOnHitPercent.Value;
                        }
                    }

                    // This runs after the poison step, so poison comes from the unscaled values;
                    // e.g. 20 slash with a multiplier of 1.5 becomes 30, while the poison still
                    // uses 20.
                    if (state >= 4 && __instance.IsStaggering())
                    {
                        float multiplier = DraughConfig.StaggerCritMultiplier.Value;
                        hit.m_damage.m_blunt *= multiplier;
                        hit.m_damage.m_slash *= multiplier;
                        hit.m_damage.m_pierce *= multiplier;
                        hit.m_damage.m_chop *= multiplier;
                    }
                }
            }
        }

        /// <summary>
        /// Postfix on Humanoid.BlockAttack; __result is true only when the block succeeded, and
        /// only then is the block checked as a parry by the local Draugh.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        public static class Draugh_Parry_Patch
        {
            /// <summary>
            /// Time.time of the last North Wind burst; because it starts at -100, the first burst
            /// is available at once whenever the cooldown is at most 100 seconds plus the time
            /// already elapsed.
            /// </summary>
            private static float lastNorthWindTime = -100f;

            public static void Postfix(Humanoid __instance, HitData hit, Character attacker, ref bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer || attacker == null)
                    return;

                if (DraughRace.IsDraugh())
                {
                    int state = BossProgressionManager.GetCurrentProgressionState();

                    if (state >= 3)
                    {
                        var traverse = Traverse.Create(__instance);
                        // m_blockTimer is private, so it is read through Traverse; it is treated
                        // as seconds since the block was raised, and -1 is skipped as having no
                        // timing.
                        float blockTimer = traverse.Field("m_blockTimer").GetValue<float>();
                        float parryWindow = DraughConfig.ParryWindow.Value;

                        // A parry is a block within ParryWindow seconds; with a window of 0.25, a
                        // timer of 0.1 counts and 0.3 does not.
                        if (blockTimer != -1f && blockTimer <= parryWindow)
                        {
                            HitData poisonHit = new HitData();
                            poisonHit.m_damage.m_poison = DraughConfig.PoisonSplashDamage.Value;
                            poisonHit.m_point = attacker.GetCenterPoint();
                            poisonHit.SetAttacker(__instance);
                            poisonHit.m_dir = (attacker.GetCenterPoint() - __instance.GetCenterPoint()).normalized;
                            // ApplyDamage is called directly instead of Damage, so this splash
                            // does not pass back through the Character.Damage patches in this
                            // file.
                            attacker.ApplyDamage(poisonHit, true, false);

                            // The effect is optional; if the prefab is not found, the damage still
                            // applies and the log reports it.
                            var vfx = ZNetScene.instance.GetPrefab("vfx_blob_hit");
                            if (vfx != null)
                            {
                                Object.Instantiate(vfx, attacker.GetCenterPoint(), Quaternion.identity);
                            }

                            Jotunn.Logger.LogInfo($"[Draugh] Parry on '{attacker.name}': {DraughConfig.PoisonSplashDamage.Value:F0} poison, " +
                                                  $"blockTimer={blockTimer:F3} of {parryWindow:F2}, " +
                                                  $"splash vfx={(vfx != null ? "vfx_blob_hit" : "NOT RESOLVED")}.");

                            // Phase 5: North Wind AoE burst
                            if (state >= 5 && (Time.time - lastNorthWindTime >= DraughConfig.NorthWindCooldown.Value))
                            {
                                // The stamp is set before the burst, so the cooldown counts from
                                // this parry.
                                lastNorthWindTime = Time.time;

                                // Ice burst VFX
                                var icyBurstVfx = ZNetScene.instance.GetPrefab("vfx_sledge_iron_hit");
                                // Falls back to a second effect prefab when the first is not
                                // loaded.
                                if (icyBurstVfx == null)
                                    icyBurstVfx = ZNetScene.instance.GetPrefab("vfx_ice_hit");
                                if (icyBurstVfx != null)
                                {
                                    Object.Instantiate(icyBurstVfx, __instance.transform.position, Quaternion.identity);
                                }

                                float radius = DraughConfig.NorthWindRadius.Value;
                                // Every loaded character is scanned, and players and dead
                                // characters are skipped, so only living non-players within
                                // NorthWindRadius of the player's position are hit.
                                var nearbyChars = Character.GetAllCharacters();
                                foreach (var other in nearbyChars)
                                {
                                    if (other == null || other == __instance)
                                        continue;

                                    if (!other.IsPlayer() && !other.IsDead())
                                    {
                                        float dist = Vector3.Distance(__instance.transform.position, other.transform.position);
                                        if (dist <= radius)
                                        {
                                            HitData frostHit = new HitData();
                                            frostHit.m_damage.m_frost = DraughConfig.NorthWindFrostDamage.Value;
                                            frostHit.m_point = other.GetCenterPoint();
                                            frostHit.SetAttacker(__instance);
                                            frostHit.m_dir = (other.GetCenterPoint() - __instance.GetCenterPoint()).normalized;
                                            // Push force travels along m_dir, pushing each target
                                            // away from the player.
                                            frostHit.m_pushForce = DraughConfig.NorthWindPushForce.Value;
                                            other.ApplyDamage(frostHit, true, false);
                                        }
                                    }
                                }
                                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, ModText.Get("rov_msg_draugh_northern_wind_blows"));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returning false skips Skills.LowerAllSkills, so the local Draugh at state 4 or above
        /// loses no skills; in every other case the original runs.
        /// </summary>
        [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
        public static class Draugh_NoSkillDrain_Patch
        {
            public static bool Prefix(Skills __instance)
            {
                // m_player is private on Skills, hence Traverse; a null result falls through to
                // the original.
                var player = Traverse.Create(__instance).Field("m_player").GetValue<Player>();
                if (player != null && player == Player.m_localPlayer && DraughRace.IsDraugh())
                {
                    if (BossProgressionManager.GetCurrentProgressionState() >= 4)
                        return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        public static class Draugh_DeathAura_Patch
        {
            /// <summary>
            /// Low priority makes this run after prefixes of default priority, so the Undying Will
            /// prefix below has already stamped lastUndyingWillTime for this frame.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            public static void Prefix(Player __instance)
            {
                // When Undying Will fired in this same frame, this death was just cancelled, so no
                // meat is dropped.
                if (__instance == Player.m_localPlayer && DraughRace.isUndying && DraughRace.lastUndyingWillTime == Time.time)
                    return;

                // This applies to the death of any player, not only a Draugh; the check is on who
                // stands nearby.
                if (BossProgressionManager.GetCurrentProgressionState() >= 4)
                {
                    bool draughNearby = false;
                    var allPlayers = Player.GetAllPlayers();
                    foreach (var p in allPlayers)
                    {
                        // GetAllPlayers also returns the dying player, so a dying Draugh counts as
                        // nearby at distance zero.
                        if (DraughVisuals.GetPlayerRace(p) == DraughVisuals.RaceId)
                        {
                            if (Vector3.Distance(__instance.transform.position, p.transform.position) <= DraughConfig.DeathAuraRadius.Value)
                            {
                                draughNearby = true;
                                break;
                            }
                        }
                    }

                    if (draughNearby)
                    {
                        GameObject meatPrefab = ObjectDB.instance.GetItemPrefab("HumanMeat");
                        if (meatPrefab != null)
                        {
                            // Spawns 1 m above the body and is flung upward at 5 plus a random
                            // vector of up to 2 in any direction.
                            Vector3 spawnPosition = __instance.transform.position + Vector3.up * 1.0f;
                            GameObject droppedMeat = Object.Instantiate(meatPrefab, spawnPosition, Quaternion.identity);
                            var itemDrop = droppedMeat.GetComponent<ItemDrop>();
                            if (itemDrop != null)
                            {
                                itemDrop.m_itemData.m_stack = 1;
                                Rigidbody rb = droppedMeat.GetComponent<Rigidbody>();
                                if (rb != null)
                                {
                                    rb.linearVelocity = Vector3.up * 5.0f + Random.insideUnitSphere * 2.0f;
                                }
                            }
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        public static class Player_OnDeath_Undying_Patch
        {
            public static bool Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && DraughRace.IsDraugh() && BossProgressionManager.GetCurrentProgressionState() >= 6)
                {
                    // A death while already undying goes ahead, so Undying Will cannot chain into
                    // itself.
                    if (DraughRace.isUndying)
                        return true;

                    // Needs some eitr left and the cooldown elapsed; e.g. with a cooldown of 300
                    // and the last trigger at 100, it is allowed from Time.time 400 on.
                    if ((__instance.GetEitr() > 0f) && (Time.time - DraughRace.lastUndyingWillTime >= DraughConfig.UndyingWillCooldown.Value))
                    {
                        // The stamp is written here, and the death aura prefix compares against it
                        // in this same frame.
                        DraughRace.lastUndyingWillTime = Time.time;
                        DraughRace.isUndying = true;

                        __instance.SetHealth(1f);
                        // Coroutines need a MonoBehaviour, so the routine runs on
                        // DraughRace.Instance, which must exist by this point.
                        DraughRace.Instance.StartCoroutine(DraughRace.Instance.UndyingWillRoutine(__instance));

                        // False skips Player.OnDeath, so the player stays alive at 1 health.
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// While isUndying is set, every ApplyDamage call on the local Draugh is skipped, so no
        /// damage lands; other characters are not affected.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        public static class Character_ApplyDamage_Undying_Patch
        {
            public static bool Prefix(Character __instance, HitData hit)
            {
                if (__instance == Player.m_localPlayer && DraughRace.IsDraugh() && DraughRace.isUndying)
                {
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Character_Damage_SwarmOfTerror_Patch
        {
            public static void Prefix(Character __instance, HitData hit)
            {
                // Triggers when the local Draugh is the one being hit, at or above the Queen
                // state.
                if (__instance == Player.m_localPlayer && DraughRace.IsDraugh() && BossProgressionManager.GetCurrentProgressionState() >= BossProgressionManager.ProgressionState.Queen)
                {
                    // Hits with no attacker or no total damage do not set off the swarm.
                    if (hit == null || hit.GetAttacker() == null || hit.m_damage.GetTotalDamage() <= 0f)
                        return;

                    float dist = Vector3.Distance(hit.GetAttacker().transform.position, __instance.transform.position);
                    if (dist <= DraughConfig.SwarmDetectionRadius.Value)
                    {
                        // lastSeekerSpawnTime is shared, so a single spawn wave covers all hits
                        // within SwarmSpawnCooldown.
                        if (Time.time - DraughRace.lastSeekerSpawnTime >= DraughConfig.SwarmSpawnCooldown.Value)
                        {
                            DraughRace.lastSeekerSpawnTime = Time.time;

                            // The prefab is looked up among item prefabs first, then in ZNetScene.
                            GameObject seekerPrefab = ObjectDB.instance.GetItemPrefab("SeekerBrood");
                            if (seekerPrefab == null)
                                seekerPrefab = ZNetScene.instance.GetPrefab("SeekerBrood");

                            if (seekerPrefab != null)
                            {
                                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_swarm_terror"));

                                for (int i = 0; i < DraughConfig.SwarmSpawnCount.Value; i++)
                                {
                                    // Each brood lands about 1 m ahead of the player with up to
                                    // 1.5 m of random offset; y is then reset to the player's
                                    // height.
                                    Vector3 spawnPos = __instance.transform.position + __instance.transform.forward * 1.0f + Random.insideUnitSphere * 1.5f;
                                    spawnPos.y = __instance.transform.position.y;

                                    GameObject broodObj = Object.Instantiate(seekerPrefab, spawnPos, Quaternion.identity);
                                    Character broodChar = broodObj.GetComponent<Character>();
                                    if (broodChar != null)
                                    {
                                        // Joining the Players faction makes the brood side with
                                        // the player.
                                        broodChar.m_faction = Character.Faction.Players;
                                        var charDrop = broodObj.GetComponent<CharacterDrop>();
                                        if (charDrop != null)
                                        {
                                            // Removing CharacterDrop means the brood drops nothing
                                            // when it dies.
                                            Object.Destroy(charDrop);
                                        }

                                        // Each brood is killed by a coroutine after
                                        // SwarmBroodLifetime seconds.
                                        DraughRace.Instance.StartCoroutine(DraughRace.Instance.KillBroodAfterTime(broodChar, DraughConfig.SwarmBroodLifetime.Value));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            public static void Postfix(Character __instance, HitData hit)
            {
                // Runs after every Character.Damage call and acts only during Undying Will, when a
                // character other than the local player has health at or below zero after the
                // original ran.
                if (DraughRace.isUndying && __instance != Player.m_localPlayer && __instance.GetHealth() <= 0f)
                {
                    if (BossProgressionManager.GetCurrentProgressionState() >= 8)
                    {
                        if (hit != null && hit.GetAttacker() == Player.m_localPlayer)
                        {
                            // Clearing isUndying ends the ApplyDamage block on the player.
                            DraughRace.isUndying = false;
                            // e.g. 120 max health with StealBreathHealPercent 0.25 heals 30.
                            float healAmount = Player.m_localPlayer.GetMaxHealth() * DraughConfig.StealBreathHealPercent.Value;
                            Player.m_localPlayer.Heal(healAmount, true);

                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_draugh_steal_their_breath_death_denied"));

                            if (Player.m_localPlayer.GetComponent<VisEquipment>() != null)
                            {
                                // UpdateVisuals and UpdateColors are called through Traverse, so
                                // any Harmony postfixes on those methods run as well.
                                Traverse.Create(Player.m_localPlayer.GetComponent<VisEquipment>()).Method("UpdateVisuals").GetValue();
                                Traverse.Create(Player.m_localPlayer.GetComponent<VisEquipment>()).Method("UpdateColors").GetValue();
                            }
                        }
                    }
                }
            }
        }
    }
}
