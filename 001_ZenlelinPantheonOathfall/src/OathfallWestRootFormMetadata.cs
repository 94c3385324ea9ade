/*
 * Records the replacement and floor meshes for the west root form and checks its cap triangles
 * against fixed counts. Initialize builds a start set from the replacement indices from offset
 * 15636 onward, and an end set from original triangles whose three vertices are all at index 2508
 * or above. It then requires exactly 170 start and 36 end keys in the sets and the same counts
 * among the replacement triangles. Destroying the component destroys the replacement mesh unless
 * ReleaseOwnership was called first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    sealed class OathfallWestRootFormMetadata : MonoBehaviour
    {
        public Mesh OriginalMesh { get; private set; }
        public Mesh ReplacementMesh { get; private set; }
        public Mesh UnchangedFloorMesh { get; private set; }
        public ulong UnchangedFloorNormalFingerprint { get; private set; }
        /// <summary>
        /// These counts are fixed values rather than read from the meshes, and Added is Current
        /// minus Original (2693 - 2546 = 147).
        /// </summary>
        public int OriginalVertexCount => 2546;
        public int CurrentVertexCount => 2693;
        public int AddedVertexCount => 147;
        public int StartCapTriangleCount => 170;
        public int EndCapTriangleCount => 36;
        public int ClosureTriangleCount => 0;
        readonly HashSet<ulong> start = new HashSet<ulong>();
        readonly HashSet<ulong> end = new HashSet<ulong>();

        public bool TryCap(int a, int b, int c, out bool isEnd)
        {
            var key = OathfallWestRootForm.UnorderedTriangleKey(a, b, c);
            isEnd = end.Contains(key);
            // The end set is checked first, so a key found in both sets is reported as an end cap.
            return isEnd || start.Contains(key);
        }

        public void Initialize(Mesh original, Mesh replacement, Mesh floor, int[] indices)
        {
            OriginalMesh = original;
            ReplacementMesh = replacement;
            UnchangedFloorMesh = floor;
            UnchangedFloorNormalFingerprint = OathfallWestRootForm.NormalFingerprint(floor);
            // If indices has 15636 entries or fewer, start stays empty and the count check below
            // throws.
            for (var i = 15636; i < indices.Length; i += 3)
                start.Add(OathfallWestRootForm.UnorderedTriangleKey(indices[i], indices[i + 1], indices[i + 2]));
            var originalIndices = original.triangles;
            for (var i = 0; i < originalIndices.Length; i += 3)
                if (originalIndices[i] >= 2508 && originalIndices[i + 1] >= 2508 && originalIndices[i + 2] >= 2508)
                    end.Add(OathfallWestRootForm.UnorderedTriangleKey(originalIndices[i], originalIndices[i + 1], originalIndices[i + 2]));
            // Because these are hash sets, triangles that give the same key are counted once here.
            if (start.Count != 170 || end.Count != 36) throw new InvalidDataException("West cap metadata count mismatch");
            var startCaps = 0;
            var endCaps = 0;
            for (var i = 0; i < indices.Length; i += 3)
            {
                if (TryCap(indices[i], indices[i + 1], indices[i + 2], out var isEnd))
                {
                    if (isEnd) endCaps++; else startCaps++;
                }
            }
            // A cap triangle repeated in indices, or an end cap missing from it, makes this check
            // fail.
            if (startCaps != 170 || endCaps != 36) throw new InvalidDataException("West cap metadata membership mismatch");
        }

        public void ReleaseOwnership()
        {
            // After this call OnDestroy no longer destroys the mesh, so whoever called it is
            // responsible for the mesh.
            ReplacementMesh = null;
        }

        void OnDestroy()
        {
            if (ReplacementMesh) Destroy(ReplacementMesh);
        }
    }
}
