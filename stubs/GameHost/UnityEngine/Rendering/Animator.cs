// Stand-in for UnityEngine's Animator and its data types: parameters, layers and the current state are kept by name and hash; no motion is played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A controller asset: its layers with the state each starts in, when known (no clips are loaded).
    public partial class RuntimeAnimatorController : Object
    {
        // Parallel: each layer's name and its default state; a blank controller has none and brings a base layer.
        internal string[] layers;
        internal string[] defaultStates;
    }

    // A rig description; none is loaded here.
    public partial class Avatar : Object { }

    public partial struct AnimatorStateInfo
    {
        public int fullPathHash { get; }
        public int shortNameHash { get; }
        public float normalizedTime { get; }
        public float length { get; }

        internal AnimatorStateInfo(int fullPathHash, int shortNameHash) : this()
        {
            this.fullPathHash = fullPathHash;
            this.shortNameHash = shortNameHash;
        }
    }

    // A motion asset: only its name is known here (no curves are loaded).
    public partial class AnimationClip : Object { }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip => null;
        public float weight => 0f;
    }

    public partial class Animator : Behaviour
    {
        const string BaseLayer = "Base Layer";

        // Parameters are run-time state: a copy of the animator (Instantiate) starts without them.
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly HashSet<int> _triggers = new HashSet<int>();
        // Per layer: its name and weight.
        string[] _layerNames = Array.Empty<string>();
        float[] _layerWeights = Array.Empty<float>();
        // Per layer: the state it stands in (null: its empty state).
        string[] _states = Array.Empty<string>();
        RuntimeAnimatorController _controller;

        // Hash of a state or parameter name (CRC-32 of its UTF-8 bytes), the same for the same name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        // A controller brings its layers, each in its default state; a blank controller brings only its base layer.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            internal set
            {
                _controller = value;
                bool any = value;
                _layerNames = !any ? Array.Empty<string>() : value.layers ?? new[] { BaseLayer };
                _layerWeights = new float[_layerNames.Length];
                Array.Fill(_layerWeights, 1f);
                _states = any && value.defaultStates != null ? (string[])value.defaultStates.Clone() : new string[_layerNames.Length];
            }
        }

        // The rig the model was imported with (the game's content sets it); no human bone mapping is loaded.
        public Avatar avatar { get; set; }
        public bool isHuman => false;
        public bool isInitialized => _controller;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;

        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public bool GetBool(string name) => _bools.TryGetValue(StringToHash(name), out var v) && v;
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));

        public int layerCount => _layerNames.Length;

        public int GetLayerIndex(string layerName) => Array.IndexOf(_layerNames, layerName);

        public string GetLayerName(int layerIndex) => IsLayer(layerIndex) ? _layerNames[layerIndex] : null;

        public float GetLayerWeight(int layerIndex) => IsLayer(layerIndex) ? _layerWeights[layerIndex] : 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (IsLayer(layerIndex)) _layerWeights[layerIndex] = weight;
        }

        bool IsLayer(int index)
        {
            if (index >= 0 && index < _layerNames.Length) return true;
            Debug.LogError("Animator '" + name + "': invalid layer index " + index);
            return false;
        }

        // The layer's state, hashed by its path (layer.state) and its name; an empty state reads as zeros.
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!IsLayer(layerIndex) || _states[layerIndex] == null) return default;
            return new AnimatorStateInfo(StringToHash(_layerNames[layerIndex] + "." + _states[layerIndex]), StringToHash(_states[layerIndex]));
        }

        // No clips play, so a state is entered at once, without a transition.
        public bool IsInTransition(int layerIndex) => false;

        // No clips are loaded, so no clip plays on any layer.
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();

        // A human rig maps its bones; there is none here.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
}
