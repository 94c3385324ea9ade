/*
 * Coroutine diagnostics that exercise PrismantleBeastTextureCache and report each result through a
 * caller-supplied check callback, which takes a pass flag and a label. Run works on an isolated
 * key: it covers acquiring and sharing a texture, releasing it twice, reacquiring it, and factory
 * failures. It compares Snapshot counts with a baseline taken at the start and yields frames so
 * deferred Destroy calls can finish. RunActualTwoBodies runs the same kind of test on real bodies.
 * It reads the primary body's textures through reflection and spawns a second body, then confirms
 * that both reference the same four textures but keep separate materials. It then waits for
 * cleanup and expects the counts to return to the baseline.
 */
using System;
using System.Collections;
using System.Reflection;
using RoR2;
using UnityEngine;
namespace Zenlelin.PrismantleBoss
{
    internal static class BossBeastTextureCacheValidation
    {
        /// <summary>
        /// Builds a 4x4 RGBA32 texture with mipmaps and fills it with 16 zeroed pixels; Apply(true,
        /// true) updates the mips and makes the texture non-readable. If either step throws, the
        /// texture is destroyed before the exception is rethrown, so no half-built native object is
        /// left behind.
        /// </summary>
        static Texture2D MakeTexture()
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, true, false)
            {
                name = "Beast cache diagnostic private4x4",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            try { t.SetPixels32(new Color32[16]); t.Apply(true, true); return t; }
            catch { UnityEngine.Object.Destroy(t); throw; }
        }
        internal static IEnumerator Run(Action<bool, string> check)
        {
            if (check == null) throw new ArgumentNullException("check");
            PrismantleBeastTextureCache.InitializeMainThread();
            var baseline = PrismantleBeastTextureCache.Snapshot();
            // The GUID suffix makes the key unique, so the fixture never shares an entry with real
            // cache users and the baseline counts change only by what this run adds.
            var suffix = "fixture-" + Guid.NewGuid().ToString("N");
            var key = new PrismantleBeastTextureCache.Key(typeof(PrismantleBeastAssets).Assembly, suffix, true);
            PrismantleBeastTextureCache.Lease one = null, two = null, fresh = null; Texture2D invalid = null, partial = null; UnityEngine.Material materialA = null, materialB = null; int calls = 0;
            // calls counts factory invocations. It stays at 1 when the second Acquire reuses the
            // entry and becomes 2 when a reacquire after release builds a new texture.
            Func<Texture2D> factory = () => { calls++; return MakeTexture(); };
            try {
                one = PrismantleBeastTextureCache.Acquire(key, factory);
                two = PrismantleBeastTextureCache.Acquire(key, factory);
                var old = one.Texture; var shared = PrismantleBeastTextureCache.Snapshot();
                check(calls == 1 && one.Texture == two.Texture && one.Texture.GetInstanceID() == two.Texture.GetInstanceID(), "Cache twoowners share oneactualTexture2D/factory once");
                // Two leases on one key add one live texture and two leases; for example, a
                // baseline of 3 textures and 5 leases becomes 4 and 7.
                check(shared.LiveTextures == baseline.LiveTextures+1 && shared.TotalLeases == baseline.TotalLeases+2, "Cache diagnostics count bothowners");
                var shader = Shader.Find("Hopoo Games/Deferred/Standard");
                // Unity's implicit bool conversion turns a missing shader into a failed check, and
                // the material block below is then skipped.
                check(shader, "Native fixture material shader available");
                if (shader) {
                    materialA = new UnityEngine.Material(shader); materialB = new UnityEngine.Material(shader);
                    materialA.SetTexture("_MainTex", one.Texture); materialB.SetTexture("_MainTex", two.Texture);
                    materialA.SetColor("_Color", Color.red); materialB.SetColor("_Color", Color.blue);
                    check(materialA != materialB && materialA.GetColor("_Color") == Color.red && materialB.GetColor("_Color") == Color.blue, "Shared texture retains independentmaterial parameters");
                }
                // Disposing the same lease twice must lower the lease count only once, from
                // baseline+2 to baseline+1, and two's texture must stay alive.
                one.Dispose(); one.Dispose(); check(two.Texture && PrismantleBeastTextureCache.Snapshot().TotalLeases == baseline.TotalLeases+1, "Firstowner duplicateRelease leaves survivor valid");
                if (materialA) { UnityEngine.Object.Destroy(materialA); materialA = null; }
                if (materialB) { UnityEngine.Object.Destroy(materialB); materialB = null; }
                two.Dispose();
                var after = PrismantleBeastTextureCache.Snapshot();
                // Once the last lease is released, the counts must drop straight back to the
                // baseline even though old may not yet be destroyed.
                check(after.LiveTextures == baseline.LiveTextures && after.TotalLeases == baseline.TotalLeases, "Lastowner removesentry before deferredDestroy");
                fresh = PrismantleBeastTextureCache.Acquire(key, factory);
                // Reacquiring in the same frame must not revive the released texture: the factory
                // runs again and returns a different instance ID.
                check(calls == 2 && fresh.Texture.GetInstanceID() != old.GetInstanceID(), "Reacquire samekey beforeframeyield creates freshnativeTexture");
                // two was already disposed, so disposing it again must not release fresh's lease
                // under the same key; the lease count stays at baseline+1.
                two.Dispose(); check(PrismantleBeastTextureCache.Snapshot().TotalLeases == baseline.TotalLeases+1, "Old disposedlease cannotrelease newentry");
                // One frame lets the deferred Destroy run, after which old compares as false under
                // Unity's null semantics.
                yield return null;
                check(!old && fresh.Texture, "Deferred oldTexture destroyed while freshsurvivor remains valid");

                var failKey = new PrismantleBeastTextureCache.Key(typeof(PrismantleBeastAssets).Assembly, suffix+"-failure", true);
                // This factory creates a texture and then throws, destroying its own partial
                // texture first. Acquire must let the InvalidOperationException through and add no
                // lease.
                var threw = false; try { PrismantleBeastTextureCache.Acquire(failKey, () => { partial = MakeTexture(); try { throw new InvalidOperationException("Expected partialdecode fixture"); } catch { UnityEngine.Object.Destroy(partial); throw; } }); }
                catch (InvalidOperationException) { threw = true; }
                check(threw && PrismantleBeastTextureCache.Snapshot().TotalLeases == baseline.TotalLeases+1, "Factory partialconstruction rollback publishes noentry");
                // A texture returned without pixels or Apply is expected to raise
                // InvalidOperationException. LiveTextures staying at baseline+1, which is only
                // fresh, shows that it was not published.
                threw = false; try { PrismantleBeastTextureCache.Acquire(failKey, () => { invalid = new Texture2D(4,4,TextureFormat.RGBA32,true,false); return invalid; }); }
                catch (InvalidOperationException) { threw = true; }
                check(threw && PrismantleBeastTextureCache.Snapshot().LiveTextures == baseline.LiveTextures+1, "Invalid returnedtexture rejected withoutpublishing");
                // whiteTexture is a built-in texture, and the check that it is still alive
                // confirms that rejecting it did not destroy it.
                threw = false; try { PrismantleBeastTextureCache.Acquire(failKey, () => { return Texture2D.whiteTexture; }); }
                catch (InvalidOperationException) { threw = true; }
                check(threw && Texture2D.whiteTexture, "Builtinwhite rejected withoutdestroying nativebuiltin");
                // using disposes next's lease at the end of the statement, so failKey leaves no
                // lease behind.
                using (var next = PrismantleBeastTextureCache.Acquire(failKey, MakeTexture)) check(next.Texture, "Failedkey canacquire validfreshtexture afterward");
                // After one more frame, invalid and partial must both be destroyed while fresh,
                // under the other key, stays valid.
                yield return null; check(!invalid && !partial && fresh.Texture, "Invalid/partial textures cleaned; unrelated survivor valid");
            } finally {
                if (materialA) UnityEngine.Object.Destroy(materialA);
                if (materialB) UnityEngine.Object.Destroy(materialB);
                // The finally releases any leases still held even if a step threw; calling Dispose
                // again on disposed leases relies on repeat release being harmless, as checked
                // above.
                if (one!=null) one.Dispose(); if (two!=null) two.Dispose(); if(fresh!=null) fresh.Dispose();
            }
            // Two frames let deferred destruction finish before PendingDestroyTextures is expected
            // to reach 0.
            yield return null; yield return null;
            var final = PrismantleBeastTextureCache.Snapshot();
            check(final.LiveTextures == baseline.LiveTextures && final.TotalLeases == baseline.TotalLeases && final.PendingDestroyTextures == 0, "Isolated cachefixture finalrelease returns baseline afterdeferredcleanup");
        }
        /// <summary>
        /// Returns null if the body is null or lacks a ready PrismantleModel with a Shell.
        /// </summary>
        static PrismantleBeastAssets FindAssets(CharacterBody body) { var model = body ? body.GetComponent<PrismantleModel>() : null; if (!model || !model.Ready || !model.Shell) return null; return model.Shell.GetComponent<PrismantleBeastAssets>(); }
        /// <summary>
        /// Returns the private textures list itself through reflection, so callers copy it with
        /// ToArray when they need a fixed snapshot.
        /// </summary>
        static System.Collections.Generic.List<Texture2D> ReferencedTextures(PrismantleBeastAssets assets) { return (System.Collections.Generic.List<Texture2D>)typeof(PrismantleBeastAssets).GetField("textures", BindingFlags.Instance|BindingFlags.NonPublic).GetValue(assets); }
        internal static IEnumerator RunActualTwoBodies(Action<bool, string> check, CharacterBody primary, Func<CharacterBody> spawn, Action<CharacterBody> cleanup)
        {
            if (check == null || spawn == null || cleanup == null) throw new ArgumentNullException("Actual two-body fixture requires check/spawn/cleanup");
            var first = FindAssets(primary);
            if (!first || !first.Motion || !first.Motion.Ready) { check(false, "Actual two-body fixture requires readyprimaryBeast"); yield break; }
            PrismantleBeastTextureCache.InitializeMainThread();
            // firstTextures is copied so later checks compare against the textures held before the
            // second body existed.
            var baseline = PrismantleBeastTextureCache.Snapshot(); var firstTextures = ReferencedTextures(first).ToArray();
            // Each baseline entry is recorded as a passing check whose label carries that entry's
            // size and owner details.
            foreach (var entry in baseline.Entries) check(true, "Shared native texture memory identity=" + entry.Identity + " dimensions=" + entry.Width + "x" + entry.Height + " format=" + entry.Format + " mips=" + entry.MipCount + " nativeProfilerBytes=" + entry.NativeBytes + " rgba32MipEstimate=" + entry.EstimatedRgba32MipBytes + " owners=" + entry.Owners);
            CharacterBody secondary = null;
            try {
                secondary = spawn();
                check(secondary, "Actual secondarybody spawned");
                // Polls every frame for up to 8 real-time seconds until the spawned body's assets
                // and motion report ready, and stops early if the body is destroyed.
                var deadline = Time.realtimeSinceStartup + 8f; PrismantleBeastAssets second = null;
                while (secondary && Time.realtimeSinceStartup < deadline) { second = FindAssets(secondary); if (second && second.Motion && second.Motion.Ready) break; yield return null; }
                // yield break inside the try still runs the outer finally, so the secondary body
                // is cleaned up even on failure.
                if (!second || !second.Motion || !second.Motion.Ready) { check(false, "Actual secondaryBeast skin/rig readiness within8seconds"); yield break; }
                var secondTextures = ReferencedTextures(second);
                // Sharing requires both lists to hold exactly four textures, with each index
                // matching by reference and by instance ID.
                var same = firstTextures.Length==4 && secondTextures.Count==4;
                for (int i=0;same && i<4;i++) same = firstTextures[i] && firstTextures[i]==secondTextures[i] && firstTextures[i].GetInstanceID()==secondTextures[i].GetInstanceID();
                check(same, "Actual twoBeasts share exactfourPNGnativeinstanceIDs");
                var shared = PrismantleBeastTextureCache.Snapshot();
                // The second body should reuse the cached textures, adding zero live textures and
                // four leases, one per texture.
                check(shared.LiveTextures == baseline.LiveTextures && shared.TotalLeases == baseline.TotalLeases+4, "Actual secondBeast addsfourleases andzerotextures");
                var materialIndependent = first.Renderers.Length == second.Renderers.Length;
                // Materials must differ at every renderer index; a different renderer count fails
                // the check at once.
                for (int i=0;materialIndependent && i<first.Renderers.Length;i++) materialIndependent = first.Renderers[i].sharedMaterial != second.Renderers[i].sharedMaterial;
                check(materialIndependent, "Actual twoBeasts retain independentthreeMaterialinstances");
                var firstMaterial = first.Renderers[0].sharedMaterial; var secondMaterial = second.Renderers[0].sharedMaterial;
                var firstColor = firstMaterial.GetColor("_Color"); var secondColor = secondMaterial.GetColor("_Color");
                // Setting magenta on the first material must leave the second material's color
                // unchanged; the finally restores the first body's original color.
                try { firstMaterial.SetColor("_Color", Color.magenta); check(secondMaterial.GetColor("_Color") == secondColor, "Actual firstBeast materialchange doesnot affect second"); }
                finally { firstMaterial.SetColor("_Color", firstColor); }
            } finally { if (secondary) cleanup(secondary); }
            // Waits up to 3 seconds for cleanup to destroy the secondary body before checking its
            // leases.
            var cleanupDeadline = Time.realtimeSinceStartup + 3f;
            while (secondary && Time.realtimeSinceStartup < cleanupDeadline) yield return null;
            check(!secondary, "Actual secondary native body destroyed before lease cleanup check");
            // Two extra frames let the lease releases and deferred destroys from teardown settle.
            yield return null; yield return null;
            // t != null is false for a destroyed Unity object, so ready also confirms that every
            // original texture survived.
            var ready = first && first.Motion && first.Motion.Ready; foreach (var t in firstTextures) ready &= t != null;
            var after = PrismantleBeastTextureCache.Snapshot();
            check(ready, "Destroysecondary leaves actualprimary textures/rig alive");
            check(after.LiveTextures == baseline.LiveTextures && after.TotalLeases == baseline.TotalLeases, "Actual secondaryrelease returns originalownerbaseline");
        }
    }
}
