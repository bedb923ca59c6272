using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Looks and jaw for the Skeleton's exaggerated laugh.
    ///
    /// The head, neck and chest lean back and shake, the jaw opens, and both arms come up
    /// with the fists clenched. Everything is layered on top of the animated pose and blended
    /// in and out over a short time.
    /// </summary>
    public class SkeletonEvilLaugh : MonoBehaviour
    {
        public const string ZdoKey = "RoV_skelEvilLaughAt";

        const float DurationSeconds = 4f;
        const float BlendSeconds    = 0.3f;

        /// <summary>Shakes per second each way.</summary>
        const float ShakeHz         = 8f;

        /// <summary>How far the head, neck, and chest lean back in the peak of a shake, in degrees.</summary>
        const float HeadBackDegrees = 28f;
        const float NeckBackDegrees = 8f;
        const float ChestBackDegrees = 10f;

        /// <summary>The chest shaking as well as leaning.</summary>
        const float ChestShakeDegrees = 3.5f;

        /// <summary>A small nod, so the shake has a lower point and not just a high one.</summary>
        const float HeadNodDegrees  = 4f;

        /// <summary>How far the jaw opens at the top of the wiggle.</summary>
        const float JawOpenDegrees  = 24f;

        /// <summary>How far the fingers of each fist curl, on top of their rest pose.</summary>
        const float FingerCurlDegrees = 70f;

        Player m_player;
        VisEquipment m_vis;
        ZNetView m_nview;
        bool m_resolved;

        Transform m_head, m_neck, m_chest, m_jaw;
        Quaternion m_jawRest;

        /// <summary>One arm, resolved once: upper arm, forearm, hand, which way is out, and the fingers with their rest poses.</summary>
        struct Side
        {
            public Transform upper;
            public Transform lower;
            public Transform hand;
            public float sign;
            public System.Collections.Generic.List<Transform> fingers;
            public System.Collections.Generic.List<Quaternion> fingerRest;
        }
        Side m_left, m_right;

        /// <summary>0 at rest, 1 at the held pose.</summary>
        float m_weight;

        /// <summary>Whether the hands and jaw were posed and need handing back to their rest poses.</summary>
        bool m_wroteHands;

        /// <summary>Aim directions in the skeleton's own space: +x is out past the shoulder.</summary>
        static readonly Vector3 UpperArmAim  = new Vector3( 0.5f, 0.8f, 0.25f);
        static readonly Vector3 ForearmAim   = new Vector3( 0.15f, 1f, 0.1f);

        /// <summary>
        /// Begins a laugh on a Skeleton player; true when it starts. The start time goes through
        /// the ZDO, so every client animates the same laugh without an RPC.
        /// </summary>
        public static bool Begin(Player player)
        {
            if (player == null || ZNet.instance == null) return false;
            if (!SkeletonVisuals.IsSkeletonPlayer(player)) return false;

            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;

            view.GetZDO().Set(ZdoKey, ZNet.instance.GetTime().Ticks);
            return true;
        }

        void Awake()
        {
            m_player = GetComponent<Player>();
            m_vis    = GetComponent<VisEquipment>();
            m_nview  = GetComponent<ZNetView>();
        }

        void LateUpdate()
        {
            // LateUpdate: after the animator has written its pose.
            if (m_player == null || m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
            {
                return;
            }

            float elapsed = ElapsedSinceStart();
            bool animating = elapsed >= 0f && elapsed < DurationSeconds
                && SkeletonVisuals.IsSkeletonPlayer(m_player) && !m_player.IsDead();

            float target = 0f;
            if (animating)
            {
                target = Mathf.Clamp01(Mathf.Min(elapsed, DurationSeconds - elapsed) / BlendSeconds);
            }
            m_weight = Mathf.MoveTowards(m_weight, target, Time.deltaTime / BlendSeconds);

            if (m_weight <= 0f)
            {
                if (m_wroteHands) RestoreHands();
                return;
            }
            if (!m_resolved) Resolve();

            float t = Time.time;
            float wave = Mathf.Sin(t * ShakeHz * Mathf.PI * 2f);
            float jawWave = 0.5f + 0.5f * Mathf.Sin(t * ShakeHz * Mathf.PI * 2f + 0.6f);
            Vector3 axis = m_player.transform.right;

            Pitch(m_chest, -(ChestBackDegrees + ChestShakeDegrees * wave) * m_weight, axis);
            Pitch(m_neck,  -(NeckBackDegrees) * m_weight, axis);
            Pitch(m_head,  -(HeadBackDegrees + HeadNodDegrees * wave) * m_weight, axis);

            // Reset the jaw to rest first, then open it, so nothing accumulates.
            if (m_jaw != null && m_jaw.parent != null)
            {
                m_jaw.localRotation = m_jawRest;
                m_jaw.rotation = Quaternion.AngleAxis(JawOpenDegrees * jawWave * m_weight, axis) * m_jaw.rotation;
            }

            Fists(m_left, wave);
            Fists(m_right, wave);
            m_wroteHands = true;
        }

        /// <summary>Seconds since the laugh started, or -1 when none has started.</summary>
        float ElapsedSinceStart()
        {
            long started = m_nview.GetZDO().GetLong(ZdoKey, 0L);
            if (started == 0L) return -1f;

            double seconds = (ZNet.instance.GetTime() - new System.DateTime(started)).TotalSeconds;
            return seconds < 0d ? -1f : (float)seconds;
        }

        /// <summary>Turns a bone about the given axis, on top of its animated rotation.</summary>
        static void Pitch(Transform bone, float degrees, Vector3 axis)
        {
            if (bone == null) return;
            bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
        }

        /// <summary>
        /// The arms come up into a stretched guard and the fingers curl into fists.
        ///
        /// Each bone is turned from wherever the one above it has just put it.
        /// </summary>
        void Fists(Side side, float wave)
        {
            if (side.upper == null || side.lower == null || side.hand == null) return;

            Vector3 right   = m_player.transform.right;
            Vector3 up      = Vector3.up;
            Vector3 forward = m_player.transform.forward;
            Vector3 vibrate = up * (0.12f * wave);

            Aim(side.upper, side.lower, Frame(UpperArmAim, side.sign, right, up, forward) + vibrate);
            Aim(side.lower, side.hand,  Frame(ForearmAim,  -side.sign, right, up, forward) + vibrate);

            if (side.fingers == null) return;
            for (int i = 0; i < side.fingers.Count; i++)
            {
                Transform finger = side.fingers[i];
                if (finger == null) continue;
                finger.localRotation = side.fingerRest[i]
                    * Quaternion.Euler(0f, 0f, FingerCurlDegrees * m_weight);
            }
        }

        /// <summary>A direction from the skeleton's own frame, with the side flipped so both arms push outwards.</summary>
        static Vector3 Frame(Vector3 aim, float sideSign, Vector3 right, Vector3 up, Vector3 forward)
        {
            return (right * (aim.x * sideSign) + up * aim.y + forward * aim.z).normalized;
        }

        /// <summary>Turns a bone the blend weight's share of the way toward the desired direction, so the laugh eases in with the pose.</summary>
        void Aim(Transform bone, Transform child, Vector3 desired)
        {
            Vector3 current = child.position - bone.position;
            if (current.sqrMagnitude < 1e-8f) return;

            Quaternion whole = Quaternion.FromToRotation(current.normalized, desired.normalized);
            bone.rotation = Quaternion.Slerp(Quaternion.identity, whole, m_weight) * bone.rotation;
        }

        /// <summary>Hands the fingers back to their rest pose once the laugh is over, so the body is not left curled.</summary>
        void RestoreHands()
        {
            foreach (Side side in new[] { m_left, m_right })
            {
                if (side.fingers == null) continue;
                for (int i = 0; i < side.fingers.Count; i++)
                {
                    if (side.fingers[i] != null) side.fingers[i].localRotation = side.fingerRest[i];
                }
            }
            if (m_jaw != null) m_jaw.localRotation = m_jawRest;
            m_wroteHands = false;
        }

        void Resolve()
        {
            Animator anim = m_player.GetComponentInChildren<Animator>();
            m_head  = Find(anim, HumanBodyBones.Head, "head");
            m_neck  = Find(anim, HumanBodyBones.Neck, "neck");
            m_chest = Find(anim, HumanBodyBones.UpperChest, "spine2") ?? Find(anim, HumanBodyBones.Chest, "spine1");
            m_jaw   = FindByName("jaw");
            if (m_jaw != null) m_jawRest = m_jaw.localRotation;

            m_left  = BuildSide(anim, left: true);
            m_right = BuildSide(anim, left: false);
            m_resolved = true;
        }

        /// <summary>One arm: upper arm, forearm, hand, and the bones hanging off the hand.</summary>
        Side BuildSide(Animator anim, bool left)
        {
            string part = left ? "left" : "right";
            Side side = new Side
            {
                sign    = left ? -1f : 1f,
                upper   = Find(anim, left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, part + "arm"),
                lower   = Find(anim, left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, part + "forearm"),
                hand    = Find(anim, left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, part + "hand"),
                fingers = new System.Collections.Generic.List<Transform>(),
                fingerRest = new System.Collections.Generic.List<Quaternion>()
            };

            if (side.hand != null)
            {
                foreach (Transform bone in side.hand.GetComponentsInChildren<Transform>())
                {
                    if (bone == side.hand) continue;
                    side.fingers.Add(bone);
                    side.fingerRest.Add(bone.localRotation);
                }
            }
            return side;
        }

        Transform Find(Animator anim, HumanBodyBones bone, string fallbackName)
        {
            Transform found = anim != null ? anim.GetBoneTransform(bone) : null;
            return found != null ? found : FindByName(fallbackName);
        }

        Transform FindByName(string part)
        {
            if (m_vis == null || m_vis.m_bodyModel == null || m_vis.m_bodyModel.bones == null) return null;
            foreach (Transform bone in m_vis.m_bodyModel.bones)
            {
                if (bone != null && bone.name.ToLower().Contains(part)) return bone;
            }
            return null;
        }
    }
}
