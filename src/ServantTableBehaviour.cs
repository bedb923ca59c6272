using System;
using UnityEngine;

namespace RacesOfValheim
{
    // The table the Butler is called out of. Interacting with it raises a
    // servant in front of the table, unless one bound to it is already at work.
    public class ServantTableBehaviour : MonoBehaviour
    {
        public string m_title = "Servant's Table";

        public string m_servantPrefab = "BoneServant";

        // Which family stands at this table.
        public Switch m_switch;
        public ButlerFamily m_family;

        private const string KeyLastRaise = "RoV_butlerRaisedAt";
        private const float RaiseOffset = 1.2f;

        private ZNetView m_nview;

        void Awake()
        {
            RaisedThrall.RegisterStation(transform);

            m_nview = GetComponent<ZNetView>();
            if (m_switch != null)
            {
                m_switch.m_onUse = OnUse;
                m_switch.m_onHover = Hover;
            }
        }

        void OnDestroy()
        {
            RaisedThrall.UnregisterStation(transform);
        }

        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null) return false;

            // With an item in hand this is not about the servant, so it falls
            // through to the usual "nothing to be done with that here" rather
            // than silently doing something the player did not ask for.
            if (item != null) { player.Message(MessageHud.MessageType.Center, "$msg_wontwork"); return true; }

            BoneServantAI existing = Servant();
            if (existing != null)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_butler_already_at_work", new object[0]));
                return false;
            }

            float wait = Cooldown();
            if (wait > 0f)
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_butler_bones_are_not_ready_s", new object[] {
                    Mathf.CeilToInt(wait)
                }));
                return false;
            }

            return Raise(player);
        }

        private bool Raise(Player player)
        {
            if (m_nview == null || !m_nview.IsValid()) return false;

            // The prefab has to come from ZNetScene.
            if (ZNetScene.instance == null) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(m_servantPrefab);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Butler] No '" + m_servantPrefab + "' in ZNetScene; nothing was raised.");
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_butler_nothing_answers", new object[0]));
                return false;
            }

            m_nview.ClaimOwnership();
            Vector3 at = transform.position + transform.forward * RaiseOffset;
            BoneServantAI ai = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<BoneServantAI>();
            if (ai != null) ai.Bind(transform.position);

            // Time is stamped even when the cooldown is zero, to keep what is
            // saved meaning the same thing whether the cooldown is on or not.
            if (ZNet.instance != null)
            {
                m_nview.GetZDO().Set(KeyLastRaise, ZNet.instance.GetTime().Ticks);
            }

            player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_butler_servant_rises", new object[0]));
            return true;
        }

        private float Cooldown()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return 0f;

            float limit = ButlerConfig.ResummonSeconds.Value;
            if (limit <= 0f) return 0f;

            long raised = m_nview.GetZDO().GetLong(KeyLastRaise, 0L);
            if (raised == 0L) return 0f;

            double elapsed = (ZNet.instance.GetTime() - new DateTime(raised)).TotalSeconds;
            return Mathf.Max(0f, limit - (float)elapsed);
        }

        private string Hover()
        {
            BoneServantAI ai = Servant();
            if (ai == null) return ModText.Get("rov_hover_butler_no_servant_stands_here_raise", new object[] { m_title });

            string line = ai.Status;
            if (string.IsNullOrEmpty(line)) line = ModText.Get("rov_hover_butler_waiting", new object[0]);
            return m_title + "\n" + line;
        }

        private BoneServantAI Servant()
        {
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character character = all[i];
                if (character == null || character.IsDead()) continue;

                BoneServantAI ai = character.GetComponent<BoneServantAI>();
                if (ai != null && ai.m_family == m_family && ai.IsBoundTo(transform.position)) return ai;
            }
            return null;
        }
    }
}
