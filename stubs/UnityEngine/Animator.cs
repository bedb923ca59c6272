// Stand-in for the Unity engine: Animator (parameter values and the played state are stored; nothing animates).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private readonly HashSet<int> m_triggers = new HashSet<int>();
        private int m_stateHash;
        private float m_stateTime;

        // Bones by HumanBodyBones, for whoever builds a rig (the game stand-in); an array, so a clone maps its own bones.
        public Transform[] m_boneTransforms = new Transform[(int)HumanBodyBones.LastBone];

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool keepAnimatorStateOnDisable { get; set; }
        public Vector3 deltaPosition => Vector3.zero;

        public int layerCount => 1;

        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "";

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.m_parameters.ToArray() : new AnimatorControllerParameter[0];

        // A deterministic hash of a state or parameter name.
        public static int StringToHash(string name)
        {
            unchecked
            {
                // Each char is hashed by xor then multiply, so ids here differ from the ones Unity
                // returns for the same name; only ids made by this method match each other.
                uint h = 2166136261u;
                foreach (char c in name ?? "")
                {
                    h = (h ^ c) * 16777619u;
                }
                return (int)h;
            }
        }

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => m_triggers.Add(id);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => m_triggers.Remove(id);
        public void SetBool(string name, bool value) => m_bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;

        public void SetFloat(string name, float value) => m_floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        /// <summary>
        /// dampTime and deltaTime are ignored: the value is set at once, where Unity would move it
        /// toward the value over time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;

        public void SetInteger(string name, int value) => m_ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int v) ? v : 0;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int index = (int)humanBoneId;
            return index >= 0 && index < m_boneTransforms.Length && m_boneTransforms[index] != null ? m_boneTransforms[index] : null;
        }

        public bool HasState(int layerIndex, int stateID)
        {
            return runtimeAnimatorController != null && runtimeAnimatorController.m_stateHashes.Contains(stateID);
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            m_stateHash = stateNameHash;
            // normalizedTime stays as set here because Update does nothing, so unlike Unity a
            // played state never advances.
            m_stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            // Switches state at once with no blend, so IsInTransition stays false, unlike Unity's
            // timed cross-fade.
            Play(stateName, layer, normalizedTimeOffset);
        }

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            Play(stateHashName, layer, normalizedTimeOffset);
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            // fixedTimeOffset is ignored and the state always starts at 0, unlike Unity.
            Play(stateName, layer, 0f);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            Play(stateHashName, layer, 0f);
        }

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { fullPathHash = m_stateHash, shortNameHash = m_stateHash, normalizedTime = m_stateTime, length = 1f, speed = speed };
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default(AnimatorStateInfo);

        /// <summary>
        /// Always empty in this stub, unlike Unity, which lists the clips playing on the layer.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public void Rebind()
        {
            m_floats.Clear();
            m_bools.Clear();
            m_ints.Clear();
            m_triggers.Clear();
            m_stateHash = 0;
            m_stateTime = 0f;
        }

        public void Update(float deltaTime)
        {
        }
    }
}
