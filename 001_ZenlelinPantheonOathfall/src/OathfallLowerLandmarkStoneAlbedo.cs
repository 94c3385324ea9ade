/*
 * Copies the 512×512 sRGB root texture into a linear half-float render texture, reads it back and
 * recovers one grade factor per pixel. It does this by dividing the gamma-space channels by fixed
 * neutral values, and it rejects the source if the channels disagree. It then builds a new
 * mipmapped texture: each pixel is a bilinear sample of the 64×64 palette times the factor, which
 * tiles three times. The active render texture and the sRGB write flag are saved, then restored in
 * `finally`. Any failure destroys the result and returns null, and the Report carries the status.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    // Builds a runtime stone texture for the lower landmarks: the neutral-grade factors recovered
    // from the applied RootStone A texture modulate a bilinear 64x64 broad palette.
    internal static class OathfallLowerLandmarkStoneAlbedo
    {
        /// <summary>
        /// Returns the texture only when every check passes and the GPU state and scratch release
        /// both succeed. Otherwise it returns null.
        /// </summary>
        internal static Texture2D TryCreate(OathfallRootStoneAlbedo root, Color[] broad64, out Report report)
        {
            report = new Report();
            Stopwatch timer = Stopwatch.StartNew();

            // Every exit returns the temporary RT to the pool.
            RenderTexture previous = null, temporary = null;
            // gpuChanged turns true only once the previous state has been captured, so `finally`
            // never restores values it never read.
            bool writeBefore = false, gpuChanged = false, prepared = false;
            Texture2D readback = null, result = null;
            try
            {
                if (!root || !root.Assigned || !root.OwnedTexture || !root.SourceIsSRGB ||
                    root.OwnedTexture.name != "Oathfall-Owned-RootStone-A" ||
                    root.OwnedTexture.width != 512 || root.OwnedTexture.height != 512 ||
                    !root.OwnedTexture.isDataSRGB || broad64 == null || broad64.Length != 4096)
                    throw new InvalidOperationException("existing applied RootStone A and original64 palette required");
                if (QualitySettings.activeColorSpace != ColorSpace.Linear ||
                    !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) ||
                    !SystemInfo.SupportsTextureFormat(TextureFormat.RGBAFloat))
                    throw new InvalidOperationException("verified linear/sRGB/float transfer unavailable");

                previous = RenderTexture.active; writeBefore = GL.sRGBWrite; gpuChanged = true; report.Attempted = true;
                report.GPUActiveBeforeId = previous ? previous.GetInstanceID() : 0; report.GPUWriteBefore = writeBefore;
                temporary = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                temporary.filterMode = FilterMode.Point;
                // In linear color space the sRGB source is decoded when sampled. With sRGB writes
                // off and a linear target, those linear values are stored unchanged, so `.gamma`
                // below gets the stored sRGB values back.
                GL.sRGBWrite = false;
                Graphics.Blit(root.OwnedTexture, temporary); RenderTexture.active = temporary;
                readback = new Texture2D(512, 512, TextureFormat.RGBAFloat, false, true)
                { name = "Oathfall-TemporaryLowerStoneReadback" };
                // ReadPixels reads from RenderTexture.active, which is why the temporary texture
                // is made active first.
                readback.ReadPixels(new Rect(0, 0, 512, 512), 0, 0, false);
                Color[] baseRgba = readback.GetPixels();
                float[] factors = new float[baseRgba.Length];
                float min = float.PositiveInfinity, max = float.NegativeInfinity; double sum = 0;
                for (int i = 0; i < baseRgba.Length; i++)
                {
                    Color v = baseRgba[i].gamma; // stored sRGB grayscale -> factor, not linear RGB
                    // Each channel is compared with its own neutral value. Example: (0.638, 0.660,
                    // 0.605) gives 1.10 for every channel, inside the ±0.012 agreement and the
                    // 0.79–1.21 range.
                    float factor = v.r / .58f;
                    if (float.IsNaN(factor) || float.IsInfinity(factor) || factor < .79f ||
                        factor > 1.21f || Mathf.Abs((v.g / .60f) - factor) > .012f ||
                        Mathf.Abs((v.b / .55f) - factor) > .012f || v.a < .99f)
                        throw new InvalidOperationException("root neutral-grade transfer inconsistent at pixel=" + i);
                    factors[i] = factor; min = Mathf.Min(min, factor);
                    max = Mathf.Max(max, factor); sum += factor;
                }
                report.FactorMinimum = min; report.FactorMaximum = max;
                report.FactorMean = (float)(sum / factors.Length);
                // A spread under 0.02 marks a blank source. A mean outside 0.90–1.10 marks a
                // shifted one.
                if (max - min < .02f || report.FactorMean < .90f || report.FactorMean > 1.1f)
                    throw new InvalidOperationException("blank or inconsistent recovered root factor range/mean");

                for (int y = 0; y < 512; y++)
                    for (int x = 0; x < 512; x++)
                    {
                        // Dividing by 511 maps the first and last pixel to exactly 0 and 1, so
                        // both edges sample the palette's edge texels.
                        float u = x / 511f;
                        float v = y / 511f;
                        // The root factor repeats three times along each axis.
                        Color modulation = Broad(broad64, u, v);
                        float factor = RepeatFactor(factors, u * 3f, v * 3f);
                        modulation *= factor;
                        modulation.a = 1;
                        baseRgba[y * 512 + x] = modulation;
                    }
                result = new Texture2D(512, 512, TextureFormat.RGBA32, true, false)
                { name = "OathfallLandmark-lower-native-stone", wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                // The texture has mipmaps and is not linear. Apply(true, true) builds the mip
                // chain and makes the texture no longer readable from the CPU.
                result.SetPixels(baseRgba); result.Apply(true, true);
                prepared = true;
            }
            catch (Exception e) { report.Status = "UNAPPLIED " + e.GetType().Name + ": " + e.Message; }
            finally
            {
                if (gpuChanged)
                {
                    // Each restore has its own try, so one failing still lets the other run.
                    // Either failure cancels the result.
                    try { RenderTexture.active = previous; } catch (Exception e) { prepared = false; report.Status = "UNAPPLIED GPU restore: " + e.Message; }
                    try { GL.sRGBWrite = writeBefore; } catch (Exception e) { prepared = false; report.Status = "UNAPPLIED sRGB restore: " + e.Message; }
                    report.GPUActiveAfterId = RenderTexture.active ? RenderTexture.active.GetInstanceID() : 0;
                    report.GPUWriteAfter = GL.sRGBWrite;
                    // This stays false if the GPU state was never touched, which also sends early
                    // failures to the null return.
                    report.GPUStateRestored = RenderTexture.active == previous && GL.sRGBWrite == writeBefore;
                }
                bool cleanupOk = true;
                // Object.Destroy takes effect later in the frame, so the release is only scheduled
                // here.
                try { if (readback) UnityEngine.Object.Destroy(readback); }
                catch (Exception e) { cleanupOk = false; prepared = false; report.Status = "UNAPPLIED readback release: " + e.Message; }
                try { if (temporary) RenderTexture.ReleaseTemporary(temporary); }
                catch (Exception e) { cleanupOk = false; prepared = false; report.Status = "UNAPPLIED temporary release: " + e.Message; }
                report.ScratchReleaseScheduled = cleanupOk;
                report.BuildMilliseconds = timer.Elapsed.TotalMilliseconds;
            }
            if (!prepared || !report.GPUStateRestored || !report.ScratchReleaseScheduled)
            {
                // A texture that was built but failed cleanup is destroyed, so the caller never
                // gets it.
                if (result) UnityEngine.Object.Destroy(result);
                UnityEngine.Debug.LogWarning("OATHFALL lower native stone " + report.Status + " baseline retained; no acceptance PASS implied.");
                return null;
            }
            // Applied stays false here, so setting it is left to the caller.
            report.Prepared = true; report.Texture = result; report.Status = "PREPARED native trial; assignment pending";
            return result;
        }

        private static Color Broad(Color[] source, float u, float v)
        {
            // For u=0.5, x=31.5, which blends texels 31 and 32 equally. For u=1, x0=63 and x1 is
            // clamped to 63, so the index stays in range.
            float x = u * 63, y = v * 63; int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            int x1 = Mathf.Min(x0 + 1, 63), y1 = Mathf.Min(y0 + 1, 63);
            return Color.Lerp(Color.Lerp(source[y0 * 64 + x0], source[y0 * 64 + x1], x - x0),
                Color.Lerp(source[y1 * 64 + x0], source[y1 * 64 + x1], x - x0), y - y0);
        }

        private static float RepeatFactor(float[] source, float u, float v)
        {
            // The −0.5 offset samples at texel centres. For u=0, x=−0.5 gives x0=−1, which wraps
            // to 511. It is blended half-and-half with column 0, so the repeat has no seam.
            float x = (u - Mathf.Floor(u)) * 512 - .5f, y = (v - Mathf.Floor(v)) * 512 - .5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            int x0m = ((x0 % 512) + 512) % 512, y0m = ((y0 % 512) + 512) % 512;
            int x1m = (x0m + 1) % 512, y1m = (y0m + 1) % 512;
            return Mathf.Lerp(Mathf.Lerp(source[y0m * 512 + x0m], source[y0m * 512 + x1m], x - x0),
                Mathf.Lerp(source[y1m * 512 + x0m], source[y1m * 512 + x1m], x - x0), y - y0);
        }

        /// <summary>
        /// Carries the outcome and diagnostics of one TryCreate call. Status holds the most recent
        /// failure message.
        /// </summary>
        internal sealed class Report
        {
            internal bool Attempted, Prepared, Applied, GPUStateRestored, ScratchReleaseScheduled;
            internal int GPUActiveBeforeId, GPUActiveAfterId;
            internal bool GPUWriteBefore, GPUWriteAfter;
            internal float FactorMinimum, FactorMaximum, FactorMean;
            internal double BuildMilliseconds;
            internal Texture2D Texture; internal string Status = "UNAPPLIED not attempted";
        }
    }
}
