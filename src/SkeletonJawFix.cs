using UnityEngine;

namespace RacesOfValheim
{
    // While the player shows a skeleton body, the jaw bone is scaled down around its
    // resting pose and shifted by a fixed offset in its parent's frame; the resting
    // pose is restored once the skeleton body is no longer shown.
    public class SkeletonJawFix : MonoBehaviour
    {
        static readonly Vector3 Offset = new Vector3(0.0338f, 0.0394f, 0f);
        const float Scale = 0.9437f;

        Player m_player;
        VisEquipment m_vis;
        Transform m_jaw;
        Vector3 m_baseLocalPosition;
        Vector3 m_baseLocalScale;

        bool m_applied;

        void Awake()
        {
            m_player = GetComponent<Player>();
            m_vis = GetComponent<VisEquipment>();
        }

        void LateUpdate()
        {
            if (m_player == null || m_vis == null) return;

            Transform jaw = ResolveJaw();
            if (jaw == null || jaw.parent == null) return;

            if (!SkeletonVisuals.ShowsSkeletonBody(m_player))
            {
                if (m_applied)
                {
                    jaw.localPosition = m_baseLocalPosition;
                    jaw.localScale = m_baseLocalScale;
                    m_applied = false;
                }
                return;
            }

            jaw.localPosition = m_baseLocalPosition;
            jaw.localScale = m_baseLocalScale * Scale;
            jaw.position += jaw.parent.rotation * Offset;
            m_applied = true;
        }

        // The first bone of the body whose name contains "jaw".
        Transform ResolveJaw()
        {
            if (m_jaw != null) return m_jaw;
            if (m_vis.m_bodyModel == null || m_vis.m_bodyModel.bones == null) return null;

            foreach (Transform bone in m_vis.m_bodyModel.bones)
            {
                if (bone == null) continue;
                if (!bone.name.ToLower().Contains("jaw")) continue;
                m_jaw = bone;
                m_baseLocalPosition = bone.localPosition;
                m_baseLocalScale = bone.localScale;
                m_applied = false;
                break;
            }
            return m_jaw;
        }
    }
}
