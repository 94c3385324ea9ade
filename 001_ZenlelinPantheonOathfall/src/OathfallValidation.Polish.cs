using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall;

internal sealed partial class OathfallValidation : MonoBehaviour {
    void CaptureRegionalAudioBeforeUnload() {
        if (host) return;
        // The flag is set only when voices were observed and the owner still exists; the unload
        // check requires it before any native stop pass can be claimed.
        regionalFinalSnapshotCaptured = regionalObserved.Count > 0 && regionalAudioOwner;
        foreach (var observation in regionalObserved) {
            TrackRegionalId(observation, (uint)observation.idField.GetValue(observation.source)!);
            if (!observation.emitter || !global::AkSoundEngine.IsInitialized()) continue;
            // count goes in as the buffer capacity and comes back as the number of playing IDs,
            // which can exceed the buffer, so reads are clamped to the buffer length.
            uint count = (uint)regionalNativeIds.Length;
            var result =
                global::AkSoundEngine.GetPlayingIDsFromGameObject(
                    observation.emitter,
                    ref count,
                    regionalNativeIds);
            Check(
                result == global::AKRESULT.AK_Success,
                "REGIONAL AUDIO final exact owned-emitter native ID snapshot before unload");
            // A failed snapshot is already recorded by the check above; its IDs are not read.
            if (result != global::AKRESULT.AK_Success) continue;
            for (int i = 0;
                 i < (int)System.Math.Min(count, (uint)regionalNativeIds.Length);
                 i++) {
                var playingId = regionalNativeIds[i];
                var eventId =
                    global::AkSoundEngine.GetEventIDFromPlayingID(playingId);
                TrackRegionalId(observation, playingId);
                // This extra event ID is accepted only for the goo waterfall loop; every other
                // observation must map exactly to its expected event.
                var gooWaterfallFallback =
                    observation.eventName == "Play_env_gooWaterfall_loop"
                    && eventId == 2903418874u;
                // An event ID of 0 is accepted because the voice may end between the snapshot and
                // this lookup; the unload check at 74 uses the same 0 to mean "no longer playing".
                bool native =
                    eventId == observation.expectedEvent
                    || gooWaterfallFallback
                    || eventId == 0;
                Check(native, "REGIONAL AUDIO final owned playingID="
                    + playingId.ToString()
                    + " maps to expected event="
                    + observation.expectedEvent.ToString()
                    + " actualEvent=" + eventId.ToString()
                    + " audition=False");
            }
        }
    }
    System.Collections.IEnumerator CheckRegionalAudioUnloaded() {
        if (host) yield break;
        if (regionalObserved.Count == 0) {
            Write("REGIONAL AUDIO cleanup UNOBSERVED no discovered regional voices; no pass claim");
            yield break;
        }
        // This is a 2 s wall-clock window, measured with realtimeSinceStartup so time scale and
        // pauses do not stretch it.
        float until = Time.realtimeSinceStartup + 2f;
        bool objectsReleased = false, nativeReleased = false;
        int trackedIds = 0;
        foreach (var observation in regionalObserved) {
            trackedIds += observation.observedIds.Count;
        }
        do {
            // Both flags are recomputed on every frame. Before unload the engine may not be
            // running, so nativeReleased starts false, and the break below then depends on the
            // Unity objects alone.
            objectsReleased = !regionalAudioOwner;
            nativeReleased = global::AkSoundEngine.IsInitialized();
            foreach (var observation in regionalObserved) {
                objectsReleased &=
                    !observation.emitter
                    && (uint)observation.idField.GetValue(observation.source)! == 0;
                // An overflowed observation has incomplete ID tracking, so it can never count as
                // natively released.
                nativeReleased &= !observation.overflow;
                if (!global::AkSoundEngine.IsInitialized()) continue;
                foreach (uint playingId in observation.observedIds) {
                    nativeReleased &=
                        global::AkSoundEngine.GetEventIDFromPlayingID(
                            playingId) == 0;
                }
            }
            if ((objectsReleased
                 && (!global::AkSoundEngine.IsInitialized()
                     || nativeReleased))) break;
            yield return null;
        } while (Time.realtimeSinceStartup < until);
        Check(objectsReleased,
            "REGIONAL AUDIO exact retained owned Unity emitters/component and playing-ID bookkeeping released after unload audition=False");
        Check(regionalFinalSnapshotCaptured,
            "REGIONAL AUDIO cleanup includes final pre-unload ID snapshot, not only earlier listening window");
        // A native stop verdict is issued only with a running engine, at least one tracked ID and
        // a final snapshot; otherwise the result is logged as UNOBSERVED rather than passed.
        if (global::AkSoundEngine.IsInitialized()
            && trackedIds > 0
            && regionalFinalSnapshotCaptured) {
            Check(
                nativeReleased,
                "REGIONAL AUDIO exact observed owned native playing IDs no longer active after unload trackedIDs="
                    + trackedIds.ToString()
                    + " audition=False");
        } else {
            Write("REGIONAL AUDIO native stop coverage UNOBSERVED engineInitialized="
                + global::AkSoundEngine.IsInitialized().ToString()
                + " trackedIDs=" + trackedIds.ToString()
                + " finalSnapshot="
                + regionalFinalSnapshotCaptured.ToString()
                + " noNativeStopPass=True audition=False");
        }
        // Reset so the next level load starts with no stale observations, owner or snapshot flag.
        regionalObserved.Clear();
        regionalAudioOwner = null;
        regionalFinalSnapshotCaptured = false;
    }
    void BeginRegionalAudioClientLifecycle(bool noOutputDiagnostic = false) {
        var args = System.Environment.GetCommandLineArgs();
        // This runs only for a non-host full run launched with both command-line flags, and only
        // once while the started flag stays set.
        if (host || !full || regionalAudioLifecycleStarted
            || System.Array.IndexOf(args, "--pantheon-validate") < 0
            || System.Array.IndexOf(args, "--oathfall-client") < 0) return;
        regionalAudioLifecycleStarted = true;
        regionalAudioLifecycleRoutine =
            ObserveRegionalAudioCoverage(noOutputDiagnostic);
        regionalAudioLifecycleCoroutine = StartCoroutine(
            GuardRegionalAudioClientLifecycle());
    }
    /// <summary>
    /// Unity stops a coroutine at its first unhandled exception, and C# forbids yield return inside
    /// a try that has a catch, so each MoveNext runs in its own try and only the result is yielded;
    /// an observer exception becomes a failed check instead of silently ending the lifecycle.
    /// </summary>
    System.Collections.IEnumerator GuardRegionalAudioClientLifecycle() {
        try {
        // The coroutine sees our private type; the RoR2 runner must not cast,
        // name, or enumerate it directly, including on teardown.
        while (regionalAudioLifecycleRoutine is { } iterator) {
            bool next = false;
            Exception? failure = null;
            try { next = iterator.MoveNext(); }
            catch (Exception exception) { failure = exception; }
            if (failure is not null) {
                Check(false,
                    "REGIONAL AUDIO private lifecycle observer exception "
                        + failure.ToString());
                break;
            }
            if (!next) break;
            yield return iterator.Current;
        }
        } finally {
        var iterator = regionalAudioLifecycleRoutine;
        regionalAudioLifecycleRoutine = null;
        (iterator as IDisposable)?.Dispose();
        regionalAudioLifecycleCoroutine = null;
        }
    }
    // Out of the build: another version's regional-audio observer and unload check (ClientMarker,
    // fortress and corridor ambients, Rego, Gunsmith portal), which this plug-in lacks;
    // ObserveRegionalAudioCoverage and CheckRegionalAudioUnloaded cover this plug-in's voices.
#if OATHFALL_OTHER_REGIONAL_AUDIO
    System.Collections.IEnumerator ObserveRegionalAudioClientLifecycle(
        bool noOutputDiagnostic) {
        float started = Time.realtimeSinceStartup;
        bool pass = !noOutputDiagnostic;
        while (true) {
            // pass is sticky: once any condition is false it stays false for the rest of this run.
            pass = pass
                && regionalAudioLifecycleRoutine is { }
                && OathfallPlugin.ClientMarker == 
                    OathfallStateMarker.Tp
                && !WorldMarkerActive(OathfallPlugin.fortressAmbient);
            if (pass) {
                var head =
                    UnityEngine.GameObject.Find(OathfallPlugin.oracleHead);
                bool heavy = head
                    && head.transform.Find("Tongue") is { } tongue
                    && tongue.localScale.x > 2.8f;
                if (RegionalAudioReady()) {
                    BeginRegionalAudioClientLifecycle(noOutputDiagnostic);
                }
                foreach (var observation in regionalObserved) {
                    TrackRegionalId(observation,
                        (uint)observation.idField.GetValue(observation.source)!);
                    if (noOutputDiagnostic) {
                        pass &= (bool)(UnityEngine.Object)observation.emitter
                            && observation.registered;
                    }
                    // While heavy, every observation must be the throat event and the last Rego
                    // gain must be within .001 of .46.
                    if (heavy) {
                        pass &= observation.eventName == OathfallRegionalAudio.ThroatEvent
                            && LastRego(out var gain)
                            && Mathf.Abs(gain - .46f) <= .001f;
                        observation.heavy = true;
                    }
                }
                if (host && LastGunsmithTeleportEvents() != -1) {
                    pass &= LastGunsmithTeleportEvents() == 0;
                }
            }
            if (Time.realtimeSinceStartup - started > 180f
                || OathfallValidation.Instance != this || pass) {
                if (!pass && OathfallValidation.Instance == this) {
                    Check(false,
                        "REGIONAL AUDIO private client lifecycle observer reached host-control final absence or timed out without exact emitter, Rego, or Gunsmith Portal evidence");
                }
                yield break;
            }
            yield return null;
        }
    }
#endif
    void PrepareRegionalAudioClientExit(string phase) {
        if (host || !full || !regionalAudioLifecycleStarted
            || string.IsNullOrEmpty(phase)) return;
        // Phases match exactly or as a prefix followed by "|", so "full-tp-exit|2" qualifies but
        // "full-tp-exitX" does not.
        if (phase != "full-tp-exit"
            && !phase.StartsWith("full-tp-exit|",
                System.StringComparison.Ordinal)
            && phase != "full-newt-portal"
            && !phase.StartsWith("full-newt-portal|",
                System.StringComparison.Ordinal)) return;
        // Order matters: the observer is disposed first so it stops adding IDs while the final
        // snapshot is taken.
        DisposeRegionalAudioLifecycleObserver();
        CaptureRegionalAudioBeforeUnload();
    }
#if OATHFALL_OTHER_REGIONAL_AUDIO
    System.Collections.IEnumerator CheckRegionalAudioClientUnloaded() {
        if (host) yield break;
        // The level has up to 60 s of wall-clock time to drop both ambient markers and the
        // waterfall object.
        float absentUntil = Time.realtimeSinceStartup + 60f;
        bool absent = false;
        while (Time.realtimeSinceStartup < absentUntil) {
            absent = !WorldMarkerActive(OathfallPlugin.fortressAmbient)
                && !WorldMarkerActive(OathfallPlugin.corridorAmbient)
                && !UnityEngine.GameObject.Find(OathfallPlugin.gooWaterfallAudio);
            if (absent) break;
            yield return null;
        }
        Check(absent,
            "REGIONAL AUDIO client AK::Country_Fort and Play_env_gooWaterfall_loop released after autonomous TP exit");
    }
#endif
    /// <summary>
    /// Both fields are cleared before stopping, so the guard's finally then finds a null routine
    /// and does not dispose it a second time; the try/finally still disposes the iterator if
    /// StopCoroutine throws.
    /// </summary>
    void DisposeRegionalAudioLifecycleObserver() {
        var iterator = regionalAudioLifecycleRoutine;
        regionalAudioLifecycleRoutine = null;
        var coroutine = regionalAudioLifecycleCoroutine;
        regionalAudioLifecycleCoroutine = null;
        try { if (coroutine is not null) StopCoroutine(coroutine); }
        finally { (iterator as IDisposable)?.Dispose(); }
    }
    void AuditRootMouthGeometry(UnityEngine.GameObject geometry) {
        var carvers = geometry.GetComponentsInChildren<
            OathfallRootMouthMetadata>(true);
        Check(carvers.Length == 1,
            "ART mouth correction explicit single entrance expected=1 actual="
            + carvers.Length.ToString());
        if (carvers.Length != 1) return;
        var carver = carvers[0];
        var original = carver.OriginalMesh;
        var replacement = carver.ReplacementMesh;
        var collider = carver.GetComponent<MeshCollider>();
        Check(carver.name == "east-lower-middle-carved-root-shell"
              && original && replacement && original != replacement
              && collider && collider.sharedMesh == replacement,
            "ART mouth replacement exclusively owned and actual collider uses corrected mesh revision=east-entrance-five-ring-v1");
        if (!original || !replacement || !collider) return;
        var lifetime = geometry.GetComponent<FullscaleDraft.OathfallDraftLifetime>();
        // Each mesh has one cleanup owner: the original stays with DraftLifetime, the replacement
        // does not. The Contains check keeps repeated audits from listing the replacement twice.
        Check(lifetime
              && lifetime.meshes!.Contains(original)
              && !lifetime.meshes!.Contains(replacement),
            "ART mouth original retained by DraftLifetime replacement has separate cleanup owner");
        if (!polishAssets.Contains(replacement)) polishAssets.Add(replacement);

        var oldVertices = original.vertices;
        var vertices = replacement.vertices;
        var oldTriangles = original.triangles;
        var triangles = replacement.triangles;
        var renderMesh = carver.GetComponent<MeshFilter>().sharedMesh;
        // Render submesh 4 must match the replacement's index list corner for corner, so
        // renderTriangles[triangle] refers to the same corner below; the length check guards that
        // indexing.
        var renderTriangles = renderMesh.GetTriangles(4);
        var renderUV = renderMesh.uv;
        Check(renderTriangles.Length == triangles.Length,
            "ART mouth actual rendered UV corner correspondence");
        if (renderTriangles.Length != triangles.Length) return;
        // As triangles: 16632/3 = 5544 become 16974/3 = 5658, so the entrance adds 114 triangles
        // and 2831 - 2774 = 57 vertices.
        Check(oldVertices.Length == 2774 && vertices.Length == 2831
              && oldTriangles.Length == 16632 && triangles.Length == 16974,
            "ART mouth exact one entrance mesh allocation2774to2831vertices5544to5658triangles");
        if (oldVertices.Length != 2774 || vertices.Length != 2831) return;
        bool exact = true;
        // Vector3.Equals compares components exactly, unlike == which allows a small tolerance, so
        // any drift fails.
        for (int i = 0; i < oldVertices.Length; i++)
            exact &= oldVertices[i].Equals(vertices[i]);
        Check(exact,
            "ART mouth all2774 original vertices exact including opening19 outerjoin19 opposite end and body");
        List<int> retained = new();
        for (int i = 0; i < oldTriangles.Length; i += 3) {
            // The first 38 original vertices (19 opening plus 19 outer join) belong to the carved
            // entrance. Triangles made only of them are dropped, and all other triangles must stay
            // as the replacement's leading indices, in their original order.
            if (oldTriangles[i] >= 38 || oldTriangles[i + 1] >= 38
                || oldTriangles[i + 2] >= 38) {
                retained.Add(oldTriangles[i]);
                retained.Add(oldTriangles[i + 1]);
                retained.Add(oldTriangles[i + 2]);
            }
        }
        Check(triangles.Take(retained.Count).SequenceEqual(retained),
            "ART mouth all retained original body and opposite cap indices exact");
        int start = 0, closed = 0, actualClosed = 0;
        float minimum = float.MaxValue, density = float.MaxValue;
        bool actualPositive = true;
        var counts = new Dictionary<ulong, int>();
        var windings = new Dictionary<ulong, int>();
        for (int triangle = 0; triangle < triangles.Length; triangle += 3) {
            int a = triangles[triangle], b = triangles[triangle + 1],
                c = triangles[triangle + 2];
            if (carver.TryCap(a, b, c, out var endCap)) {
                if (endCap) ++closed; else ++start;
            }
            if (carver.TryClosureUV(a, b, c, vertices[a], out var planeA)) {
                ++actualClosed;
                // A single & makes both calls always run, so planeB and planeC are definitely
                // assigned before use.
                bool planeAvailable =
                    carver.TryClosureUV(a, b, c, vertices[b], out var planeB)
                    & carver.TryClosureUV(a, b, c, vertices[c], out var planeC);
                // This is the shoelace area in closure-plane UV; for example (0,0), (1,0), (0,1)
                // gives 0.5.
                float planeArea =
                    Mathf.Abs((planeB.x - planeA.x) * (planeC.y - planeA.y)
                              - (planeB.y - planeA.y) * (planeC.x - planeA.x)) * .5f;
                float worldArea = Vector3.Cross(
                    vertices[b] - vertices[a],
                    vertices[c] - vertices[a]).magnitude * .5f;
                minimum = Mathf.Min(minimum, planeArea);
                density = Mathf.Min(density, planeArea
                                            / Mathf.Max(worldArea, 1e-12f));
                actualPositive &= planeAvailable
                                  && !float.IsNaN(planeArea)
                                  && !float.IsInfinity(planeArea)
                                  && planeArea > 1e-9f
                                  && worldArea > 1e-6f;
                // Each rendered corner UV must lie within 1e-5 (squared 1e-10) of the
                // closure-plane UV for that corner.
                actualPositive &=
                    (renderUV[renderTriangles[triangle]] - planeA)
                        .sqrMagnitude < 1e-10f
                    && (renderUV[renderTriangles[triangle + 1]] - planeB)
                        .sqrMagnitude < 1e-10f
                    && (renderUV[renderTriangles[triangle + 2]] - planeC)
                        .sqrMagnitude < 1e-10f;
            }
            int[] edges = { a, b, c };
            for (int edge = 0; edge < 3; edge++) {
                int aa = edges[edge], bb = edges[(edge + 1) % 3];
                // This is an undirected edge key, with the smaller index in the high 32 bits;
                // (5,3) and (3,5) both give 3<<32 | 5.
                ulong key = ((ulong)(uint)Math.Min(aa, bb) << 32)
                            | (uint)Math.Max(aa, bb);
                counts.TryGetValue(key, out var count); counts[key] = count + 1;
                windings.TryGetValue(key, out var winding); windings[key] =
                    winding + (aa < bb ? 1 : -1);
            }
        }
        Check(start == 144 && closed == 36 && actualClosed == 6,
            "ART mouth explicit triangle membership start=" + start.ToString()
            + " end=" + closed.ToString()
            + " closure=" + actualClosed.ToString());
        Check(actualPositive && actualClosed == 6,
            "ART mouth six actual rendered lower closure UV match positive finite plane area min="
            + minimum.ToString()
            + " minDensity=" + density.ToString());
        // A count of 2 on every edge means each edge is shared by exactly two triangles
        // (watertight). A winding sum of 0 means those two triangles run the edge in opposite
        // directions (consistent orientation).
        Check(counts.All(e => e.Value == 2 && windings[e.Key] == 0),
            "ART mouth watertight consistently wound replacement and lower return seams");
        Write("ART mouth localized COLLIDER revision=east-entrance-five-ring-v1 nav identity/bake validated by caller; original route definitions alone are insufficient");
    }
    void AuditRootShoulders(UnityEngine.GameObject geometry) {
        var owners = geometry.GetComponentsInChildren<
            OathfallRootShouldersOwner>(true);
        Check(owners.Length == 1,
            "ART low root shoulders exactly one owned ridge replacement actual="
            + owners.Length.ToString());
        if (owners.Length != 1) return;
        var owner = owners[0];
        var original = owner.OriginalMesh;
        var replacement = owner.ReplacementMesh;
        var collider = owner.GetComponent<MeshCollider>();
        var filter = owner.GetComponent<MeshFilter>();
        Check(owner.name == "east-lower-middle-mineral-ridge" && original
              && replacement && original != replacement && collider
              && collider.sharedMesh == replacement,
            "ART low shoulders actual collider uses exclusively owned replacement revision=east-low-underside-shoulders-v1");
        if (!original || !replacement || !collider || !filter) return;
        var lifetime = geometry.GetComponent<FullscaleDraft.OathfallDraftLifetime>();
        Check(lifetime
                && lifetime.meshes!.Contains(original)
                && !lifetime.meshes!.Contains(replacement),
              "ART low shoulder source remains DraftLifetime owned replacement separate cleanup");
        if (!polishAssets.Contains(replacement)) polishAssets.Add(replacement);
        Check(OriginalColliderCount(geometry) == 62,
              "ART low shoulders retain62original collider objects plus separately audited arch footings");

        var oldVertices = original.vertices;
        var vertices = replacement.vertices;
        var oldNormals = original.normals;
        var normals = replacement.normals;
        // The shoulders add 1990 - 1648 = 342 vertices. The 11904 indices form 3968 triangles, and
        // the appended 2028 indices form 676 of them.
        Check(oldVertices.Length == 1648 && vertices.Length == 1990
              && replacement.subMeshCount == 2
              && replacement.triangles.Length == 11904,
              "ART low shoulder exact ridge1648to1990vertices3292to3968triangles2source materialslots");
        if (oldVertices.Length != 1648 || vertices.Length != 1990
            || normals.Length != 1990) return;
        bool exact = true;
        for (int i = 0; i < 1648; i++)
            exact &= oldVertices[i].Equals(vertices[i])
                     && oldNormals[i].Equals(normals[i]);
        var source0 = original.GetTriangles(0);
        var strip0 = replacement.GetTriangles(0);
        Check(exact && strip0.Take(source0.Length).SequenceEqual(source0)
              && replacement.GetTriangles(1).SequenceEqual(
                  original.GetTriangles(1)),
              "ART low shoulders all original ridge vertices/normals/submesh0prefix/submesh1indices unchanged");
        bool appended = strip0.Length == source0.Length + 2028;
        for (int index = 0; index < 342; index++)
            appended &= vertices[1648 + index]
                           .Equals(OathfallRootShoulders.BankVertices[index]);
        // Index comparison is skipped once the vertices already differ. Bank indices are local, so
        // each is offset by 1648.
        if (appended)
            for (int index = 0; index < 2028; index++)
                appended &= strip0[source0.Length + index]
                               == 1648 + OathfallRootShoulders.BankTriangles[index];
        Check(appended,
              "ART low shoulders actual appended342vertices676triangles match frozen authored banks");
        try {
            // ValidateAuthored reports problems by throwing, and the exception message becomes the
            // failure text.
            OathfallRootShoulders.ValidateAuthored();
            Check(true, "ART low shoulders authored closed manifold consistent winding finite nondegenerate faces");
        } catch (Exception exception) {
            Check(false, "ART low shoulders authored topology "
                + exception.Message);
        }
        AuditShoulderBuriedFloorContact(oldVertices, original.triangles, vertices,
                                        strip0, source0.Length);
        AuditShoulderRenderUV(filter.sharedMesh, vertices, strip0, source0.Length);
    }
    /// <summary>
    /// Points match only when their FloatBits values are identical, with no tolerance, which makes
    /// the key usable across separately indexed meshes.
    /// </summary>
    static string ShoulderPointKey(UnityEngine.Vector3 point) {
        return OathfallRootShoulders.FloatBits(point.x).ToString("X8")
               + OathfallRootShoulders.FloatBits(point.y).ToString("X8")
               + OathfallRootShoulders.FloatBits(point.z).ToString("X8");
    }
    static string ShoulderTriangleKey(UnityEngine.Vector3 first,
                                      UnityEngine.Vector3 second,
                                      UnityEngine.Vector3 third) {
        var keys = new[] {
            ShoulderPointKey(first), ShoulderPointKey(second), ShoulderPointKey(third)
        };
        // Sorting makes the key independent of corner order and winding, so a re-indexed render
        // triangle still matches. Duplicate authored triangles collapse in the set, which the 676
        // count catches.
        System.Array.Sort(keys, System.StringComparer.Ordinal);
        return string.Join("/", keys);
    }
    void AuditShoulderRenderUV(UnityEngine.Mesh render,
                               UnityEngine.Vector3[] source,
                               int[] indices,
                               int start) {
        if (!render) { Check(false, "ART shoulder actual render mesh missing"); return; }
        var authored = new HashSet<string>();
        for (int index = start; index < indices.Length; index += 3)
            authored.Add(ShoulderTriangleKey(source[indices[index]],
                                             source[indices[index + 1]],
                                             source[indices[index + 2]]));
        Check(authored.Count == 676,
              "ART low shoulder676unique authored render triangles expected");
        var actualVertices = render.vertices;
        var actualUV = render.uv;
        // If the UV and vertex arrays differ in length, no triangle is verified and the check
        // fails.
        bool finite = actualUV.Length == actualVertices.Length;
        float minimum = float.MaxValue;
        int verified = 0;
        if (finite) {
            for (int submesh = 0; submesh < render.subMeshCount; submesh++) {
                var rendered = render.GetTriangles(submesh);
                for (int index = 0; index < rendered.Length; index += 3) {
                    int first = rendered[index], second = rendered[index + 1],
                        third = rendered[index + 2];
                    // Remove lets each authored triangle be matched once; render triangles outside
                    // the authored set are ignored.
                    if (!authored.Remove(ShoulderTriangleKey(
                            actualVertices[first], actualVertices[second],
                            actualVertices[third]))) continue;
                    verified++;
                    var left = actualUV[second] - actualUV[first];
                    var right = actualUV[third] - actualUV[first];
                    float area = Mathf.Abs(left.x * right.y
                                           - left.y * right.x) * .5f;
                    finite &= OathfallRootShoulders.Finite(actualUV[first].x)
                              && OathfallRootShoulders.Finite(actualUV[first].y)
                              && OathfallRootShoulders.Finite(actualUV[second].x)
                              && OathfallRootShoulders.Finite(actualUV[second].y)
                              && OathfallRootShoulders.Finite(actualUV[third].x)
                              && OathfallRootShoulders.Finite(actualUV[third].y)
                              && area > 1e-12f;
                    minimum = Mathf.Min(minimum, area);
                }
            }
        }
        Check(verified == 676 && authored.Count == 0 && finite,
            "ART low shoulders ALL676actual rendered triangles have finite positive UV area matched="
            + verified.ToString() + " missing=" + authored.Count.ToString()
            + " minimum=" + minimum.ToString());
    }
    /// <summary>
    /// This is the 2D cross product in XZ: positive when p lies left of a→b, and equal to twice the
    /// triangle's signed area.
    /// </summary>
    static double ShoulderCross(ShoulderXZ a, ShoulderXZ b, ShoulderXZ p)
        => (b.x - a.x) * (p.z - a.z) - (b.z - a.z) * (p.x - a.x);
    /// <summary>
    /// This clips the triangle's XZ projection against the convex floor triangle one edge at a
    /// time. sign makes "inside" the non-negative side for either floor winding, and points on an
    /// edge count as inside.
    /// </summary>
    static List<ShoulderXZ> ShoulderClip(UnityEngine.Vector3[] triangle,
                                         UnityEngine.Vector3[] floor) {
        var polygon = new List<ShoulderXZ>();
        foreach (var p in triangle) polygon.Add(new ShoulderXZ(p.x, p.z));
        double sign = ShoulderCross(new ShoulderXZ(floor[0].x, floor[0].z),
                                    new ShoulderXZ(floor[1].x, floor[1].z),
                                    new ShoulderXZ(floor[2].x, floor[2].z)) >= 0
            ? 1 : -1;
        // Clipping stops once fewer than 3 points remain, meaning there is no area overlap.
        for (int edge = 0; edge < 3 && polygon.Count >= 3; edge++) {
            var a = new ShoulderXZ(floor[edge].x, floor[edge].z);
            var b = new ShoulderXZ(floor[(edge + 1) % 3].x, floor[(edge + 1) % 3].z);
            var clipped = new List<ShoulderXZ>();
            for (int index = 0; index < polygon.Count; index++) {
                var left = polygon[(index + polygon.Count - 1) % polygon.Count];
                var right = polygon[index];
                double leftSide = sign * ShoulderCross(a, b, left);
                double rightSide = sign * ShoulderCross(a, b, right);
                if ((leftSide >= 0) != (rightSide >= 0)) {
                    // The two sides have opposite signs here, so the denominator is never zero and
                    // amount stays within 0..1.
                    double amount = leftSide / (leftSide - rightSide);
                    clipped.Add(new ShoulderXZ(
                        left.x + (right.x - left.x) * amount,
                        left.z + (right.z - left.z) * amount));
                }
                if (rightSide >= 0) clipped.Add(right);
            }
            polygon = clipped;
        }
        return polygon;
    }
    /// <summary>
    /// This solves barycentric u, v in XZ by Cramer's rule and interpolates Y. For example, with t
    /// = (0,0,0), (1,2,0), (0,4,1) and p = (0.5, 0.5): det = 1, u = v = 0.5, height = 0.5·2 + 0.5·4
    /// = 3.
    /// </summary>
    static double ShoulderPlaneHeight(UnityEngine.Vector3[] t, ShoulderXZ p) {
        double ax = t[1].x - (double)t[0].x, az = t[1].z - (double)t[0].z;
        double bx = t[2].x - (double)t[0].x, bz = t[2].z - (double)t[0].z;
        double px = p.x - t[0].x, pz = p.z - t[0].z;
        double det = ax * bz - az * bx;
        double u = (px * bz - pz * bx) / det, v = (ax * pz - az * px) / det;
        return t[0].y + u * (t[1].y - (double)t[0].y) + v * (t[2].y - (double)t[0].y);
    }
    void AuditShoulderBuriedFloorContact(UnityEngine.Vector3[] original,
                                         int[] originalTriangles,
                                         UnityEngine.Vector3[] vertices,
                                         int[] triangles, int start) {
        var floors = new List<UnityEngine.Vector3[]>();
        for (int i = 0; i < originalTriangles.Length; i += 3) {
            int a = originalTriangles[i], b = originalTriangles[i + 1],
                c = originalTriangles[i + 2];
            // Only triangles whose three indices all have index % 8 in 0..2 count as floor; 16,
            // 17, 18 qualifies, 16, 17, 19 does not.
            if (a % 8 <= 2 && b % 8 <= 2 && c % 8 <= 2)
                floors.Add(new[] { original[a], original[b], original[c] });
        }
        double maximum = double.NegativeInfinity;
        int overlaps = 0, tested = 0;
        for (int i = start; i < triangles.Length; i += 3) {
            tested++;
            var t = new[] { vertices[triangles[i]], vertices[triangles[i + 1]],
                            vertices[triangles[i + 2]] };
            var u = new ShoulderXZ(t[0].x, t[0].z);
            var v = new ShoulderXZ(t[1].x, t[1].z);
            var w = new ShoulderXZ(t[2].x, t[2].z);
            // Nearly vertical shoulder triangles have no XZ area to compare, and their plane
            // height would divide by a near-zero det.
            if (Math.Abs(ShoulderCross(u, v, w)) < 2e-10) continue;
            float minimumX = t.Min(p => p.x), maximumX = t.Max(p => p.x);
            float minimumZ = t.Min(p => p.z), maximumZ = t.Max(p => p.z);
            foreach (var floor in floors) {
                // A bounding-box reject avoids clipping floor triangles that cannot overlap.
                if (floor.Max(p => p.x) < minimumX || floor.Min(p => p.x) > maximumX
                    || floor.Max(p => p.z) < minimumZ || floor.Min(p => p.z) > maximumZ)
                    continue;
                var overlap = ShoulderClip(t, floor);
                if (overlap.Count < 3) continue;
                double area = 0;
                for (int p = 0; p < overlap.Count; p++) {
                    var a = overlap[p];
                    var b = overlap[(p + 1) % overlap.Count];
                    // This is the shoelace sum, twice the signed area; slivers below 2e-10 are not
                    // counted as overlaps.
                    area += a.x * b.z - a.z * b.x;
                }
                if (Math.Abs(area) < 2e-10) continue;
                overlaps++;
                // The height difference of two planes is linear over the convex overlap, so its
                // maximum is reached at one of the overlap's vertices.
                foreach (var point in overlap)
                    maximum = Math.Max(maximum,
                        ShoulderPlaneHeight(t, point) - ShoulderPlaneHeight(floor, point));
            }
        }
        // overlaps > 0 keeps this from passing vacuously; with no overlaps, maximum stays at
        // -infinity and also fails the infinity test. The bound allows 0.05 mm of float noise
        // above the original floor.
        Check(floors.Count == 820 && tested == 676 && overlaps > 0
              && !double.IsNaN(maximum) && !double.IsInfinity(maximum)
              && maximum <= .00005,
              "ART low shoulder ALL676triangle floor overlaps buried below original surface floorTriangles="
              + floors.Count.ToString() + " overlapPairs=" + overlaps.ToString()
              + " maximumHeightDelta=" + maximum.ToString()
              + " floatNoiseTolerance=.00005m");
    }
}
