// Stand-in for UnityEngine's Mesh: keeps the geometry it is given and computes bounds, normals and tangents; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        // Every setter stores a fresh array, so a member-wise clone (Instantiate) shares nothing that is changed later.
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        Vector2[] _uv = Array.Empty<Vector2>();
        Color[] _colors = Array.Empty<Color>();
        BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        int[][] _submeshes = { Array.Empty<int>() };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        // Meshes made or loaded here keep their data on the CPU side.
        public bool isReadable => true;

        public Bounds bounds { get; set; }

        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = Copy(value);
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = Copy(value);
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where tangents can also be assigned; here they
        /// change only through RecalculateTangents or Clear.
        /// </summary>
        public Vector4[] tangents => (Vector4[])_tangents.Clone();

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = Copy(value);
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = Copy(value);
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = Copy(value);
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = Copy(value);
        }

        // All submeshes' indices, one after the other; setting it leaves one submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sub in _submeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                var tris = Copy(value);
                if (!IndicesFit(tris)) return;
                _submeshes = new[] { tris };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _submeshes.Length;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                var subs = new int[value][];
                for (int i = 0; i < value; i++) subs[i] = i < _submeshes.Length ? _submeshes[i] : Array.Empty<int>();
                _submeshes = subs;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channel 0 is accepted here and any other channel throws, unlike Unity, which
            // keeps several UV channels and accepts them in this call.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "only the first UV channel is kept");
            uv = uvs?.ToArray();
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        internal void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _submeshes.Length)
                throw new IndexOutOfRangeException("submesh " + submesh + " of " + _submeshes.Length);
            var tris = Copy(triangles);
            if (!IndicesFit(tris)) return;
            var subs = (int[][])_submeshes.Clone();
            subs[submesh] = tris;
            _submeshes = subs;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh);

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Length)
                throw new IndexOutOfRangeException("submesh " + submesh + " of " + _submeshes.Length);
            return (int[])_submeshes[submesh].Clone();
        }

        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Length)
                throw new IndexOutOfRangeException("submesh " + submesh + " of " + _submeshes.Length);
            return (uint)_submeshes[submesh].Length;
        }

        // Drops all geometry (the index format stays).
        internal void Clear()
        {
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _tangents = Array.Empty<Vector4>();
            _uv = Array.Empty<Vector2>(); _colors = Array.Empty<Color>(); _boneWeights = Array.Empty<BoneWeight>();
            _bindposes = Array.Empty<Matrix4x4>(); _submeshes = new[] { Array.Empty<int>() };
            bounds = default;
        }

        // A hint to the GPU upload; nothing to do here.
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the sum of its faces' normals weighted by face area (the cross product's length), normalised.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }

        // Per-triangle tangents from the UV gradients, summed per vertex, made orthogonal to the normal;
        // w holds the handedness of the bitangent.
        public void RecalculateTangents()
        {
            int n = _vertices.Length;
            if (_uv.Length != n) throw new InvalidOperationException("RecalculateTangents needs a UV per vertex");
            if (_normals.Length != n) RecalculateNormals();
            var tan = new Vector3[n];
            var bit = new Vector3[n];
            foreach (var tris in _submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    float s1 = _uv[b].x - _uv[a].x, t1 = _uv[b].y - _uv[a].y;
                    float s2 = _uv[c].x - _uv[a].x, t2 = _uv[c].y - _uv[a].y;
                    float det = s1 * t2 - s2 * t1;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var sdir = (e1 * t2 - e2 * t1) * r;
                    var tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            var result = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                var normal = _normals[i];
                var t = (tan[i] - normal * Vector3.Dot(normal, tan[i])).normalized;
                if (t.sqrMagnitude < 1e-12f) t = AnyPerpendicular(normal);
                float w = Vector3.Dot(Vector3.Cross(normal, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        static Vector3 AnyPerpendicular(Vector3 normal)
        {
            var axis = Math.Abs(normal.x) < 0.9f ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);
            return Vector3.Cross(axis, normal).normalized;
        }

        // Like the engine, indices that don't fit the vertices are refused with an error and the old ones kept.
        bool IndicesFit(int[] tris)
        {
            string fault = tris.Length % 3 != 0 ? "the index count is not a multiple of 3" : null;
            foreach (int index in tris)
                if (fault == null && (index < 0 || index >= _vertices.Length))
                    fault = "index " + index + " is out of range of " + _vertices.Length + " vertices";
            if (fault != null) Debug.LogError("Mesh '" + name + "': failed setting triangles: " + fault);
            return fault == null;
        }

        static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();
    }
}
