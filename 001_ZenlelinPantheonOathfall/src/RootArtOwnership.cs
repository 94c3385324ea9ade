/*
 * Replaces the slot-4 material on five carved root shells with an owned copy whose albedo is
 * derived from a native stone texture. Build first checks the renderers, the loaded native
 * material and the GPU and colour-space support, and returns any component already present. It
 * then copies the material, runs Generate and swaps the copy into each renderer. Generate reads
 * the source back through a temporary render texture, regrades its luminance into a fixed tint and
 * always restores the prior render target and sRGB-write state. Release, run on failure or
 * destroy, puts back the recorded slot-4 materials and destroys only the owned material and
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// Holds a mesh pair and destroys the replacement mesh when the component is destroyed, unless
    /// ReleaseOwnership cleared it first so that another owner keeps it alive.
    /// </summary>
    internal sealed class OathfallRootShouldersOwner : MonoBehaviour
    {
        internal Mesh OriginalMesh { get; private set; }
        internal Mesh ReplacementMesh { get; private set; }
        internal void Initialize(Mesh original, Mesh replacement)
        {
            OriginalMesh = original;
            ReplacementMesh = replacement;
        }
        internal void ReleaseOwnership() { ReplacementMesh = null; }
        void OnDestroy()
        {
            if (ReplacementMesh) Destroy(ReplacementMesh);
        }
    }

    internal sealed class OathfallRootStoneAlbedo : MonoBehaviour
    {
        internal const string NativeMaterialKey = "RoR2/Base/skymeadow/matSMTerrain.mat";
        internal const string NativeTextureSlot = "_RedChannelSideTex";
        internal const float StudyAContrast = 0.24f;
        internal const float StudyAMaxContrast = 0.8f;
        internal const float StudyAUVScale = 2.5f;
        Material target;
        MeshRenderer[] renderers;
        Material[][] priorArrays;
        Texture originalAlbedo;
        Vector2 originalScale;
        Vector2 originalOffset;
        bool assigned;
        internal Texture2D OwnedTexture { get; private set; }
        internal double BuildMilliseconds { get; private set; }
        internal bool SourceIsSRGB { get; private set; }
        internal Texture BorrowedSource { get; private set; }
        internal float ReadbackMean { get; private set; }
        internal bool GPUStateRestored { get; private set; }
        internal bool ScratchReleaseScheduled { get; private set; }
        internal int GPUActiveBeforeId { get; private set; }
        internal int GPUActiveAfterId { get; private set; }
        internal bool GPUWriteBefore { get; private set; }
        internal bool GPUWriteAfter { get; private set; }
        internal Texture BaselineNormal { get; private set; }
        internal float BaselineNormalStrength { get; private set; }
        internal Vector2 BaselineNormalScale { get; private set; }
        internal Vector2 BaselineNormalOffset { get; private set; }
        internal Texture PriorAlbedo { get { return originalAlbedo; } }
        /// <summary>
        /// Becomes false as soon as the owned material is gone or its _MainTex is set to anything
        /// other than OwnedTexture, even though the assigned flag is still set.
        /// </summary>
        internal bool Assigned { get { return assigned && target && target.GetTexture("_MainTex") == OwnedTexture; } }

        /// <summary>
        /// Any failure in Build, including the restore-and-destroy cleanup Build does before
        /// rethrowing, is turned into a warning and a null result, so callers get either a working
        /// owner or nothing.
        /// </summary>
        internal static OathfallRootStoneAlbedo TryBuild(GameObject geometry, Material original, MeshRenderer[] canonical, Material native)
        {
            try { return Build(geometry, original, canonical, native); }
            catch (Exception exception) { Debug.LogWarning("OATHFALL root stone A UNAPPLIED prior albedo retained; strict validation pending/fails: " + exception); return null; }
        }
        internal Material OwnedMaterial { get { return target; } }
        internal Material SourceMaterial { get; private set; }

        internal static OathfallRootStoneAlbedo Build(GameObject geometry, Material original, MeshRenderer[] canonical, Material loadedNativeMaterial)
        {
            // The renderers must be five distinct children of geometry, each with the shell name
            // suffix, a MeshCollider and the original material in slot 4; the original must also
            // have zero normal strength.
            if (!geometry || !original || original.GetFloat("_NormalStrength") != 0f || canonical == null || canonical.Length != 5 ||
                canonical.Distinct().Count() != 5 || canonical.Any(r => !r || !r.transform.IsChildOf(geometry.transform) || !r.name.EndsWith("-carved-root-shell", StringComparison.Ordinal) ||
                !r.GetComponent<MeshCollider>() || r.sharedMaterials.Length <= 4 || r.sharedMaterials[4] != original))
                throw new InvalidOperationException("Exactly five original-normal-zero canonical root renderer slot4 assignments required");
            // An owner already on the geometry is returned before any native material checks, so a
            // repeated Build never makes a second material or texture.
            var existing = geometry.GetComponent<OathfallRootStoneAlbedo>();
            if (existing) return existing;
            if (!loadedNativeMaterial || loadedNativeMaterial.name != "matSMTerrain" || !loadedNativeMaterial.HasProperty(NativeTextureSlot))
                throw new InvalidOperationException("Expected existing-loader native SkyMeadow material dependency");
            Texture nativeSource = loadedNativeMaterial.GetTexture(NativeTextureSlot);
            if (!nativeSource || nativeSource.name != "texSMRockSide" || nativeSource.dimension != UnityEngine.Rendering.TextureDimension.Tex2D || nativeSource.width != 512 || nativeSource.height != 512)
                throw new InvalidOperationException("Unexpected installed native source texture; no unknown assets graded");
            if (QualitySettings.activeColorSpace != ColorSpace.Linear || !nativeSource.isDataSRGB || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) || !SystemInfo.SupportsTextureFormat(TextureFormat.RGBAFloat))
                throw new InvalidOperationException("Verified linear-project/sRGB-source/float-readback path unavailable");
            var owner = geometry.AddComponent<OathfallRootStoneAlbedo>();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                owner.SourceMaterial = original;
                owner.target = new Material(original) { name = "OathfallArt-PetrifiedRoot-StoneA" };
                // Both arrays are copied so that later edits to the caller's array or to the
                // renderers cannot change which renderers are restored or the slot-4 values they
                // get back.
                owner.renderers = (MeshRenderer[])canonical.Clone();
                owner.priorArrays = canonical.Select(r => (Material[])r.sharedMaterials.Clone()).ToArray();
                owner.originalAlbedo = owner.target.GetTexture("_MainTex");
                owner.originalScale = owner.target.GetTextureScale("_MainTex");
                owner.originalOffset = owner.target.GetTextureOffset("_MainTex");
                owner.SourceIsSRGB = nativeSource.isDataSRGB;
                owner.BorrowedSource = nativeSource;
                owner.BaselineNormal = owner.target.GetTexture("_NormalTex"); owner.BaselineNormalStrength = owner.target.GetFloat("_NormalStrength");
                owner.BaselineNormalScale = owner.target.GetTextureScale("_NormalTex"); owner.BaselineNormalOffset = owner.target.GetTextureOffset("_NormalTex");
                // Generate runs before any renderer is changed, so a failed readback leaves every
                // shell on its prior materials.
                owner.OwnedTexture = Generate(nativeSource, owner);
                owner.target.SetTexture("_MainTex", owner.OwnedTexture);
                owner.target.SetTextureScale("_MainTex", Vector2.one * StudyAUVScale);
                owner.target.SetTextureOffset("_MainTex", Vector2.zero);
                owner.assigned = true;
                for (var i = 0; i < owner.renderers.Length; i++)
                {
                    // The stored prior array is copied again so it keeps the original slot-4 entry
                    // that Release needs.
                    var next = (Material[])owner.priorArrays[i].Clone(); next[4] = owner.target;
                    owner.renderers[i].sharedMaterials = next;
                }
                owner.BuildMilliseconds = clock.Elapsed.TotalMilliseconds;
                Debug.Log("OATHFALL DRAFT root stone A derivedTexture=512x512 source=" + nativeSource.name + " sourceSRGB=True shaderColorGrade=False contrast=.24 clamp=.8 mainUVScale=2.5 fiveShellsOnly=True normalStrengthZeroPreserved=True sourceNotOwned=True readbackMean=" + owner.ReadbackMean + " GPUStateRestored=" + owner.GPUStateRestored + " scratchReleaseScheduled=" + owner.ScratchReleaseScheduled + " buildMilliseconds=" + owner.BuildMilliseconds);
                return owner;
            }
            catch { owner.Release(); UnityEngine.Object.Destroy(owner); throw; }
        }

        /// <summary>
        /// Source pixels go through a linear half-float render texture with sRGB writes off and are
        /// read back as floats, so Unity applies no colour-space conversion on the way.
        /// </summary>
        static Texture2D Generate(Texture source, OathfallRootStoneAlbedo owner, bool injectFailureAfterReadback = false)
        {
            RenderTexture priorTexture = RenderTexture.active, scratch = null; bool priorWrite = GL.sRGBWrite; Texture2D before = null, output = null;
            owner.GPUActiveBeforeId = priorTexture ? priorTexture.GetInstanceID() : 0; owner.GPUWriteBefore = priorWrite;
            try
            {
                scratch = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                scratch.filterMode = FilterMode.Point; GL.sRGBWrite = false; Graphics.Blit(source, scratch);
                RenderTexture.active = scratch; before = new Texture2D(512, 512, TextureFormat.RGBAFloat, false, linear: true) { name = "Oathfall-Draft-TemporaryNativeStoneReadback" };
                before.ReadPixels(new Rect(0, 0, 512, 512), 0, 0, false);
                // Only ProbeReadbackFailure passes true here, to check that the finally block
                // still cleans up when the readback path throws.
                if (injectFailureAfterReadback) throw new InjectedReadbackFailure();
                Color[] source8 = before.GetPixels(); float[] luma = new float[source8.Length]; double mean = 0;
                for (var i = 0; i < source8.Length; i++)
                {
                    // .gamma turns the linear readback back into gamma-space values, and the
                    // weights are Rec. 709 luminance; values outside 0 to 1.01, NaN or infinity
                    // abort the build.
                    Color c = source8[i].gamma; float y = c.r * .2126f + c.g * .7152f + c.b * .0722f;
                    if (float.IsNaN(y) || float.IsInfinity(y) || y < 0 || y > 1.01f) throw new InvalidOperationException("Invalid native stone readback");
                    luma[i] = y; mean += y;
                }
                float m = (float)(mean / luma.Length); owner.ReadbackMean = m;
                // The mean must lie within 0.015 of the fixed value, or the texture is rejected as
                // not the expected source.
                if (Mathf.Abs(m - .16138424f) > .015f) throw new InvalidOperationException("Native source luminance differs from approved study mean=" + m);
                for (var i = 0; i < source8.Length; i++)
                {
                    // Each pixel's luminance relative to the mean is clamped to ±0.8 and scaled by
                    // 0.24, so gain stays between 0.808 and 1.192. A pixel at twice the mean gets
                    // 1.192 and colour about (0.691, 0.715, 0.656); one at half the mean gets 0.88
                    // and about (0.510, 0.528, 0.484).
                    float gain = 1f + StudyAContrast * Mathf.Clamp(luma[i] / m - 1f, -StudyAMaxContrast, StudyAMaxContrast);
                    source8[i] = new Color(.58f * gain, .60f * gain, .55f * gain, 1f);
                }
                output = new Texture2D(512, 512, TextureFormat.RGBA32, true, false) { name = "Oathfall-Owned-RootStone-A", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                // Apply with makeNoLongerReadable true builds mipmaps and drops the CPU-side pixel
                // copy.
                output.SetPixels(source8); output.Apply(true, true);
                // output is cleared before returning so that the finally block destroys it only
                // when an exception comes before this point.
                Texture2D result = output; output = null; return result;
            }
            finally
            {
                // Restoring the render target and sRGB write before anything else keeps later
                // rendering correct whether or not the try block threw.
                RenderTexture.active = priorTexture; GL.sRGBWrite = priorWrite;
                if (before) UnityEngine.Object.Destroy(before); if (scratch) RenderTexture.ReleaseTemporary(scratch); if (output) UnityEngine.Object.Destroy(output);
                owner.GPUActiveAfterId = RenderTexture.active ? RenderTexture.active.GetInstanceID() : 0; owner.GPUWriteAfter = GL.sRGBWrite;
                owner.GPUStateRestored = RenderTexture.active == priorTexture && GL.sRGBWrite == priorWrite; owner.ScratchReleaseScheduled = true;
                Debug.Log("OATHFALL root stone A GPU cleanup restored=" + owner.GPUStateRestored + " activeBefore=" + owner.GPUActiveBeforeId + " activeAfter=" + owner.GPUActiveAfterId + " sRGBWriteBefore=" + owner.GPUWriteBefore + " sRGBWriteAfter=" + owner.GPUWriteAfter + " scratchReleaseScheduled=True derivedOnErrorReleased=" + (output != null));
            }
        }
        internal static bool ProbeReadbackFailure(Texture source, Action<string> write)
        {
            // The hidden throwaway object gives Generate an owner to record GPU state on without
            // touching any stage material.
            var probeOwner = new GameObject("Oathfall-Draft-ReadbackCleanupProbe") { hideFlags = HideFlags.HideAndDontSave };
            var owner = probeOwner.AddComponent<OathfallRootStoneAlbedo>(); Texture2D output = null; bool injected = false; bool pass;
            try
            {
                try { output = Generate(source, owner, true); } catch (InjectedReadbackFailure) { injected = true; }
                // pass needs the injected exception to have reached this catch, with both cleanup
                // flags set by Generate's finally.
                pass = injected && owner.GPUStateRestored && owner.ScratchReleaseScheduled; write("ROOT STONE DRAFT injected-readback-failure pass=" + pass + " GPUStateRestored=" + owner.GPUStateRestored + " scratchReleaseScheduled=" + owner.ScratchReleaseScheduled + " noStageMaterialAssignment=True");
            }
            finally { if (output) UnityEngine.Object.Destroy(output); UnityEngine.Object.Destroy(probeOwner); }
            return pass;
        }
        /// <summary>
        /// Adds only the copied material and derived texture, each at most once; the borrowed
        /// native source is never added because it is not owned here.
        /// </summary>
        internal void CollectOwnedResources(List<UnityEngine.Object> resources)
        {
            if (target && !resources.Contains(target)) resources.Add(target);
            if (OwnedTexture && !resources.Contains(OwnedTexture)) resources.Add(OwnedTexture);
        }
        void Release()
        {
            // Only slot 4 is put back, and only on renderers that still hold the owned material
            // there, so changes made elsewhere to a renderer's materials stay in place.
            if (assigned && target && renderers != null) for (var i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i]; if (!r) continue; var arr = r.sharedMaterials;
                if (arr.Length > 4 && arr[4] == target) { arr[4] = priorArrays[i][4]; r.sharedMaterials = arr; }
            }
            assigned = false;
            if (target) UnityEngine.Object.Destroy(target); target = null;
            if (OwnedTexture) UnityEngine.Object.Destroy(OwnedTexture); OwnedTexture = null;
        }
        void OnDestroy() { Release(); }

        sealed class InjectedReadbackFailure : Exception { }
    }
}
