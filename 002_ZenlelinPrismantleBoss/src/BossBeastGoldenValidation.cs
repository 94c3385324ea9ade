/*
 * Checks the live boss rig against an offline golden JSON file. It first confirms that the golden
 * belongs to this rig: the embedded model's SHA-256 hash, per-section vertex counts, rest bounds
 * and sampled rest vertices must all match. It then poses every bone for each of the 40 golden
 * frames, bakes each skinned renderer and compares sampled vertices to the expected positions and
 * to an independent skinning computation. Every outcome is reported through the check callback,
 * and any exception becomes a single failing check. Bone transforms and the motion component's
 * enabled flag are restored in finally, and baked meshes are destroyed there.
 */
namespace Zenlelin.PrismantleBoss
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using RoR2;
    using UnityEngine;

    internal static class BossBeastGoldenValidation
    {
        /// <summary>
        /// JsonUtility fills these by matching field names to JSON keys, so the snake_case field
        /// names must stay as they are to read the golden file.
        /// </summary>
        [Serializable] private sealed class Golden { public string schema; public string result; public string model_sha256; public int[] section_vertex_counts; public Vector3 rest_min; public Vector3 rest_max; public RestSample[] rest_samples; public Frame[] frames; }
        [Serializable] private sealed class RestSample { public int section; public int vertex; public Vector3 rest; }
        [Serializable] private sealed class Sample { public int section; public int vertex; public Vector3 expected; }
        [Serializable] private sealed class Bone { public string name; public float[] m; }
        [Serializable] private sealed class Frame { public string clip; public float normalized; public float duration; public int native_key; public int native_key_count; public Sample[] samples; public Bone[] bones; }

        /// <summary>
        /// The check callback receives a pass flag and a message. A null check throws at once,
        /// before any rig state is touched.
        /// </summary>
        internal static void Run(Action<bool, string> check, CharacterBody boss, string goldenPath)
        {
            if (check == null) throw new ArgumentNullException(nameof(check));
            PrismantleModel model = boss ? boss.GetComponent<PrismantleModel>() : null;
            PrismantleBeastAssets beast = model && model.Ready && model.Shell ? model.Shell.GetComponent<PrismantleBeastAssets>() : null;
            if (!beast || beast.Bones == null || beast.Renderers == null) { check(false, "Beast golden requires initialized actual Beast rig"); return; }
            // Local position, rotation and scale are snapshotted before the try so finally can put
            // every bone back after the posing loop overwrites them.
            Vector3[] pos = new Vector3[beast.Bones.Length]; Quaternion[] rot = new Quaternion[pos.Length]; Vector3[] scale = new Vector3[pos.Length];
            for (int i = 0; i < pos.Length; i++) { pos[i] = beast.Bones[i].localPosition; rot[i] = beast.Bones[i].localRotation; scale[i] = beast.Bones[i].localScale; }
            PrismantleBeastMotion motion = beast.Motion; bool motionEnabled = motion && motion.enabled;
            // Entries stay null until every section's vertex count has been checked. The cleanup
            // in finally skips null entries, so an early throw leaks nothing.
            Mesh[] baked = new Mesh[beast.Renderers.Length];
            try
            {
                // Motion is switched off while bones are posed by hand, and finally restores its
                // previous enabled state.
                if (motion) motion.enabled = false;
                var info = new FileInfo(goldenPath);
                // The size cap is 32 × 1024 × 1024 = 33,554,432 bytes.
                if (!info.Exists || info.Length > 32L * 1024L * 1024L) throw new InvalidDataException("Missing/oversized offline Beast golden");
                Golden golden = JsonUtility.FromJson<Golden>(File.ReadAllText(goldenPath));
                // Exactly 40 frames are required, which the message describes as 8 clips times 5
                // native keys.
                if (golden == null || golden.schema != "PrismantleBeastGolden1" || golden.result != "PASS" || golden.frames == null || golden.frames.Length != 40) throw new InvalidDataException("Golden requires actual8clips x5native keyframes");
                string actualHash;
                // Both separators become dots, so a model path "a/b.pbm" is looked up as
                // "Zenlelin.Prismantle.Beast.a.b.pbm".
                using (Stream stream = typeof(PrismantleBeastAssets).Assembly.GetManifestResourceStream("Zenlelin.Prismantle.Beast." + beast.Definition.model.Replace('/', '.').Replace('\\', '.')))
                using (SHA256 sha = SHA256.Create()) { if (stream == null) throw new FileNotFoundException("Missing actual embedded Beast model"); actualHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
                // The hash is built as uppercase hex with the dashes removed and compared
                // case-insensitively, so either case in the JSON matches.
                if (!string.Equals(actualHash, golden.model_sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Golden modelhash differs actual embedded PBM");
                if (golden.section_vertex_counts == null || golden.section_vertex_counts.Length != baked.Length) throw new InvalidDataException("Golden section count mismatch");
                for (int i = 0; i < baked.Length; i++)
                {
                    if (beast.Renderers[i].sharedMesh.vertexCount != golden.section_vertex_counts[i]) throw new InvalidDataException("Golden vertex count differs section" + i);
                    baked[i] = new Mesh();
                }
                // The min and max corners are each compared by vector distance with a tolerance of
                // 0.0001.
                if (((beast.SourceBounds.min - golden.rest_min).magnitude > 0.0001f) || ((beast.SourceBounds.max - golden.rest_max).magnitude > 0.0001f)) throw new InvalidDataException("Golden/rest geometry bounds mismatch");
                // At least 32 rest samples are required, and each one must index a real vertex
                // that sits within 0.00001 of its recorded rest position.
                if (golden.rest_samples == null || golden.rest_samples.Length < 32) throw new InvalidDataException("Insufficient independently mapped source samples");
                foreach (var r in golden.rest_samples)
                {
                    if (r.section < 0 || r.section >= baked.Length || r.vertex < 0 || r.vertex >= golden.section_vertex_counts[r.section]) throw new InvalidDataException("Golden rest sample out of range");
                    if (Vector3.Distance(beast.Renderers[r.section].sharedMesh.vertices[r.vertex], r.rest) > 0.00001f) throw new InvalidDataException("Golden source vertex mapping differs actual model");
                }
                // Rest vertices, bone weights and bindposes are read once per section and reused
                // for every frame.
                var rest = new Vector3[baked.Length][]; var weights = new BoneWeight[baked.Length][]; var bind = new Matrix4x4[baked.Length][];
                for (int i = 0; i < baked.Length; i++) { rest[i] = beast.Renderers[i].sharedMesh.vertices; weights[i] = beast.Renderers[i].sharedMesh.boneWeights; bind[i] = beast.Renderers[i].sharedMesh.bindposes; }
                // compared totals samples across all frames. The final check needs at least 1280
                // of them, which is 40 frames × 32 samples.
                int compared = 0; float worst = 0f, coordinateWorst = 0f;
                foreach (var f in golden.frames)
                {
                    // The clip is looked up by its full name first and then with the prefix
                    // removed, so "Anim_SciFi_Beast06_X" falls back to "X".
                    if (!beast.Clips.TryGetValue(f.clip, out PrismantleBeastAssets.BeastClip clip))
                    {
                        string raw = f.clip.Replace("Anim_SciFi_Beast06_", "");
                        if (!beast.Clips.TryGetValue(raw, out clip)) throw new InvalidDataException("Golden clip absent " + f.clip);
                    }
                    // The clip's frame count must equal native_key_count, and its duration must be
                    // within 0.0001 of the golden value.
                    if (clip.Frames != f.native_key_count || Mathf.Abs(clip.Duration - f.duration) > 0.0001f) throw new InvalidDataException("Golden/native clip timing differs " + f.clip);
                    // Each frame must carry exactly as many samples as there are rest samples.
                    if (f.normalized < 0f || f.normalized > 1f || f.samples == null || f.samples.Length != golden.rest_samples.Length) throw new InvalidDataException("Invalid golden frame sample contract");
                    // Every bone takes the clip's translation and rotation at the normalized time,
                    // and its scale is reset to the rest scale.
                    for (int b = 0; b < beast.Bones.Length; b++)
                    {
                        clip.Sample(b, f.normalized, out Vector3 t, out Quaternion q);
                        beast.Bones[b].localPosition = t; beast.Bones[b].localRotation = q; beast.Bones[b].localScale = beast.RestScales[b];
                    }
                    var skinned = new Vector3[baked.Length][];
                    var bridges = new Matrix4x4[baked.Length][]; var worldMatrices = new Matrix4x4[baked.Length];
                    for (int i = 0; i < baked.Length; i++)
                    {
                        SkinnedMeshRenderer renderer = beast.Renderers[i];
                        renderer.BakeMesh(baked[i], false);
                        skinned[i] = baked[i].vertices;
                        worldMatrices[i] = beast.transform.worldToLocalMatrix * Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one);
                        // Each bridge is beast-local-from-bone times the bindpose, which maps a
                        // rest vertex to its posed beast-local position for that bone. There are
                        // 71 per section.
                        bridges[i] = new Matrix4x4[71];
                        for (int b = 0; b < 71; b++) bridges[i][b] = beast.transform.worldToLocalMatrix * renderer.bones[b].localToWorldMatrix * bind[i][b];
                    }
                    float frameWorst = 0f, frameCoordinateWorst = 0f;
                    foreach (Sample s in f.samples)
                    {
                        if (s.section < 0 || s.section >= baked.Length || s.vertex < 0 || s.vertex >= golden.section_vertex_counts[s.section]) throw new InvalidDataException("Golden frame sample out of range");
                        // The baked vertex is moved from renderer space into beast-local space so
                        // it can be compared with golden positions.
                        Vector3 actualBlenderSpace = worldMatrices[s.section].MultiplyPoint3x4(skinned[s.section][s.vertex]);
                        Vector3 blenderSource = rest[s.section][s.vertex]; BoneWeight w = weights[s.section][s.vertex]; Matrix4x4[] m = bridges[s.section];
                        // Four-weight linear blend skinning is rebuilt from bone weights and
                        // bridges. Comparing it with the baked vertex checks the coordinate
                        // conversion independently of the golden data.
                        Vector3 nativePose = m[w.boneIndex0].MultiplyPoint3x4(blenderSource) * w.weight0 + m[w.boneIndex1].MultiplyPoint3x4(blenderSource) * w.weight1 + m[w.boneIndex2].MultiplyPoint3x4(blenderSource) * w.weight2 + m[w.boneIndex3].MultiplyPoint3x4(blenderSource) * w.weight3;
                        frameCoordinateWorst = Mathf.Max(frameCoordinateWorst, Vector3.Distance(nativePose, actualBlenderSpace));
                        float e = Vector3.Distance(actualBlenderSpace, s.expected);
                        // A NaN or infinite error throws rather than being folded into the Max
                        // calls.
                        if (!PrismantleBeastAssets.Finite(e)) throw new InvalidDataException("Nonfinite actual BakeMesh error");
                        frameWorst = Mathf.Max(frameWorst, e); compared++;
                    }
                    worst = Mathf.Max(worst, frameWorst);
                    // Each frame gets its own check with a 0.002 m tolerance, followed by the
                    // coordinate-bridge check.
                    check(frameWorst <= 0.002f, "Actual Blender->Unity BakeMesh " + f.clip + " key" + f.native_key + " maxError=" + frameWorst.ToString("R") + "m");
                    coordinateWorst = Mathf.Max(coordinateWorst, frameCoordinateWorst);
                    check(frameCoordinateWorst <= 0.002f, "Actual BakeMesh(false) coordinate bridge agrees native bone/weight skinning " + f.clip + " maxError=" + frameCoordinateWorst.ToString("R") + "m");
                    // Bone matrices are optional. When present there must be exactly 71, each
                    // matched by name and given as 16 row-major floats.
                    if (f.bones != null && f.bones.Length != 0)
                    {
                        if (f.bones.Length != 71) throw new InvalidDataException("Optional golden bone matrix count mismatch");
                        float worstBone = 0f;
                        foreach (Bone expected in f.bones)
                        {
                            int index = Array.IndexOf(beast.BoneNames, expected.name);
                            if (index < 0 || expected.m == null || expected.m.Length != 16) throw new InvalidDataException("Golden bone matrix name/shape mismatch");
                            Matrix4x4 actualLocal = beast.transform.worldToLocalMatrix * beast.Bones[index].localToWorldMatrix;
                            // Index row * 4 + column means m[6] is row 1, column 2, and each of
                            // its components is compared by absolute difference.
                            for (int row = 0; row < 4; row++)
                                for (int column = 0; column < 4; column++)
                                    worstBone = Mathf.Max(worstBone, Mathf.Abs(actualLocal[row, column] - expected.m[row * 4 + column]));
                        }
                        check(worstBone <= 0.002f, "Actual native pose71bone matrices " + f.clip + " key" + f.native_key + " maxComponentError=" + worstBone.ToString("R"));
                    }
                }
                // The aggregate check requires the sample floor plus both worst errors at or below
                // 0.002 m.
                check(compared >= 1280 && worst <= 0.002f && coordinateWorst <= 0.002f, "Independent8clip40pose Blender BakeMesh golden samples=" + compared + " maxError=" + worst.ToString("R") + "m nativeCoordinateBridgeError=" + coordinateWorst.ToString("R") + "m");
            }
            catch (Exception e) { check(false, "Beast golden: " + e); }
            finally
            {
                // Bones destroyed in the meantime are skipped. The motion component gets its
                // original enabled flag back, not simply true.
                for (int i = 0; i < pos.Length; i++)
                    if (beast.Bones[i]) { beast.Bones[i].localPosition = pos[i]; beast.Bones[i].localRotation = rot[i]; beast.Bones[i].localScale = scale[i]; }
                if (motion) motion.enabled = motionEnabled;
                foreach (Mesh mesh in baked) if (mesh) UnityEngine.Object.Destroy(mesh);
            }
        }
    }
}
