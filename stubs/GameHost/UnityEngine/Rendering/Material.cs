// Stand-in for UnityEngine's Material, MaterialPropertyBlock and Shader: properties and keywords are kept by name; no shader runs.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Shader property values by property id, as a material or a property block keeps them. The sheet never changes:
    // a change makes a new sheet, so a copy of a material (Instantiate copies its fields) shares nothing that changes later.
    internal sealed class PropertySheet
    {
        internal static readonly PropertySheet Empty = new PropertySheet(
            ImmutableDictionary<int, float>.Empty, ImmutableDictionary<int, Vector4>.Empty,
            ImmutableDictionary<int, Texture>.Empty, ImmutableDictionary<int, Vector4>.Empty);

        internal readonly ImmutableDictionary<int, float> Floats;
        // Colours and vectors share one store, as shaders hold a colour as a four-component vector.
        internal readonly ImmutableDictionary<int, Vector4> Vectors;
        internal readonly ImmutableDictionary<int, Texture> Textures;
        // x, y: scale; z, w: offset.
        internal readonly ImmutableDictionary<int, Vector4> TextureScaleOffsets;

        PropertySheet(ImmutableDictionary<int, float> floats, ImmutableDictionary<int, Vector4> vectors,
            ImmutableDictionary<int, Texture> textures, ImmutableDictionary<int, Vector4> scaleOffsets)
        {
            Floats = floats; Vectors = vectors; Textures = textures; TextureScaleOffsets = scaleOffsets;
        }

        internal bool IsEmpty => Floats.IsEmpty && Vectors.IsEmpty && Textures.IsEmpty && TextureScaleOffsets.IsEmpty;

        internal bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id) || TextureScaleOffsets.ContainsKey(id);

        internal PropertySheet WithFloat(int id, float value) => new PropertySheet(Floats.SetItem(id, value), Vectors, Textures, TextureScaleOffsets);
        internal PropertySheet WithVector(int id, Vector4 value) => new PropertySheet(Floats, Vectors.SetItem(id, value), Textures, TextureScaleOffsets);
        internal PropertySheet WithColor(int id, Color c) => WithVector(id, new Vector4(c.r, c.g, c.b, c.a));
        internal PropertySheet WithTexture(int id, Texture value) => new PropertySheet(Floats, Vectors, Textures.SetItem(id, value), TextureScaleOffsets);
        internal PropertySheet WithScaleOffset(int id, Vector4 value) => new PropertySheet(Floats, Vectors, Textures, TextureScaleOffsets.SetItem(id, value));

        internal float GetFloat(int id) => Floats.TryGetValue(id, out var f) ? f : 0f;
        internal Vector4 GetVector(int id) => Vectors.TryGetValue(id, out var v) ? v : default;
        internal Color GetColor(int id)
        {
            var v = GetVector(id);
            return new Color(v.x, v.y, v.z, v.w);
        }
        internal Texture GetTexture(int id) => Textures.TryGetValue(id, out var t) ? t : null;

        // Unset: scale one, offset zero.
        internal Vector4 ScaleOffset(int id) => TextureScaleOffsets.TryGetValue(id, out var so) ? so : new Vector4(1f, 1f, 0f, 0f);
    }

    public partial class Material : Object
    {
        PropertySheet _sheet = PropertySheet.Empty;
        readonly List<string> _keywords = new List<string>();
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        // Copies the shader, name, keywords, queue and every property of the source.
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            _sheet = source._sheet;
            _keywords.AddRange(source._keywords);
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        /// <summary>
        /// Read-only here, unlike Unity, where Material.shader can be set: a material keeps the
        /// shader its constructor was given.
        /// </summary>
        public Shader shader { get; }

        // -1 (the default) means the shader's own queue.
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader ? shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        // A blank shader has no passes to run.
        public int passCount => 0;

        /// <summary>
        /// These three have no setter here, unlike Unity, where each can be set. They keep their
        /// defaults (false, false, None) unless the copy constructor takes them from a source
        /// material.
        /// </summary>
        public bool enableInstancing { get; }
        public bool doubleSidedGI { get; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set
            {
                _keywords.Clear();
                if (value != null)
                    foreach (var k in value)
                        if (!string.IsNullOrEmpty(k) && !_keywords.Contains(k)) _keywords.Add(k);
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        // Only properties that were given a value are known: a blank shader declares none.
        public bool HasProperty(string name) => _sheet.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _sheet.Has(nameID);

        public void SetFloat(string name, float value) => _sheet = _sheet.WithFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _sheet = _sheet.WithFloat(nameID, value);
        public float GetFloat(string name) => _sheet.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _sheet.GetFloat(nameID);

        public void SetColor(string name, Color value) => _sheet = _sheet.WithColor(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => _sheet.GetColor(Shader.PropertyToID(name));

        public Vector4 GetVector(string name) => _sheet.GetVector(Shader.PropertyToID(name));

        public void SetTexture(string name, Texture value) => _sheet = _sheet.WithTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(string name) => _sheet.GetTexture(Shader.PropertyToID(name));

        public Vector2 GetTextureScale(string name)
        {
            var so = _sheet.ScaleOffset(Shader.PropertyToID(name));
            return new Vector2(so.x, so.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            var so = _sheet.ScaleOffset(Shader.PropertyToID(name));
            return new Vector2(so.z, so.w);
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            var so = _sheet.ScaleOffset(id);
            _sheet = _sheet.WithScaleOffset(id, new Vector4(value.x, value.y, so.z, so.w));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            var so = _sheet.ScaleOffset(id);
            _sheet = _sheet.WithScaleOffset(id, new Vector4(so.x, so.y, value.x, value.y));
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertySheet Sheet = PropertySheet.Empty;

        public bool isEmpty => Sheet.IsEmpty;

        public void Clear() => Sheet = PropertySheet.Empty;

        public void SetFloat(string name, float value) => Sheet = Sheet.WithFloat(Shader.PropertyToID(name), value);
        public float GetFloat(string name) => Sheet.GetFloat(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => Sheet = Sheet.WithColor(Shader.PropertyToID(name), value);
        public Vector4 GetVector(string name) => Sheet.GetVector(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => Sheet = Sheet.WithTexture(Shader.PropertyToID(name), value);
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        static readonly Dictionary<int, Texture> _globalTextures = new Dictionary<int, Texture>();

        // Ids are handed out in order of first use, so one name always gives the same id.
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }

        // No shaders are compiled here: Find hands out one blank shader per name.
        public static Shader Find(string name)
        {
            // Any non-null name gives a shader here: a new blank one the first time, or after the
            // cached one is destroyed. Unity instead returns null when no shader of that name is
            // found.
            if (name == null) return null;
            if (!_byName.TryGetValue(name, out var shader) || !shader)
                _byName[name] = shader = new Shader { name = name };
            return shader;
        }

        public static Texture GetGlobalTexture(string name) =>
            _globalTextures.TryGetValue(PropertyToID(name), out var t) ? t : null;

        // The engine's default queue (geometry) for a shader that names none.
        internal int renderQueue => 2000;

        // A blank shader asks nothing of a graphics device.
        public bool isSupported => true;

        // A blank shader declares no properties.
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        public ShaderPropertyType GetPropertyType(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
    }
}
