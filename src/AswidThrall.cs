/*
 * Lets the race's local player dominate a creature by interacting, toggle its following
 * afterwards, and lose it after a configured lifetime. The state sits in the creature's ZDO as the
 * AswidEnslaved flag and the AswidEnslaveTime world-time tick count, so every client's Update reads it, while
 * two local flags make taming and the consume call happen once per instance. Dominating needs
 * progression state 6 and a finished cooldown from AswidRace; hover text follows the same checks.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    public class AswidThrall : MonoBehaviour, Interactable, Hoverable
    {
        private Character m_character;
        private MonsterAI m_ai;
        private ZNetView m_nview;

        private bool m_wasEnslaved;
        private bool m_wasConsumed;

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();
            m_nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid())
                return;

            if (m_nview.GetZDO().GetBool("AswidEnslaved", false))
            {
                if (!m_wasEnslaved)
                {
                    m_wasEnslaved = true;
                    // Runs once per component, so every client that sees the flag marks the
                    // creature tamed, not only the one that dominated it.
                    m_character.SetTamed(true);
                }

                if (m_character.IsDead() && !m_wasConsumed)
                {
                    // Flagged before the owner check, so the consume attempt is made at most once
                    // per instance even when it is skipped here.
                    m_wasConsumed = true;
                    if (m_nview.IsOwner() && AswidRace.IsAswid())
                        AswidRace.TryConsumeMob(m_character, m_character.GetMaxHealth());
                }

                if (m_nview.IsOwner())
                {
                    long enslaveTimeTicks = m_nview.GetZDO().GetLong("AswidEnslaveTime", 0);
                    if (enslaveTimeTicks > 0)
                    {
                        DateTime enslaveTime = new DateTime(enslaveTimeTicks);
                        // Only the owner checks the lifetime: with ThrallLifetime 300, the first
                        // Update 300 seconds after domination applies the killing hit.
                        if ((ZNet.instance.GetTime() - enslaveTime).TotalSeconds >= AswidConfig.ThrallLifetime.Value)
                        {
                            HitData hit = new HitData();
                            // A single generic damage value far above normal health, applied
                            // through ApplyDamage.
                            hit.m_damage.m_damage = 99999f;
                            hit.m_hitType = HitData.HitType.Undefined;
                            m_character.ApplyDamage(hit, true, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a plain press by the local player of the race counts; on a thrall it toggles
        /// following that player, otherwise it tries to dominate.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || alt)
                return false;

            if (m_nview == null || !m_nview.IsValid())
                return false;

            if (user != Player.m_localPlayer || !AswidRace.IsAswid())
                return false;

            if (m_nview.GetZDO().GetBool("AswidEnslaved", false))
            {
                if (m_ai != null)
                {
                    if (m_ai.GetFollowTarget() == user.gameObject)
                    {
                        m_ai.SetFollowTarget(null);
                        user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_staying", m_character.m_name));
                    }
                    else
                    {
                        m_ai.SetFollowTarget(user.gameObject);
                        user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_following", m_character.m_name));
                    }
                }

                return true;
            }
            else
            {
                // Dominating requires progression state 6 or higher.

                if (BossProgressionManager.GetCurrentProgressionState() < 6)
                    return false;

                float cd = AswidRace.GetEnslaveCooldown();
                if (cd > 0f)
                {
                    user.Message(MessageHud.MessageType.Center,
                        ModText.Get("rov_msg_aswid_dominate_cooldown_m_s",
                        Mathf.CeilToInt(cd) / 60, Mathf.CeilToInt(cd) % 60));
                    return false;
                }

                // The cooldown starts only after every earlier check has passed and before the
                // creature is changed.
                AswidRace.StartEnslaveCooldown();

                // Enslave logic
                m_nview.ClaimOwnership();
                m_nview.GetZDO().Set("AswidEnslaved", true);
                m_nview.GetZDO().Set("AswidEnslaveTime", ZNet.instance.GetTime().Ticks);
        
                m_character.SetTamed(true); // Use SetTamed instead of direct m_tamed access

                if (m_ai != null)
                {
                    m_ai.SetFollowTarget(user.gameObject);
                }

                // The effect is spawned locally with Object.Instantiate at the creature's
                // position.
                GameObject prefabVfx = ZNetScene.instance.GetPrefab("vfx_corpse_destruction_medium");
                if (prefabVfx)
                    UnityEngine.Object.Instantiate(prefabVfx, m_character.transform.position, Quaternion.identity);

                user.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_aswid_dominated", m_character.m_name));
                return true;
            }
        }

        /// <summary>
        /// Items cannot be used on a thrall.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Mirrors Interact's branches; the empty string means no prompt for players not of the
        /// race or below state 6.
        /// </summary>
        public string GetHoverText()
        {
            if (m_nview == null || !m_nview.IsValid())
                return "";

            if (Player.m_localPlayer == null || !AswidRace.IsAswid())
                return "";
            if (m_nview.GetZDO().GetBool("AswidEnslaved", false))
            {
                // Checks for any follow target, where Interact compares it with the interacting
                // player.
                if (m_ai != null && m_ai.GetFollowTarget() != null)
                    return ModText.Get("rov_hover_aswid_stay");
                else
                    return ModText.Get("rov_hover_aswid_follow");
            }
            else
            {
                if (BossProgressionManager.GetCurrentProgressionState() < 6)
                    return "";

                float cd = AswidRace.GetEnslaveCooldown();
                if (cd > 0f)
                    return ModText.Get("rov_hover_aswid_dominate_cooldown_m",
                        Mathf.CeilToInt(cd / 60f));

                return ModText.Get("rov_hover_aswid_dominate");
            }
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return ""; // Part of Hoverable, needed for interaction
        }
    }
}
