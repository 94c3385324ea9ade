// Stand-in for UnityEngine's Animator and its data types: parameters, layers and the current state are kept by name and hash; no motion is played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A controller asset: only its name is known here (no states or clips are loaded).
    public partial class RuntimeAnimatorController : Object { }

    // A rig description: none is human here (no bone mapping is loaded).
    public partial class Avatar : Object
    {
        public bool isHuman => false;
    }

    public partial struct AnimatorStateInfo
    {
        internal int _fullPathHash, _shortNameHash;
        internal float _normalizedTime, _length;

        public int fullPathHash => _fullPathHash;
        public int shortNameHash => _shortNameHash;
        public float normalizedTime => _normalizedTime;
        public float length => _length;
    }

    public partial struct AnimatorClipInfo
    {
        public float weight => 0f;
    }

    public partial class Animator : Behaviour
    {
        const string BaseLayer = "Base Layer";

        sealed class Layer
        {
            internal string Name;
            internal float Weight;
            internal AnimatorStateInfo State;
        }

        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly HashSet<int> _triggers = new HashSet<int>();
        readonly List<Layer> _layers = new List<Layer>();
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

        // A controller brings its base layer; a blank controller brings no others.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                _layers.Clear();
                if (value) _layers.Add(new Layer { Name = BaseLayer, Weight = 1f });
            }
        }

        public Avatar avatar { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public bool isInitialized => _controller;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;

        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public float GetFloat(string name) => _floats.TryGetValue(StringToHash(name), out var v) ? v : 0f;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public bool GetBool(string name) => _bools.TryGetValue(StringToHash(name), out var v) && v;
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));

        public int layerCount => _layers.Count;

        public int GetLayerIndex(string layerName) => _layers.FindIndex(l => l.Name == layerName);

        public string GetLayerName(int layerIndex) => LayerAt(layerIndex)?.Name;

        public float GetLayerWeight(int layerIndex) => LayerAt(layerIndex)?.Weight ?? 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            var layer = LayerAt(layerIndex);
            if (layer != null) layer.Weight = weight;
        }

        Layer LayerAt(int index)
        {
            if (index >= 0 && index < _layers.Count) return _layers[index];
            Debug.LogError("Animator '" + name + "': invalid layer index " + index);
            return null;
        }

        // The state set last by Play or CrossFade on that layer (an empty state before).
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => LayerAt(layerIndex)?.State ?? default;

        // No transition is blended here: CrossFade switches at once.
        public bool IsInTransition(int layerIndex) => false;

        // No clips are loaded, so no clip plays on any layer.
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();

        // A human rig maps its bones; there is none here.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
        {
            var target = LayerAt(layer < 0 ? 0 : layer);
            if (target == null) return;
            string shortName = stateName.Contains('.') ? stateName.Substring(stateName.LastIndexOf('.') + 1) : stateName;
            string fullPath = stateName.Contains('.') ? stateName : target.Name + "." + stateName;
            target.State = new AnimatorStateInfo
            {
                _fullPathHash = StringToHash(fullPath),
                _shortNameHash = StringToHash(shortName),
                _normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime
            };
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) => Play(stateName, layer);

        // Evaluates the controller for deltaTime: triggers are consumed; with no clips nothing moves.
        public void Update(float deltaTime) => _triggers.Clear();
    }
}
