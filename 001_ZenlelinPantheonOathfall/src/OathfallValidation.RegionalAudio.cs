/*
 * Validation checks for the scene's geometry, reflection settings and regional audio, each
 * reporting through the shared Check and Write calls. AuditLowerLandmarkNativeStone checks that a
 * generated stone albedo has been applied to one landmark mesh, and that the material and
 * world-space UVs around it are unchanged. CaptureReflectionComparison swaps in a flat grey
 * reflection cubemap between a baseline pass and a restored pass, waiting for rendered frames and
 * logging each state. ObserveRegionalAudioWindow samples the production regional voices once per
 * second. It reads them by reflection after DiscoverRegionalVoices has filled regionalObserved,
 * which needs regionalAudioOwner to be set first. The audit and the discovery both add objects to
 * the shared polishAssets list.
 */
using System.Linq;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : UnityEngine.MonoBehaviour
    {
        private void AuditLowerLandmarkNativeStone()
        {
            // Everything below is read from the Geometry root and its children, so a missing root
            // leaves presentation, report and owner all null.
            UnityEngine.GameObject root = OathfallPlugin.Geometry;
            OathfallLandmarkPresentation presentation = root
                ? root.GetComponent<OathfallLandmarkPresentation>()
                : null;
            // The report is a field of the presentation component, so either one being absent
            // gives a null report and fails the first check.
            OathfallLowerLandmarkStoneAlbedo.Report report = presentation
                ? presentation.lowerStoneTrial
                : null;
            // A report that was prepared but not applied, or that has no texture, fails here. The
            // method then stops, because every later check reads report.Texture.
            Check(report != null && report.Prepared && report.Applied
                && report.Texture,
                "ART lower native stone actually applied; baseline fallback is " +
                    "not trial acceptance");
            if (report == null || !report.Prepared || !report.Applied
                || !report.Texture)
            {
                return;
            }
            // The monolith child must carry exactly five shared materials. Slot 1 is the one the
            // stone trial targets, matching submesh 1 below.
            UnityEngine.Transform top = root.transform.Find(
                "landmark-rift-split-monolith");
            UnityEngine.MeshFilter filter = top
                ? top.GetComponent<UnityEngine.MeshFilter>() : null;
            UnityEngine.MeshRenderer renderer =
                top ? top.GetComponent<UnityEngine.MeshRenderer>() : null;
            UnityEngine.Material material = renderer
                && renderer.sharedMaterials.Length == 5
                ? renderer.sharedMaterials[1] : null;
            // The owner component holds the root's own stone texture and a borrowed source. The
            // trial texture must differ from both, so the lower stone really has its own albedo.
            OathfallRootStoneAlbedo owner =
                root.GetComponent<OathfallRootStoneAlbedo>();
            // The texture must be 512×512 and sRGB, with the _MainTex tiling left at scale (1,1)
            // and offset (0,0). Any change of ST would break the world-UV check further down,
            // because the UVs are compared without tiling.
            Check(material
                && material.GetTexture("_MainTex") == report.Texture
                && report.Texture.width == 512 && report.Texture.height == 512
                && report.Texture.isDataSRGB
                && owner && owner.OwnedTexture
                && report.Texture != owner.OwnedTexture
                && report.Texture != owner.BorrowedSource
                && material.GetTextureScale("_MainTex") == UnityEngine.Vector2.one
                && material.GetTextureOffset("_MainTex") == UnityEngine.Vector2.zero,
                "ART lower native stone distinct owned512 albedo with unchanged " +
                    "MainTex ST1/0");
            // Checks the GPU bookkeeping from the build: the active render target id and write
            // state match before and after, and scratch release was scheduled. It also checks the
            // brightness factor statistics. Factors must stay in [0.79, 1.21] and spread by more
            // than 0.02 so the texture is not flat, with a mean in [0.9, 1.1]. For example, a
            // minimum of 0.85, a maximum of 1.15 and a mean of 1.0 pass, while a mean of 1.12
            // fails. Build time must be finite and non-negative.
            Check(report.Attempted && report.GPUStateRestored
                && report.ScratchReleaseScheduled
                && report.GPUActiveBeforeId == report.GPUActiveAfterId
                && report.GPUWriteBefore == report.GPUWriteAfter
                && report.FactorMinimum >= 0.79f && report.FactorMaximum <= 1.21f
                && report.FactorMaximum - report.FactorMinimum > 0.02f
                && report.FactorMean >= 0.9f && report.FactorMean <= 1.1f
                && report.BuildMilliseconds >= 0d
                && !double.IsNaN(report.BuildMilliseconds)
                && !double.IsInfinity(report.BuildMilliseconds),
                "ART lower native stone actual transfer state/range/mean/timing " +
                    "available");
            // Gathers every renderer under the root, inactive ones included, and collects distinct
            // shared materials by name. Exactly one source material must be found for the
            // comparison to run, so zero or several matches fail the check.
            UnityEngine.Material[] blueSources = root
                .GetComponentsInChildren<UnityEngine.Renderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .Where(m => m && m.name == "OathfallArt-BlueMineral")
                .Distinct().ToArray();
            // Starts false whenever slot 1 is missing or the source is not unique. Otherwise it is
            // set by the property comparisons, which are combined with &= so a single mismatch
            // stays false.
            bool blueMaterialMatched = material && blueSources.Length == 1;
            if (blueMaterialMatched)
            {
                UnityEngine.Material source = blueSources[0];
                // Keywords are sorted before comparing, so the same set in a different order still
                // matches.
                blueMaterialMatched = material.shader == source.shader
                    && material.renderQueue == source.renderQueue
                    && material.shaderKeywords.OrderBy(k => k)
                        .SequenceEqual(source.shaderKeywords.OrderBy(k => k));
                // Every texture slot except _MainTex must match the source in presence, texture,
                // scale and offset. A property that the source lacks must also be absent on the
                // trial material.
                foreach (string name in new[] { "_EmTex", "_NormalTex" })
                {
                    blueMaterialMatched &=
                        material.HasProperty(name) == source.HasProperty(name)
                        && (!source.HasProperty(name)
                            || (material.GetTexture(name)
                                    == source.GetTexture(name)
                                && material.GetTextureScale(name)
                                    == source.GetTextureScale(name)
                                && material.GetTextureOffset(name)
                                    == source.GetTextureOffset(name)));
                }
                // Float controls use exact equality, so the trial material must carry the same
                // values and not merely close ones.
                foreach (string name in new[]
                {
                    "_EmPower", "_NormalStrength", "_RampInfo", "_Smoothness",
                    "_SpecularStrength", "_Cull", "_Fade"
                })
                {
                    blueMaterialMatched &= material.HasProperty(name)
                        == source.HasProperty(name)
                        && (!source.HasProperty(name)
                            || material.GetFloat(name) == source.GetFloat(name));
                }
                foreach (string name in new[] { "_Color", "_EmColor" })
                {
                    blueMaterialMatched &= material.HasProperty(name)
                        == source.HasProperty(name)
                        && (!source.HasProperty(name)
                            || material.GetColor(name) == source.GetColor(name));
                }
            }
            // meshMatched doubles as the loop guard. After the first mismatching triangle no
            // further triangles are checked, so worldUVChecks stays below 126.
            bool meshMatched = filter && filter.sharedMesh;
            int worldUVChecks = 0;
            if (meshMatched)
            {
                UnityEngine.Mesh mesh = filter.sharedMesh;
                UnityEngine.Vector3[] vertices = mesh.vertices;
                UnityEngine.Vector2[] uvs = mesh.uv;
                // Submesh 1 must hold 126 indices, which is 42 triangles. The whole mesh's
                // triangle array has the same length, so the other four submeshes carry no
                // indices.
                int[] top2 = mesh.GetTriangles(1);
                meshMatched = mesh.subMeshCount == 5 && top2.Length == 126
                    && mesh.triangles.Length == top2.Length
                    && uvs.Length == vertices.Length;
                for (int i = 0; meshMatched && i < top2.Length; i += 3)
                {
                    // A face normal from the cross product of two edges chooses the projection
                    // plane for the triangle's three corners.
                    UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(
                        vertices[top2[i + 1]] - vertices[top2[i]],
                        vertices[top2[i + 2]] - vertices[top2[i]]).normalized;
                    UnityEngine.Vector3 abs = new(
                        UnityEngine.Mathf.Abs(normal.x),
                        UnityEngine.Mathf.Abs(normal.y),
                        UnityEngine.Mathf.Abs(normal.z));
                    // Picks the dominant normal axis. Ties go to y first, then x, so a 45° slope
                    // between y and x projects onto XZ.
                    int projection = abs.y >= abs.x && abs.y >= abs.z ? 1
                        : (abs.x >= abs.z ? 0 : 2);
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int vertex = top2[i + corner];
                        UnityEngine.Vector3 wp = filter.transform
                            .TransformPoint(vertices[vertex]);
                        // The expected UV is the world position projected onto the plane facing
                        // the dominant axis, divided by 23. For example, a corner at world (46,
                        // 10, -23) on an up-facing triangle expects UV (2, -1). UVs are compared
                        // with exact float equality, not within a tolerance.
                        UnityEngine.Vector2 expected = projection == 1
                            ? new UnityEngine.Vector2(wp.x, wp.z)
                            : (projection == 0
                                ? new UnityEngine.Vector2(wp.z, wp.y)
                                : new UnityEngine.Vector2(wp.x, wp.y));
                        expected /= 23f;
                        meshMatched &= uvs[vertex].x == expected.x
                            && uvs[vertex].y == expected.y;
                        worldUVChecks++;
                    }
                }
            }
            // 126 corner checks means all 42 triangles were visited without an early stop.
            Check(blueMaterialMatched && meshMatched && worldUVChecks == 126,
                "ART lower native stone preserves native mineral emission/" +
                    "material controls and exact126 worldUV23 corners");
            // Records the trial texture once in polishAssets, the list the following check treats
            // as the set owned for destruction.
            if (!polishAssets.Contains(report.Texture))
            {
                polishAssets.Add(report.Texture);
            }
            // The borrowed source must never appear in polishAssets, so it is not destroyed along
            // with textures this code owns.
            Check(owner && !polishAssets.Contains(owner.BorrowedSource),
                "ART lower native stone does not own borrowed native source for " +
                    "destruction");
            // The summary line is written after all checks, including failed ones, whenever a
            // prepared and applied report exists.
            Write("ART LOWER NATIVE STONE status=" + report.Status
                + " buildMilliseconds=" + report.BuildMilliseconds
                + " factorMin=" + report.FactorMinimum
                + " factorMax=" + report.FactorMaximum
                + " factorMean=" + report.FactorMean
                + " visualApprovalPending=True"
                + " originalMode12SourceHashProofIsOffline=True");
        }

        // Client-only synthetic neutral-linear-half observation.
        private System.Collections.IEnumerator CaptureReflectionComparison(
            float sharedDeadline)
        {
            // Runs only when host is false and the comparison flag is on the command line.
            // Otherwise the coroutine ends without checks or log output.
            if (!host)
            {
                bool requested = System.Environment.GetCommandLineArgs()
                    .Contains("--oathfall-reflection-comparison");
                if (!requested)
                {
                    yield break;
                }
                // Shares the caller's deadline but never allows more than 8 seconds of real time
                // from this point.
                float deadline = UnityEngine.Mathf.Min(sharedDeadline,
                    UnityEngine.Time.realtimeSinceStartup + 8f);
                // Picks the first camera rig with a local viewer and a scene camera. Its camera is
                // the one whose rendered frames are counted below.
                RoR2.CameraRigController camera =
                    System.Linq.Enumerable.FirstOrDefault(
                        UnityEngine.Object.FindObjectsOfType<RoR2.CameraRigController>(),
                        r => r && r.localUserViewer != null && r.sceneCam);
                RoR2.TeleporterInteraction teleporter =
                    RoR2.TeleporterInteraction.instance;
                // A missing camera or teleporter fails this check and skips the whole comparison.
                // A scene that is not ready also fails, and then stops here.
                Check(camera && teleporter && OathfallPlugin.SceneReady,
                    "REFLECTION genuine Oathfall native camera and teleporter");
                if (camera && teleporter)
                {
                    if (!OathfallPlugin.SceneReady)
                    {
                        yield break;
                    }
                    UnityEngine.Camera native = camera.sceneCam;
                    var scene = UnityEngine.SceneManagement.SceneManager
                        .GetActiveScene();
                    // Captures every setting the comparison may touch before anything changes. The
                    // restored pass and the finally block write these values back.
                    var originalDefaultMode =
                        UnityEngine.RenderSettings.defaultReflectionMode;
                    var originalCustom =
                        UnityEngine.RenderSettings.customReflection;
                    var originalIntensity =
                        UnityEngine.RenderSettings.reflectionIntensity;
                    var originalSH = UnityEngine.RenderSettings.ambientProbe;
                    var originalDefault =
                        UnityEngine.ReflectionProbe.defaultTexture;
                    RoR2.CharacterBody actor =
                        OathfallValidationNativeLighting.SelectActor(
                            teleporter.transform.position);
                    // Fixed vista 18 m along +X, 4 m up and 18 m along −Z from the teleporter,
                    // aimed 1.5 m above it. Every state is captured from the same framing.
                    UnityEngine.Vector3 position =
                        teleporter.transform.position
                        + new UnityEngine.Vector3(18f, 4f, -18f);
                    UnityEngine.Vector3 target = teleporter.transform.position
                        + UnityEngine.Vector3.up * 1.5f;
                    // Stays false until the restored pass has rendered its frames. It decides
                    // whether the cube is destroyed at once or with a delay.
                    UnityEngine.Cubemap neutralCube = null;
                    bool restored = false;
                    try
                    {
                        Check(UnityEngine.SystemInfo.SupportsTextureFormat(
                                UnityEngine.TextureFormat.RGBAHalf),
                            "REFLECTION RGBAHalf supported");
                        if (!UnityEngine.SystemInfo.SupportsTextureFormat(
                                UnityEngine.TextureFormat.RGBAHalf))
                        {
                            yield break;
                        }
                        // A 16-pixel half-float cubemap with a full mip chain. Its mipmapCount is
                        // 5, for sizes 16, 8, 4, 2 and 1.
                        neutralCube = new UnityEngine.Cubemap(
                            16, UnityEngine.TextureFormat.RGBAHalf, true);
                        neutralCube.name = "OathfallValidation-ConstantLinearHalf";
                        neutralCube.hideFlags =
                            UnityEngine.HideFlags.HideAndDontSave
                            | UnityEngine.HideFlags.DontUnloadUnusedAsset;
                        // Fills every mip of all six faces by hand with 0.5 grey and alpha 1. The
                        // cube then reflects one constant colour at any roughness.
                        for (int mip = 0; mip < neutralCube.mipmapCount; mip++)
                        {
                            int size = UnityEngine.Mathf.Max(1, 16 >> mip);
                            var pixels = new UnityEngine.Color[size * size];
                            for (int i = 0; i < pixels.Length; i++)
                            {
                                pixels[i] = new UnityEngine.Color(
                                    0.5f, 0.5f, 0.5f, 1f);
                            }
                            for (int face = 0; face < 6; face++)
                            {
                                neutralCube.SetPixels(
                                    pixels, (UnityEngine.CubemapFace)face, mip);
                            }
                        }
                        // Mips are not regenerated, because each level was written explicitly, and
                        // the texture stays readable.
                        neutralCube.Apply(false, false);

                        string[] labels = { "baseline", "neutral-linear-half",
                            "restored" };
                        // State 0 renders the unchanged settings, state 1 the neutral cube, and
                        // state 2 the settings written back. Every state must pass its frame check
                        // before the next begins.
                        for (int state = 0; state < 3; state++)
                        {
                            if (state == 1)
                            {
                                UnityEngine.RenderSettings.defaultReflectionMode =
                                    UnityEngine.Rendering.DefaultReflectionMode
                                        .Custom;
                                UnityEngine.RenderSettings.customReflection =
                                    neutralCube;
                            }
                            // Writes back all three captured values, including intensity, which no
                            // earlier step changed.
                            if (state == 2)
                            {
                                UnityEngine.RenderSettings.defaultReflectionMode =
                                    originalDefaultMode;
                                UnityEngine.RenderSettings.customReflection =
                                    originalCustom;
                                UnityEngine.RenderSettings.reflectionIntensity =
                                    originalIntensity;
                            }
                            int frames = 0;
                            int lastFrame = -1;
                            // Counts at most one post-render per frame, and only for the native
                            // camera while it is enabled. Two counts mean the state was live for
                            // two distinct rendered frames.
                            UnityEngine.Camera.CameraCallback observe =
                                new UnityEngine.Camera.CameraCallback(c =>
                                {
                                    if (c == native && native.enabled
                                        && UnityEngine.Time.frameCount
                                            != lastFrame)
                                    {
                                        lastFrame =
                                            UnityEngine.Time.frameCount;
                                        frames++;
                                    }
                                });
                            // The callback is removed in finally, so it is detached when the wait
                            // ends normally and also when the coroutine is stopped mid-wait.
                            UnityEngine.Camera.onPostRender += observe;
                            try
                            {
                                // The wait ends on two frames, on the deadline, or when the active
                                // scene changes, checking once per frame.
                                while (frames < 2 && UnityEngine.Time.realtimeSinceStartup
                                           < deadline
                                       && UnityEngine.SceneManagement
                                            .SceneManager.GetActiveScene()
                                           == scene)
                                {
                                    yield return null;
                                }
                            }
                            finally
                            {
                                UnityEngine.Camera.onPostRender -= observe;
                            }
                            Check(frames >= 2
                                  && UnityEngine.SceneManagement.SceneManager
                                         .GetActiveScene() == scene
                                  && teleporter
                                  && RoR2.TeleporterInteraction.instance
                                     == teleporter,
                                "REFLECTION " + labels[state]
                                              + " two actual native frames"
                                              + " within shared deadline frames="
                                              + frames);
                            // Any failed condition ends the coroutine. The outer finally still
                            // writes the settings back and releases the cube.
                            if (frames < 2
                                || UnityEngine.SceneManagement.SceneManager
                                       .GetActiveScene() != scene || !teleporter
                                || RoR2.TeleporterInteraction.instance
                                   != teleporter)
                            {
                                yield break;
                            }
                            if (state == 2)
                            {
                                restored = true;
                            }
                            if (state == 1)
                            {
                                // The effective default probe texture must be the neutral cube.
                                // Setting customReflection alone is not taken as proof that the
                                // engine picked it up.
                                bool sentinel = UnityEngine.RenderSettings
                                        .customReflection
                                        == neutralCube
                                    && UnityEngine.ReflectionProbe
                                        .defaultTexture == neutralCube;
                                Check(sentinel,
                                    "REFLECTION neutral cube is the effective" +
                                        " native default texture");
                                if (!sentinel)
                                {
                                    yield break;
                                }
                            }
                            // All 27 ambient SH coefficients (3 channels × 9) are compared exactly
                            // against the start. Swapping the reflection must not change ambient
                            // lighting in any state.
                            bool shUnchanged = true;
                            var sh = UnityEngine.RenderSettings.ambientProbe;
                            for (int channel = 0; channel < 3; channel++)
                            {
                                for (int coefficient = 0; coefficient < 9;
                                    coefficient++)
                                {
                                    shUnchanged &= sh[channel, coefficient].Equals(
                                        originalSH[channel, coefficient]);
                                }
                            }
                            Check(shUnchanged && UnityEngine.RenderSettings
                                    .reflectionIntensity.Equals(originalIntensity),
                                "REFLECTION " + labels[state]
                                              + " exact SH and reflection "
                                              + "intensity preserved");
                            Write("REFLECTION " + labels[state] + " frame="
                                  + UnityEngine.Time.frameCount + " mode="
                                  + UnityEngine.RenderSettings
                                        .defaultReflectionMode + " customId="
                                  + (UnityEngine.RenderSettings.customReflection
                                         ? UnityEngine.RenderSettings
                                               .customReflection
                                               .GetInstanceID() : 0)
                                  + " defaultId="
                                  + (UnityEngine.ReflectionProbe.defaultTexture
                                         ? UnityEngine.ReflectionProbe
                                               .defaultTexture.GetInstanceID()
                                         : 0)
                                  + " decode="
                                  + UnityEngine.ReflectionProbe
                                        .defaultTextureHDRDecodeValues
                                  + " intensity="
                                  + UnityEngine.RenderSettings
                                        .reflectionIntensity
                                  + " authoredConstantLinear=.5"
                                  + " nativeGpuBindingNotProven=True"
                                  + " actorsNotFrozen=True");
                            // Each state produces one lighting snapshot and one vista capture
                            // under its label, so the three captures can be compared side by side.
                            OathfallValidationNativeLighting.Snapshot(
                                "reflection-" + labels[state], Write, actor);
                            CaptureNativeVista("oathfall-entry-reflection-" +
                                                    labels[state], native,
                                position, target, 60f);
                        }
                        // After the restored pass, the effective default texture must also return
                        // to the captured one, not only the settings.
                        bool restoredMatches =
                            UnityEngine.RenderSettings
                                    .defaultReflectionMode
                                == originalDefaultMode
                            && UnityEngine.RenderSettings.customReflection
                                == originalCustom
                            && UnityEngine.RenderSettings.reflectionIntensity
                                .Equals(originalIntensity)
                            && UnityEngine.ReflectionProbe.defaultTexture
                               == originalDefault;
                        Check(restoredMatches,
                            "REFLECTION restored exact settings and effective" +
                                " default texture after native refresh");
                    }
                    finally
                    {
                        // Settings are written back only if the original scene is still active.
                        // After a scene change they are left as they are.
                        if (UnityEngine.SceneManagement.SceneManager
                                .GetActiveScene() == scene)
                        {
                            UnityEngine.RenderSettings.defaultReflectionMode =
                                originalDefaultMode;
                            UnityEngine.RenderSettings.customReflection =
                                originalCustom;
                            UnityEngine.RenderSettings.reflectionIntensity =
                                originalIntensity;
                        }
                        if (neutralCube)
                        {
                            // The cube is destroyed at once after a completed restore. Otherwise
                            // destruction is delayed by one second.
                            UnityEngine.Object.Destroy(
                                neutralCube, restored ? 0f : 1f);
                        }
                        Write(
                            "REFLECTION cleanup settingsRestoredInOriginalScene="
                            + (UnityEngine.SceneManagement.SceneManager
                                  .GetActiveScene() == scene)
                            + " restoredNativeFramesCompleted=" + restored
                            + " ownedCubeReleaseScheduled=True");
                    }
                }
            }
        }

        /// <summary>
        /// Fixed four decimals in invariant culture, so 1.5f logs as "1.5000" whatever the
        /// machine's decimal separator.
        /// </summary>
        private static string RegionalNumber(float value)
        {
            return value.ToString(
                "F4", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Samples the regional voices for a bounded window. phaseFilter ends the window early once
        /// the teleporter leaves the requested phase.
        /// </summary>
        private System.Collections.IEnumerator ObserveRegionalAudioWindow(
            float seconds, bool noOutputDiagnostic,
            RegionalAudioPhase phaseFilter = RegionalAudioPhase.Any)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // Requires the validation flag plus either the host or the client flag. Without them
            // nothing is checked or logged.
            if (System.Array.IndexOf(args, "--pantheon-validate") < 0)
            {
                yield break;
            }
            if (System.Array.IndexOf(args, "--oathfall-host") < 0
                && System.Array.IndexOf(args, "--oathfall-client") < 0)
            {
                yield break;
            }
            // Only one window may run at a time. The flag is cleared in finally, so an early exit
            // or a stopped coroutine does not leave it set.
            if (regionalAudioWindowRunning)
            {
                Write("REGIONAL AUDIO window skipped duplicate observer");
                yield break;
            }
            regionalAudioWindowRunning = true;
            try
            {
                UnityEngine.GameObject root = OathfallPlugin.Geometry;
                if (!root)
                {
                    Check(false, "REGIONAL AUDIO observer has owned geometry");
                    yield break;
                }
                // Stored in the field because DiscoverRegionalVoices reads regionalAudioOwner.
                regionalAudioOwner = root.GetComponent<OathfallRegionalAudio>();
                // Without an active network client this is a dedicated server. It passes only when
                // no regional component exists, and it makes no audio claims.
                if (!UnityEngine.Networking.NetworkClient.active)
                {
                    Check(!regionalAudioOwner,
                        "REGIONAL AUDIO dedicated server owns no regional emitter/" +
                            "component; no audibility claim");
                    yield break;
                }
                Check(regionalAudioOwner,
                    "REGIONAL AUDIO client owns production regional component");
                if (!regionalAudioOwner)
                {
                    yield break;
                }
                // Discover once, when production has created its owned voices.
                if (regionalObserved.Count == 0 && !DiscoverRegionalVoices())
                {
                    yield break;
                }
                // The requested length is clamped to 2–120 s, and the window ends at least 2 s
                // before the diagnostic deadline. For example, a request of 300 s with the
                // deadline 50 s away gives 48 s.
                float end = UnityEngine.Mathf.Min(DiagnosticDeadline - 2f,
                    UnityEngine.Time.realtimeSinceStartup
                    + UnityEngine.Mathf.Clamp(seconds, 2f, 120f));
                Write("REGIONAL AUDIO BEGIN mode="
                      + (noOutputDiagnostic ? "No_Output-diagnostics"
                                            : "output-mode-unverified")
                      + " initialized=" + AkSoundEngine.IsInitialized()
                      + " maximumSeconds=" + 120
                      + " sampleHz=1 audition=False nativeGainReadbackAvailable=False"
                      + " noWrites=True positionsOmitted=True");
                // nativeQueries and eventOwnership are combined with &= across every sample.
                // queryCount and activeIds record whether there was any evidence at all, so an
                // empty run cannot pass by default.
                bool nativeQueries = true;
                bool eventOwnership = true;
                int samples = 0;
                int queryCount = 0;
                int activeIds = 0;
                while (UnityEngine.Time.realtimeSinceStartup < end && root
                       && root.scene.isLoaded && regionalAudioOwner)
                {
                    bool wwiseInitialized = AkSoundEngine.IsInitialized();
                    RoR2.TeleporterInteraction teleporter = RoR2.TeleporterInteraction
                        .instance;
                    bool charging = teleporter && teleporter.gameObject.scene == root.scene
                        && teleporter.isCharging;
                    bool charged = teleporter && teleporter.gameObject.scene == root.scene
                        && teleporter.isCharged;
                    bool idle = teleporter && teleporter.gameObject.scene == root.scene
                        && teleporter.isIdle;
                    // With the Idle or Charging filter, the window stops at the first sample
                    // outside that phase. Any runs until the time is up.
                    if ((phaseFilter == RegionalAudioPhase.Idle && !idle)
                        || (phaseFilter == RegionalAudioPhase.Charging && !charging))
                    {
                        break;
                    }
                    foreach (RegionalVoiceObservation voice in regionalObserved)
                    {
                        // Reads the playing ID the voice declares for itself by reflection, and
                        // keeps it in the voice's observed ID set.
                        uint declaredPlayingId = (uint)voice.idField
                            .GetValue(voice.source);
                        TrackRegionalId(voice, declaredPlayingId);
                        // Capacity goes in as the buffer size and comes back as the number of IDs
                        // written. When no query can run it is set to 0, so the loop below reads
                        // nothing.
                        uint capacity = (uint)regionalNativeIds.Length;
                        AKRESULT query = AKRESULT.AK_Success;
                        if (wwiseInitialized && voice.emitter)
                        {
                            query = AkSoundEngine.GetPlayingIDsFromGameObject(
                                voice.emitter, ref capacity, regionalNativeIds);
                            queryCount++;
                        }
                        else
                        {
                            capacity = 0;
                        }
                        // A failed query counts against the result only when Wwise is initialized.
                        // An uninitialized engine leaves query as success and is reported instead
                        // through queryCount staying 0.
                        nativeQueries &= !wwiseInitialized
                            || query == AKRESULT.AK_Success;
                        int activeMatches = 0;
                        string activeList = "";
                        if (wwiseInitialized && query == AKRESULT.AK_Success)
                        {
                            // Clamps the count to the buffer length, so a returned capacity larger
                            // than the buffer cannot index past it.
                            for (int id = 0; id < (int)System.Math.Min(capacity,
                                    (uint)regionalNativeIds.Length); id++)
                            {
                                uint playingId = regionalNativeIds[id];
                                uint eventId = AkSoundEngine.GetEventIDFromPlayingID(
                                    playingId);
                                TrackRegionalId(voice, playingId);
                                if (eventId == voice.expectedEvent)
                                {
                                    activeMatches++;
                                }
                                if (eventId != 0)
                                {
                                    activeIds++;
                                }
                                // An ID passes if it maps to the voice's expected event or to no
                                // event. The waterfall voice also accepts a second fixed event ID,
                                // and any other event makes eventOwnership false for the rest of
                                // the window.
                                bool validEvent = eventId == voice.expectedEvent
                                    || (voice.eventName
                                        == "Play_env_gooWaterfall_loop"
                                        && eventId == 2903418874u)
                                    || eventId == 0u;
                                eventOwnership &= validEvent;
                                activeList += (id == 0 ? "" : ",")
                                    + playingId + ":" + eventId;
                            }
                        }
                        voice.nativeActive |= activeMatches > 0;
                        // Radius and cap are read live each sample, so the derived gain follows
                        // any change made in production between samples.
                        float radius = (float)voice.radiusField.GetValue(voice.source);
                        float cap = (float)voice.capField.GetValue(voice.source);
                        int listeners = 0;
                        string distances = "";
                        string gains = "";
                        var list = (AkAudioListener.BaseListenerList)
                            AkAudioListener.DefaultListeners;
                        foreach (AkAudioListener listener in list.ListenerList)
                        {
                            // Only world listeners are measured, up to four per sample. A voice
                            // without an emitter logs no listeners.
                            if (!OathfallAudio.IsWorldListener(listener)
                                || !voice.emitter)
                            {
                                continue;
                            }
                            if (listeners >= 4)
                            {
                                break;
                            }
                            float distance = UnityEngine.Vector3.Distance(
                                voice.emitter.transform.position,
                                listener.transform.position);
                            // Recomputes the policy gain here, since no gain can be read back from
                            // the engine. It is cap × (1 − smoothstep of the position between 3 m
                            // and radius), times 0.3 while charging. For example, radius 43 and
                            // distance 23 give t = 0.5 and smoothstep 0.5, so cap 0.6 yields 0.3,
                            // or 0.09 while charging.
                            float gain = cap * (1f - UnityEngine.Mathf.SmoothStep(
                                0f, 1f, UnityEngine.Mathf.InverseLerp(
                                    3f, radius, distance)))
                                * (charging ? 0.3f : 1f);
                            // A listener within 35 m of the owned emitter's emission position gets
                            // a derived gain of 0, whatever its distance to this voice.
                            if (OathfallAudio.OwnedEmitter
                                && UnityEngine.Vector3.Distance(
                                    listener.transform.position,
                                    OathfallAudio.EmissionPosition) < 35f)
                            {
                                gain = 0f;
                            }
                            // The coverage flags only ever switch on. Near means within 3 m, and
                            // far means at least 2 m beyond the radius, where the derived gain is
                            // already 0.
                            voice.near |= distance <= 3f;
                            voice.far |= distance >= radius + 2f;
                            voice.idle |= idle;
                            voice.charging |= charging;
                            // Kinematic source and listener positions are omitted.
                            distances += (listeners == 0 ? "" : ",")
                                + listener.GetAkGameObjectID() + ":"
                                + RegionalNumber(distance);
                            gains += (listeners == 0 ? "" : ",")
                                + RegionalNumber(gain);
                            listeners++;
                        }
                        Write("REGIONAL AUDIO sample=" + samples
                            + " event=" + voice.eventName
                            + " expectedEventId=" + voice.expectedEvent
                            + " declaredPlayingId=" + declaredPlayingId
                            + " actualNativeIDs=" + (activeList.Length == 0
                                ? "none" : activeList)
                            + " query=" + query
                            + " initialized=" + wwiseInitialized
                            + " listeners=" + listeners
                            + " listenerIdDistance=" + distances
                            + " policyGainDerived=" + gains
                            + " nativeGainReadback=False cap=" + RegionalNumber(cap)
                            + " radius=" + RegionalNumber(radius)
                            + " charging=" + charging
                            + " charged=" + charged
                            + " finite=" + voice.finiteField.GetValue(voice.source)
                            + " nextPlay=" + voice.nextField.GetValue(voice.source)
                            + " endsAt=" + voice.endField.GetValue(voice.source)
                            + " audition=False");
                    }
                    samples++;
                    // Waits one real-time second, so samples keep running at 1 Hz whatever the
                    // time scale is.
                    yield return new UnityEngine.WaitForSecondsRealtime(1f);
                }
                // Native inactivity/emptiness is not an initialized-query pass. This
                // deliberately avoids true-from-empty all()/bool short-circuits.
                if (queryCount > 0)
                {
                    Check(samples > 0 && nativeQueries,
                        "REGIONAL AUDIO bounded native playing-ID queries" +
                            " completed samples=" + samples + " queries=" + queryCount
                            + " audition=False");
                }
                else
                {
                    Write("REGIONAL AUDIO native query coverage UNOBSERVED; no" +
                        " initialized-engine query pass claimed audition=False");
                }
                // activeIds counts playing IDs with a non-zero event across the whole window.
                // Ownership is checked only if at least one was seen.
                if (activeIds > 0)
                {
                    Check(eventOwnership,
                        "REGIONAL AUDIO actual active owned emitter IDs map only to" +
                            " native expected event/stop identities; not audible-" +
                            "output proof");
                }
                else
                {
                    Write("REGIONAL AUDIO active native event identity UNOBSERVED;" +
                        " empty/native-silent result is not an event-identity" +
                        " pass audition=False");
                }
                // One coverage line per voice, using flags gathered over this window and any
                // earlier ones, because they are never reset.
                foreach (RegionalVoiceObservation voice in regionalObserved)
                {
                    Write("REGIONAL AUDIO COVERAGE event=" + voice.eventName
                        + " nativeActiveObserved=" + voice.nativeActive
                        + " genuineNear3m=" + voice.near
                        + " genuineFarBeyondRadius=" + voice.far
                        + " idleObserved=" + voice.idle
                        + " chargingObserved=" + voice.charging
                        + " missingCoverageNotPassed=True"
                        + " mode=" + (noOutputDiagnostic
                            ? "No_Output-diagnostics" : "output-mode-unverified")
                        + " audition=False");
                }
            }
            finally
            {
                regionalAudioWindowRunning = false;
            }
        }

        private bool DiscoverRegionalVoices()
        {
            // Reads the private voices collection by reflection. A missing field or a collection
            // that cannot be enumerated leaves the inventory empty, and the final check fails.
            System.Reflection.FieldInfo voicesField = typeof(OathfallRegionalAudio)
                .GetField("voices", RegionalFields);
            object voicesObject = voicesField?.GetValue(regionalAudioOwner);
            System.Collections.IEnumerable voices = voicesObject
                as System.Collections.IEnumerable;
            if (voices != null)
            {
                foreach (object voiceObject in voices)
                {
                    // Runs before a voice is added, so a third voice fails the check and ends
                    // discovery with false.
                    if (regionalObserved.Count >= 2)
                    {
                        Check(false,
                            "REGIONAL AUDIO production exceeds two owned voices");
                        return false;
                    }
                    System.Type type = voiceObject.GetType();
                    RegionalVoiceObservation observation =
                        new RegionalVoiceObservation { source = voiceObject };
                    observation.emitterField = type.GetField("emitter", RegionalFields);
                    observation.idField = type.GetField("id", RegionalFields);
                    observation.startField = type.GetField("start", RegionalFields);
                    observation.radiusField = type.GetField("radius", RegionalFields);
                    observation.capField = type.GetField("cap", RegionalFields);
                    observation.finiteField = type.GetField("finite", RegionalFields);
                    observation.nextField = type.GetField("nextPlay", RegionalFields);
                    observation.endField = type.GetField("endsAt", RegionalFields);
                    // Each voice must expose all eight fields with these exact types. A subtype or
                    // a renamed field breaks the contract and stops discovery.
                    bool fieldsShaped = RegionalFieldType(observation.emitterField,
                            typeof(UnityEngine.GameObject))
                        && RegionalFieldType(observation.idField, typeof(uint))
                        && RegionalFieldType(observation.startField, typeof(string))
                        && RegionalFieldType(observation.radiusField, typeof(float))
                        && RegionalFieldType(observation.capField, typeof(float))
                        && RegionalFieldType(observation.finiteField, typeof(bool))
                        && RegionalFieldType(observation.nextField, typeof(float))
                        && RegionalFieldType(observation.endField, typeof(float));
                    Check(fieldsShaped,
                        "REGIONAL AUDIO actual production voice reflection" +
                            " contract");
                    if (!fieldsShaped)
                    {
                        return false;
                    }
                    observation.emitter = observation.emitterField.GetValue(voiceObject)
                        as UnityEngine.GameObject;
                    observation.eventName = (string)observation.startField
                        .GetValue(voiceObject);
                    // Maps the voice's start event name to a fixed expected event ID. Any other
                    // name maps to 0, which fails verification below.
                    observation.expectedEvent = observation.eventName
                        == "Play_env_desert_wind_gust"
                        ? 363197352u
                        : observation.eventName == "Play_env_gooWaterfall_loop"
                            ? 3671383336u : 0u;
                    // The emitter must sit under the owner's transform, so only emitters that the
                    // regional component owns are queried.
                    bool verified = observation.emitter
                        && observation.emitter.transform.IsChildOf(
                            regionalAudioOwner.transform)
                        && observation.expectedEvent != 0u;
                    Check(verified,
                        "REGIONAL AUDIO actual emitter belongs to production owner" +
                            " and verified event contract");
                    if (!verified)
                    {
                        return false;
                    }
                    // The emitter is added to polishAssets at most once.
                    if (!polishAssets.Contains(observation.emitter))
                    {
                        polishAssets.Add(observation.emitter);
                    }
                    regionalObserved.Add(observation);
                }
            }
            // Passes only with one or two voices. The return value is the non-empty test that the
            // observer uses to decide whether to sample.
            Check(regionalObserved.Count > 0 && regionalObserved.Count <= 2,
                "REGIONAL AUDIO bounded actual owned voice inventory="
                + regionalObserved.Count);
            return regionalObserved.Count > 0;
        }

        private static void TrackRegionalId(
            RegionalVoiceObservation voice, uint id)
        {
            // Zero is never stored, and an ID already in the set is ignored, so the set holds
            // distinct non-zero IDs only.
            if (id == 0u || voice.observedIds.Contains(id))
            {
                return;
            }
            // Keeps at most 128 distinct IDs per voice. Any new ID after that sets overflow
            // instead of growing the set.
            if (voice.observedIds.Count < 128)
            {
                voice.observedIds.Add(id);
            }
            else
            {
                voice.overflow = true;
            }
        }

        private static bool RegionalFieldType(
            System.Reflection.FieldInfo field, System.Type type)
        {
            // Requires an exact type match, so a field declared as a base type or interface fails
            // even when its value would fit.
            return field != null && field.FieldType == type;
        }
    }
}
