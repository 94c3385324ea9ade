// Stand-in for UnityEngine's renderers (Renderer and its kinds), MeshFilter and Cloth: settings and geometry are kept; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        // Materials this renderer copied for itself through material/materials.
        [NonSerialized] HashSet<Material> _instances = new HashSet<Material>();
        // Set at run time only: a copy of the renderer (Instantiate) starts without one, as in the engine.
        [NonSerialized] PropertySheet _block = PropertySheet.Empty;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// probeAnchor has no setter in this stub and always reads null, whereas Unity lets scripts
        /// assign the anchor transform.
        /// </summary>
        public Transform probeAnchor { get; }

        // Nothing is baked into lightmaps here.
        public int lightmapIndex => -1;
        /// <summary>
        /// This stub always gives -1 and has no setter, unlike Unity, where scripts can assign the
        /// realtime lightmap index.
        /// </summary>
        public int realtimeLightmapIndex => -1;

        // Nothing is drawn, so no camera ever sees a renderer.
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var list = (Material[])_materials.Clone();
                if (list.Length == 0) list = new Material[1];
                list[0] = value;
                _materials = list;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // Reading material gives this renderer its own copy of the shared material, once.
        public Material material
        {
            get
            {
                if (_materials.Length == 0 || _materials[0] == null) return null;
                var list = (Material[])_materials.Clone();
                list[0] = Own(list[0]);
                _materials = list;
                return list[0];
            }
            set => sharedMaterial = value;
        }

        /// <summary>
        /// Only a getter here: Unity also lets scripts assign the whole materials array, but in
        /// this stub that can be done only through sharedMaterials or material.
        /// </summary>
        public Material[] materials
        {
            get
            {
                var list = (Material[])_materials.Clone();
                for (int i = 0; i < list.Length; i++) list[i] = Own(list[i]);
                _materials = list;
                return (Material[])list.Clone();
            }
        }

        Material Own(Material m)
        {
            if (m == null || _instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            _instances.Add(copy);
            return copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Sheet = _block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties == null ? PropertySheet.Empty : properties.Sheet;

        // The world-space box around what this renderer shows.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The box b (in the space of matrix m's input) carried into world space, as an axis-aligned box.
        internal static Bounds WorldBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 min = b.min, max = b.max;
            var world = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return world;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter ? filter.sharedMesh : null;
                return mesh ? WorldBounds(mesh.bounds, transform.localToWorldMatrix) : base.bounds;
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = Array.Empty<Transform>();
        Bounds? _localBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }

        // The box in the root bone's space (the renderer's own when it has none); the mesh's bounds until set.
        public Bounds localBounds
        {
            get => _localBounds ?? (sharedMesh ? sharedMesh.bounds : default);
            set => _localBounds = value;
        }

        public override Bounds bounds
        {
            get
            {
                var space = rootBone ? rootBone : transform;
                return WorldBounds(localBounds, space.localToWorldMatrix);
            }
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // Skins the shared mesh with the bones' current poses (linear blend of up to four bones per vertex) into mesh,
        // in this renderer's space; without useScale the renderer's scale is left out.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var source = sharedMesh;
            mesh.Clear();
            if (!source) return;
            Matrix4x4 toRenderer = useScale
                ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var vertices = source.vertices;
            var normals = source.normals;
            var weights = source.boneWeights;
            var bindposes = source.bindposes;
            bool skinned = _bones.Length > 0 && weights.Length == vertices.Length;
            var skin = new Matrix4x4[_bones.Length];
            if (skinned)
                for (int b = 0; b < _bones.Length; b++)
                    skin[b] = _bones[b] && b < bindposes.Length ? toRenderer * _bones[b].localToWorldMatrix * bindposes[b] : toRenderer;
            var outVertices = new Vector3[vertices.Length];
            var outNormals = new Vector3[normals.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                if (!skinned)
                {
                    outVertices[i] = vertices[i];
                    if (i < normals.Length) outNormals[i] = normals[i];
                    continue;
                }
                var w = weights[i];
                Vector3 p = Vector3.zero, n = Vector3.zero;
                Blend(skin, w.boneIndex0, w.weight0, vertices[i], normals, i, ref p, ref n);
                Blend(skin, w.boneIndex1, w.weight1, vertices[i], normals, i, ref p, ref n);
                Blend(skin, w.boneIndex2, w.weight2, vertices[i], normals, i, ref p, ref n);
                Blend(skin, w.boneIndex3, w.weight3, vertices[i], normals, i, ref p, ref n);
                outVertices[i] = p;
                if (i < normals.Length) outNormals[i] = n.normalized;
            }
            mesh.indexFormat = source.indexFormat;
            mesh.vertices = outVertices;
            mesh.normals = outNormals;
            mesh.uv = source.uv;
            mesh.colors = source.colors;
            mesh.subMeshCount = source.subMeshCount;
            for (int s = 0; s < source.subMeshCount; s++) mesh.SetTriangles(source.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }

        static void Blend(Matrix4x4[] skin, int bone, float weight, Vector3 vertex, Vector3[] normals, int i, ref Vector3 p, ref Vector3 n)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(vertex) * weight;
            if (i < normals.Length) n += skin[bone].MultiplyVector(normals[i]) * weight;
        }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var list = new Vector3[Math.Max(0, value)];
                Array.Copy(_positions, list, Math.Min(list.Length, _positions.Length));
                _positions = list;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= _positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
            return _positions[index];
        }

        // The box around the line's points.
        public override Bounds bounds
        {
            get
            {
                if (_positions.Length == 0) return base.bounds;
                Vector3 At(int i) => useWorldSpace ? _positions[i] : transform.TransformPoint(_positions[i]);
                var box = new Bounds(At(0), Vector3.zero);
                for (int i = 1; i < _positions.Length; i++) box.Encapsulate(At(i));
                return box;
            }
        }

        // Sets as many points as the line has (positionCount is not changed).
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool generateLightingData { get; set; }
    }

    public partial class TrailRenderer : Renderer
    {
        // No frames are drawn, so the trail records no points.
        readonly List<Vector3> _points = new List<Vector3>();

        public int positionCount => _points.Count;

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _points.Count);
            _points.CopyTo(0, positions, 0, n);
            return n;
        }

        public void Clear() => _points.Clear();

        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        /// <summary>
        /// This stub fixes widthMultiplier at 1 with no setter, whereas Unity's TrailRenderer lets
        /// scripts set it.
        /// </summary>
        public float widthMultiplier { get; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public partial class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        // Added by its particle system; a copied renderer that arrives later (Instantiate) replaces it.
        internal bool addedWithSystem;

        internal override void OnAttached()
        {
            foreach (var other in GetComponents<ParticleSystemRenderer>())
                if (other != this && other.addedWithSystem) DestroyImmediate(other);
        }

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public Mesh mesh { get; set; }
        /// <summary>
        /// This stub fixes lengthScale at 2 with no setter, whereas Unity's ParticleSystemRenderer
        /// lets scripts set it.
        /// </summary>
        public float lengthScale { get; } = 2f;
        /// <summary>
        /// velocityScale here is always 0 and has no setter, unlike Unity, where it can be
        /// assigned.
        /// </summary>
        public float velocityScale { get; }
    }

    // Cloth simulation does not run here; the component only marks where the game would simulate it.
    public partial class Cloth : Component { }
}
