using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Harmony hooks for the Sverm race: combat rules (damage, reflection, armour), the equipment
    /// the carapace allows, cosmetics reapplied after the game rebuilds the body, the remote
    /// Ravager model, and the progression state published on the player's ZDO.
    /// </summary>
    public static class SvermPatches
    {
        /// <summary>
        /// Publishes the player's Sverm progression state as a ZDO int; the ZDO is written only on change.
        /// </summary>
        public static void PublishState(Player player)
        {
            if (player == null) return;

            var nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            int state = BossProgressionManager.GetCurrentProgressionState();
            if (nview.GetZDO().GetInt("RacesOfValheim_SvermState", 0) != state)
            {
                nview.GetZDO().Set("RacesOfValheim_SvermState", state);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        public static class Sverm_GetBodyArmor_Patch
        {
            public static void Postfix(Player __instance, ref float __result)
            {
                if (__instance == null || !SvermVisuals.IsSvermPlayer(__instance)) return;
                float armor = SvermCarapace.GetArmor(SvermVisuals.GetRenderState(__instance));
                // The local player's Ravager form multiplies its own carapace armour.
                if (__instance == Player.m_localPlayer && SvermRavagerForm.IsActive)
                {
                    armor *= SvermConfig.RavagerArmorMultiplier;
                }
                __result += armor;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        public static class Sverm_EquipItem_Patch
        {
            public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || item.m_shared == null)
                {
                    return true;
                }

                if (!(__instance is Player player) || !SvermVisuals.IsSvermPlayer(player))
                {
                    return true;
                }

                // Slots the carapace seals cannot be equipped.
                if (!SvermCarapace.IsSealedSlot(item.m_shared.m_itemType))
                {
                    return true;
                }

                if (player == Player.m_localPlayer)
                {
                    player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_carapace_has_no_room_that"));
                }

                __result = false;
                return false;
            }
        }

        // The reflecting flag keeps the acid backlash from re-entering this patch.
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Sverm_Damage_Patch
        {
            private static bool reflecting;

            public static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null)
                {
                    return;
                }

                var attacker = hit.GetAttacker();

                // Hive workers deal a configured fraction of their damage.
                if (attacker != null && SvermWorker.IsWorker(attacker))
                {
                    hit.m_damage.Modify(SvermConfig.WorkerDamageFraction);
                }

                if (attacker is Player playerAttacker && SvermVisuals.IsSvermPlayer(playerAttacker))
                {
                    int state = SvermVisuals.GetRenderState(playerAttacker);
                    var attackerRules = SvermProgression.GetRules(state);

                    if (hit.m_skill == Skills.SkillType.Unarmed)
                    {
                        SvermClaws.ApplyToUnarmedHit(hit, state);
                    }

                    // Venom is added to every hit of a state that has it.
                    if (attackerRules.VenomOnHit > 0f)
                    {
                        hit.m_damage.m_poison += attackerRules.VenomOnHit;
                    }
                }

                if (!(__instance is Player player) || !SvermVisuals.IsSvermPlayer(player))
                {
                    return;
                }

                var rules = SvermProgression.GetRules(SvermVisuals.GetRenderState(player));

                if (rules.BluntWeakness != 0f && hit.m_damage.m_blunt > 0f)
                {
                    hit.m_damage.m_blunt *= 1f + rules.BluntWeakness;
                }

                if (rules.FireWeakness != 0f && hit.m_damage.m_fire > 0f)
                {
                    hit.m_damage.m_fire *= 1f + rules.FireWeakness;
                }

                // Acid hemolymph splashes back as poison on an attacker within range.
                if (rules.AcidHemolymph <= 0f || reflecting)
                {
                    return;
                }

                if (attacker == null || attacker == player || Vector3.Distance(attacker.transform.position, player.transform.position) > SvermConfig.HemolymphRange)
                {
                    return;
                }

                reflecting = true;
                try
                {
                    HitData backlash = new HitData();
                    backlash.m_damage.m_poison = rules.AcidHemolymph;
                    backlash.m_point = attacker.GetCenterPoint();
                    backlash.m_dir = (attacker.transform.position - player.transform.position).normalized;
                    backlash.SetAttacker(player);
                    attacker.Damage(backlash);
                }
                finally
                {
                    reflecting = false;
                }
            }
        }

        /// <summary>
        /// The game rewrites the body tint on every color update; the Sverm skin color is put back
        /// afterwards. The IsSvermPlayer guard keeps every other race untouched.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
        public static class Sverm_UpdateColors_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null || __instance.m_bodyModel == null) return;

                var player = __instance.GetComponent<Player>();
                if (player == null || !SvermVisuals.IsSvermPlayer(player)) return;

                var mat = __instance.m_bodyModel.material;
                if (mat != null && mat.HasProperty("_SkinColor"))
                {
                    mat.SetColor("_SkinColor", SvermVisuals.GetSkinColor(player));
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        public static class Sverm_UpdateVisuals_Patch
        {
            private static bool reentering;

            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null || reentering) return;

                var player = __instance.GetComponent<Player>();
                if (player == null || !SvermVisuals.IsSvermPlayer(player)) return;

                reentering = true;
                try { SvermVisuals.ApplyCarapace(player); }
                finally { reentering = false; }
            }
        }

        /// <summary>
        /// Scale on every frame, the cosmetic pass every half second per player, and carapace
        /// regeneration for the local Sverm.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        public static class Sverm_PlayerUpdate_Patch
        {
            private const float CosmeticInterval = 0.5f;

            private static readonly Dictionary<Player, float> nextCosmeticPass = new Dictionary<Player, float>();

            private static void PruneDestroyed()
            {
                var dead = new List<Player>();
                foreach (var p in nextCosmeticPass.Keys) if (p == null) dead.Add(p);
                foreach (var p in dead) nextCosmeticPass.Remove(p);
            }

            public static void Postfix(Player __instance)
            {
                if (__instance == null) return;

                bool isSverm = SvermVisuals.IsSvermPlayer(__instance);

                // Runs for every player, so a non-Sverm gets its scale put back.
                SvermVisuals.ApplyScale(__instance, isSverm);

                float due;
                bool known = nextCosmeticPass.TryGetValue(__instance, out due);
                if (!known) PruneDestroyed();
                if (!known || Time.time >= due)
                {
                    nextCosmeticPass[__instance] = Time.time + CosmeticInterval;
                    SvermVisuals.ApplyEyes(__instance);
                    SvermVisuals.ApplyClaws(__instance);
                    SvermVisuals.ApplySpines(__instance);
                    SvermVisuals.ApplyGlideMotes(__instance);
                    SvermVisuals.ApplyCarapace(__instance);

                    if (isSverm)
                    {
                        SvermClawSlot.Maintain(__instance);
                    }
                }

                // Regeneration — the local Sverm only.
                if (!isSverm || __instance != Player.m_localPlayer) return;

                float regen = SvermProgression.Current.CarapaceRegenPerSecond;
                if (regen > 0f && !__instance.IsDead() && __instance.GetHealth() < __instance.GetMaxHealth())
                {
                    __instance.Heal(regen * Time.deltaTime, false);
                }
            }
        }

        /// <summary>
        /// The remote (non-owner) view of the Ravager. Driven from the replicated ZDO flag: the
        /// Ravager's model is spawned and the normal body hidden, or the model is torn out and the
        /// body shown again.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        public static class Sverm_RavagerRemoteVisuals_Patch
        {
            private const string RemoteModelName = "SvermRavagerRemoteModel";

            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null || !__instance.m_isPlayer) return;

                var player = __instance.GetComponent<Player>();
                if (player == null) return;

                // The owner already swaps the model itself.
                if (player.IsOwner()) return;

                if (!SvermVisuals.IsSvermPlayer(player)) return;

                var nview = player.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return;

                bool shouldBeRavager = nview.GetZDO().GetBool("RacesOfValheim_SvermRavagerForm", false);
                var existing = player.transform.Find(RemoteModelName);
                var visual = player.transform.Find("Visual");

                if (!shouldBeRavager)
                {
                    // Revert: tear the Ravager's model out and show the body again.
                    if (existing != null)
                    {
                        existing.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(existing.gameObject);
                        PlayerVisualHider.Show(visual, "sverm-ravager-remote-revert", false);
                    }
                    return;
                }

                if (existing == null)
                {
                    var model = SvermRavagerForm.SpawnRemoteModel(player.transform);
                    if (model != null)
                    {
                        model.name = RemoteModelName;

                        // Drives the Ravager's animations from the replicated state.
                        model.AddComponent<RemoteRavagerAnimator>();
                    }
                }

                PlayerVisualHider.Hide(visual, "sverm-ravager-remote", false);
            }
        }

        /// <summary>
        /// The remote Ravager's animator: locomotion from the player's velocity every frame, and
        /// attack triggers read from the replicated ZDO string.
        /// </summary>
        public class RemoteRavagerAnimator : MonoBehaviour
        {
            private Animator anim;
            private Player player;
            private ZNetView nview;
            private bool hasForwardSpeed;
            private bool hasOnGround;
            private string lastAttackTrigger;

            private void Start()
            {
                anim = GetComponentInChildren<Animator>();
                player = GetComponentInParent<Player>();
                nview = player != null ? player.GetComponent<ZNetView>() : null;

                if (anim != null)
                {
                    foreach (var p in anim.parameters)
                    {
                        if (p.type == AnimatorControllerParameterType.Float && p.name == "forward_speed") hasForwardSpeed = true;
                        else if (p.type == AnimatorControllerParameterType.Bool && p.name == "onGround") hasOnGround = true;
                    }
                }

                // A swing that began before this clone existed must not replay the moment it spawns.
                if (nview != null && nview.IsValid())
                {
                    lastAttackTrigger = nview.GetZDO().GetString("RacesOfValheim_SvermRavagerAttack", "");
                }
            }

            /// <summary>
            /// Keeps the normal body hidden after the body's own rebuilds.
            /// </summary>
            private void LateUpdate()
            {
                if (player == null) return;
                PlayerVisualHider.Hide(player.transform.Find("Visual"), "sverm-ravager-remote", false);
            }

            private void Update()
            {
                if (anim == null || player == null) return;

                if (hasForwardSpeed)
                {
                    // The player's horizontal velocity.
                    var v = player.GetVelocity(); v.y = 0f;
                    anim.SetFloat("forward_speed", v.magnitude);
                }
                if (hasOnGround) anim.SetBool("onGround", player.IsOnGround());

                if (nview == null || !nview.IsValid()) return;

                string attack = nview.GetZDO().GetString("RacesOfValheim_SvermRavagerAttack", "");
                if (string.IsNullOrEmpty(attack) || attack == lastAttackTrigger) return;
                lastAttackTrigger = attack;

                int cut = attack.LastIndexOf('#');
                string trigger = cut >= 0 ? attack.Substring(0, cut) : attack;
                foreach (var p in anim.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Trigger && p.name == trigger)
                    {
                        anim.SetTrigger(trigger);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// On spawn the local Sverm gets its stats status effect and publishes its progression state.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        public static class Sverm_OnSpawned_Patch
        {
            public static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;

                if (!SvermVisuals.IsSvermPlayer(__instance)) return;

                __instance.GetSEMan().AddStatusEffect("SE_SvermStats".GetStableHashCode(), true);
                PublishState(__instance);
            }
        }
    }
}
