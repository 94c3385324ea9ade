/*
 * Runs in-game checks on the owned crystal ambience and the cliff transition art, writing each
 * result through Check and Write. CheckLocalAmbience is a coroutine that moves the real world
 * audio listeners near to and far from the emitter and reads back the audio state and the native
 * playing voice at each step. CheckExcludedAudioListeners and CheckNativeAudioVoice are re-run
 * after every step of that sequence. CaptureCliffTransitionViews finds a standing eye on each of
 * three source islands and captures a view toward a fixed target point. AuditCliffTransitions
 * compares every island's vertex color masks and material bindings with the expected values.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall;

internal sealed partial class OathfallValidation : MonoBehaviour
{
    /// <summary>
    /// Does not stop on a failed check. After a check that fails, it continues or ends early only
    /// where a yield break guards the state that the next step needs.
    /// </summary>
    IEnumerator CheckLocalAmbience()
    {
        // With no active client there is nothing to hear, so the only requirement is that no
        // emitter or voice was ever created.
        if (!NetworkClient.active)
        {
            Check(!OathfallAudio.OwnedEmitter && OathfallAudio.PlayingId == 0,
                "AUDIO dedicated server creates no ambient emitter/voice");
        }
        else
        {
            Check(OathfallAudio.OwnedEmitter && !OathfallAudio.Failed,
                "AUDIO client has one configured owned ambient emitter");
            if (OathfallAudio.OwnedEmitter)
            {
                // The presence check above has already reported a failure, so the range test ends
                // here; it needs a working emitter.
                if (OathfallAudio.Failed) yield break;
                List<AkAudioListener> selected = [];
                Dictionary<AkAudioListener, Vector3> excludedPositions = [];
                Dictionary<AkAudioListener, Quaternion> excludedRotations = [];
                // Polls once per frame for up to 8 real seconds until at least one default
                // listener counts as a world listener. Realtime is used so that changes to game
                // timescale do not shorten or lengthen the wait.
                float deadline = Time.realtimeSinceStartup + 8f;
                while (Time.realtimeSinceStartup < deadline)
                {
                    selected.Clear();
                    foreach (AkAudioListener listener in AkAudioListener.DefaultListeners.ListenerList)
                        if (OathfallAudio.IsWorldListener(listener)) selected.Add(listener);
                    if (selected.Count > 0) break;
                    yield return null;
                }
                int supportedCount = selected.Count;
                Check(supportedCount is >= 1 and <= 4,
                    "AUDIO range diagnostic uses actual supported native WORLD listener set count=" +
                    supportedCount + " soundEngineInitialized=" + AkSoundEngine.IsInitialized());
                // Fewer than one or more than four listeners has already failed the check above.
                // The rest of the test indexes pins and listeners by the same position, so it
                // stops here.
                if (supportedCount < 1) yield break;
                if (supportedCount > 4) yield break;
                // Takes a snapshot of the global default listener ids, in order, before any pin is
                // added. CheckExcludedAudioListeners later compares against it to show that the
                // test and the emitter left the association alone.
                ulong[] defaultIds = AkAudioListener.DefaultListeners.GetListenerIds();
                foreach (AkAudioListener listener in AkAudioListener.DefaultListeners.ListenerList)
                {
                    // Only active non-world listeners have their local pose recorded. Every later
                    // step requires them to stay exactly at that pose.
                    if (listener && listener.isActiveAndEnabled && !OathfallAudio.IsWorldListener(listener))
                    {
                        excludedPositions[listener] = listener.transform.localPosition;
                        excludedRotations[listener] = listener.transform.localRotation;
                        Write("AUDIO excluded non-world default listener UNMODIFIED name=" +
                            listener.name + " nativeId=" + listener.GetAkGameObjectID() +
                            " sceneCamera=" + (bool)listener.GetComponent<SceneCamera>());
                    }
                }
                HashSet<ulong> nativeIds = [];
                foreach (AkAudioListener listener in selected)
                {
                    // HashSet.Add returns false for a repeated id, so two listeners that share one
                    // native object fail here. The count comparison below then ends the test.
                    Check(nativeIds.Add(listener.GetAkGameObjectID()),
                        "AUDIO genuine default listener unique nativeId=" + listener.GetAkGameObjectID());
                    Write("AUDIO RANGE DIAGNOSTIC actual listener=" + listener.name +
                        " instance=" + listener.GetInstanceID() + " nativeListenerId=" +
                        listener.GetAkGameObjectID() + " realProductionUpdate=True notTraversalOrHeardProof=True");
                }
                if (nativeIds.Count != supportedCount) yield break;
                // Pins are collected as they are added so that the finally block can remove every
                // one, even if the coroutine is stopped partway through.
                List<OathfallAudioListenerDiagnostic> pins = [];
                Vector3 home = OathfallAudio.EmissionPosition;
                try
                {
                    foreach (AkAudioListener actual in selected)
                    {
                        OathfallAudioListenerDiagnostic pin =
                            actual.gameObject.AddComponent<OathfallAudioListenerDiagnostic>();
                        // Capture runs before the first point is set. The pin starts 2 m above the
                        // emission position, which puts the nearest-listener check below well
                        // under 5 m.
                        pin.Capture();
                        pin.point = home + Vector3.up * 2f;
                        pins.Add(pin);
                    }
                    // 1.6 real seconds leaves the emitter's own update time to respond to the
                    // moved listeners before its state is read.
                    yield return new WaitForSecondsRealtime(1.6f);
                    uint first = OathfallAudio.PlayingId;
                    // 0.12001 is the gain cap plus a small float margin. The check requires a gain
                    // in the range (0, 0.12] and a listener count equal to the world listener set.
                    Check(first != 0 && !OathfallAudio.Failed && OathfallAudio.ListenerCount == supportedCount &&
                        OathfallAudio.NearestListener < 5f &&
                        OathfallAudio.CappedGain > 0 &&
                        OathfallAudio.CappedGain <= 0.12001f,
                        "AUDIO real listener near starts native loop id=" + first +
                        " nearest=" + OathfallAudio.NearestListener + " gain=" +
                        OathfallAudio.CappedGain);
                    CheckExcludedAudioListeners(excludedPositions, excludedRotations, defaultIds);
                    CheckNativeAudioVoice(first, true);

                    // Makes each listener the only near one in turn, to show that any single
                    // listener keeps the voice alive. For example, with two listeners and
                    // nearIndex 0, listener 0 goes 2 m above home and listener 1 goes 60 m to the
                    // side.
                    for (int nearIndex = 0; nearIndex < supportedCount; nearIndex++)
                    {
                        for (int i = 0; i < supportedCount; i++)
                            pins[i].point = home + (i == nearIndex ? Vector3.up * 2f : Vector3.right * 60f);
                        yield return new WaitForSecondsRealtime(1.1f);
                        bool expectedState = true;
                        for (int i = 0; i < supportedCount; i++)
                        {
                            // Distance is read from the listener's real transform, not from the
                            // pin's point, so expectedState holds only if the pin actually moved
                            // the listener: under 5 m for the near one and at least 30 m for every
                            // other.
                            float actualDistance = Vector3.Distance(home, selected[i].transform.position);
                            expectedState &= i == nearIndex ? actualDistance < 5f :
                                actualDistance >= 30f;
                            Write("AUDIO listener gain case nearIndex=" + nearIndex +
                                " listenerId=" + selected[i].GetAkGameObjectID() +
                                " actualDistance=" + actualDistance + " expectedGain=" +
                                (i == nearIndex ? ".12" : "0"));
                        }
                        // The playing id must still equal first. Moving between listeners must
                        // keep the existing voice and not restart it.
                        Check(expectedState && !OathfallAudio.Failed && OathfallAudio.PlayingId == first && first != 0 &&
                            OathfallAudio.ListenerCount == supportedCount &&
                            OathfallAudio.CappedGain > 0 &&
                            OathfallAudio.CappedGain <= 0.12001f,
                            "AUDIO each genuine listener individually uses same unique voice and capped gain nearIndex=" + nearIndex);
                        CheckExcludedAudioListeners(excludedPositions, excludedRotations, defaultIds);
                        CheckNativeAudioVoice(first, true);
                    }

                    // With every listener 60 m away, nearest is at least 30 m, so the loop must
                    // stop: PlayingId 0, gain 0, and no native voice on the emitter.
                    foreach (OathfallAudioListenerDiagnostic pin in pins)
                        pin.point = home + Vector3.right * 60f;
                    yield return new WaitForSecondsRealtime(1.6f);
                    Check(!OathfallAudio.Failed && OathfallAudio.PlayingId == 0 &&
                        OathfallAudio.NearestListener >= 30f &&
                        OathfallAudio.CappedGain == 0,
                        "AUDIO real listener outside30m stops native loop nearest=" +
                        OathfallAudio.NearestListener);
                    CheckExcludedAudioListeners(excludedPositions, excludedRotations, defaultIds);
                    CheckNativeAudioVoice(0, false);

                    // All listeners come back to 2 m. The loop must start again with a new playing
                    // id that differs from first; reusing the old voice fails this.
                    foreach (OathfallAudioListenerDiagnostic pin in pins)
                        pin.point = home + Vector3.up * 2f;
                    yield return new WaitForSecondsRealtime(1.6f);
                    Check(!OathfallAudio.Failed && OathfallAudio.PlayingId != 0 &&
                        OathfallAudio.PlayingId != first && OathfallAudio.CappedGain <=
                        0.12001f,
                        "AUDIO real listener reentry creates fresh native loop id=" +
                        OathfallAudio.PlayingId);
                    CheckExcludedAudioListeners(excludedPositions, excludedRotations, defaultIds);
                    CheckNativeAudioVoice(OathfallAudio.PlayingId, true);
                }
                finally
                {
                    foreach (OathfallAudioListenerDiagnostic pin in pins)
                    {
                        // The check skips pins that were already destroyed along with their
                        // listener. Disabling before DestroyImmediate stops the pin from running
                        // again before it is removed.
                        if (pin)
                        {
                            pin.enabled = false;
                            DestroyImmediate(pin);
                        }
                    }
                    Write("AUDIO RANGE DIAGNOSTIC all " + supportedCount +
                        " actual listener local poses restored; no event posted by test");
                }
                // A short realtime pause after the pins are gone, before the coroutine ends.
                yield return new WaitForSecondsRealtime(0.7f);
            }
        }
    }

    /// <summary>
    /// Both dictionaries are filled together for the same listeners, so indexing rotations by a key
    /// from positions always finds an entry.
    /// </summary>
    void CheckExcludedAudioListeners(Dictionary<AkAudioListener, Vector3> positions,
        Dictionary<AkAudioListener, Quaternion> rotations, ulong[] defaultIds)
    {
        // SequenceEqual is order-sensitive. A reordered default listener list fails the check just
        // like an added or removed id.
        Check(defaultIds.SequenceEqual(AkAudioListener.DefaultListeners.GetListenerIds()),
            "AUDIO emitter does not change global native default listener associations");
        foreach (KeyValuePair<AkAudioListener, Vector3> expected in positions)
        {
            AkAudioListener listener = expected.Key;
            // Vector3 and Quaternion Equals compare components exactly, not with the == tolerance.
            // Any drift in pose therefore fails.
            Check(listener && !listener.GetComponent<OathfallAudioListenerDiagnostic>() &&
                listener.transform.localPosition.Equals(expected.Value) &&
                listener.transform.localRotation.Equals(rotations[listener]) &&
                !OathfallAudio.IsListenerRouted(listener.GetAkGameObjectID()),
                "AUDIO excluded music/non-world listener remains unpinned unmoved and unrouted name=" +
                (listener ? listener.name : "destroyed"));
        }
    }

    void CheckNativeAudioVoice(uint expected, bool active)
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets. Requiring a valid scene
        // keeps only instances placed in a loaded scene before the name match.
        AkGameObj[] emitters = Resources.FindObjectsOfTypeAll<AkGameObj>()
            .Where(o => o && o.gameObject.scene.IsValid() &&
                o.name == "OathfallOwnedLocalCrystalAudio")
            .ToArray();
        Check(emitters.Length == 1,
            "AUDIO native voice query has exactly one owned emitter count=" + emitters.Length);
        // Without exactly one emitter, the native query below has no defined object to ask.
        if (emitters.Length != 1) return;
        uint[] ids = new uint[8];
        // count goes in as the buffer capacity, 8, and the native call replaces it with the number
        // of playing ids found.
        uint count = (uint)ids.Length;
        AKRESULT resolved = AkSoundEngine.GetPlayingIDsFromGameObject(
            emitters[0].gameObject, ref count, ids);
        // The event id is looked up only for a nonzero playing id.
        uint queriedEvent =
            expected == 0 ? 0 : AkSoundEngine.GetEventIDFromPlayingID(expected);
        // When active, the query must succeed with exactly one playing id equal to expected, whose
        // event id equals the fixed constant. When inactive, the emitter must report zero playing
        // ids and the caller must expect 0.
        bool bound = resolved == AKRESULT.AK_Success && (active ?
            expected != 0 && count == 1 && ids[0] == expected &&
            queriedEvent == 3080548713u :
            count == 0 && expected == 0);
        Check(bound, "AUDIO actual native active-voice query activeExpected=" + active +
            " result=" + resolved + " playingCount=" + count + " expectedPlayingId=" +
            expected + " queriedEventId=" + queriedEvent + " initialized=" +
            AkSoundEngine.IsInitialized() + " notJustQueuedPostEvent=True");
    }

    IEnumerator CheckLocalAmbienceUnloaded()
    {
        // Waits one frame so that the deferred end-of-frame destruction from the unload has taken
        // effect before anything is counted.
        yield return null;
        Check(!OathfallAudio.OwnedEmitter && OathfallAudio.PlayingId == 0 &&
            !OathfallCrystalAmbience.Current,
            "AUDIO scene unload releases owned emitter/component/voice");
        int retained = 0;
        // Uses the same scene and name filter as CheckNativeAudioVoice, so any surviving emitter
        // instance is counted.
        foreach (AkGameObj o in Resources.FindObjectsOfTypeAll<AkGameObj>())
            if (o && o.gameObject.scene.IsValid() &&
                o.name == "OathfallOwnedLocalCrystalAudio") retained++;
        Check(retained == 0, "AUDIO scene unload leaves no owned native emitter count=" + retained);
    }

    /// <summary>
    /// A view is captured only when a SceneCamera camera and the owned geometry both exist.
    /// Otherwise one UNSUPPORTED line is logged and nothing is captured.
    /// </summary>
    void CaptureCliffTransitionViews(Camera native, string name)
    {
        if (!native || !native.GetComponent<SceneCamera>() || !OathfallPlugin.Geometry)
        {
            Write("ART CLIFF VIEW UNSUPPORTED reason=no-genuine-native-camera-or-owned-geometry");
            return;
        }
        // sourceIds, targetIds, labels, standingPoints and canonicalTargetPoints are parallel
        // arrays. Index i describes one transition in all five.
        string[] sourceIds = ["west-rift-yard", "underroot-gallery", "stem-fork"];
        string[] targetIds = ["west-rib", "east-shard-flats", "outer-geode"];
        string[] labels = ["lower-west-to-middle", "lower-east-to-middle",
            "middle-to-upper-geode"];
        Vector3[] standingPoints =
        {
            new Vector3(-150f, 16f, -145f),
            new Vector3(125f, 12f, -140f),
            new Vector3(-95f, 58f, 120f)
        };
        Vector3[] canonicalTargetPoints =
        {
            new Vector3(-165f, 39.866f, -59.499f),
            new Vector3(132.397f, 47.023f, -78.641f),
            new Vector3(-114.604f, 84f, 171.927f)
        };
        int accepted = 0;
        for (int i = 0; i < standingPoints.Length; i++)
        {
            Transform sourceTransform = OathfallPlugin.Geometry.transform.Find(sourceIds[i]);
            // If the source child is missing, supportCollider is null. No hit can equal it, so
            // that view is reported as unsupported below.
            MeshCollider supportCollider = sourceTransform ?
                sourceTransform.GetComponent<MeshCollider>() : null;
            // Sample down from above the designed footprint onto the source island's
            // own collider, then place the standing eye 1.7m above that support.
            Vector3 skyOrigin = standingPoints[i] + Vector3.up * 30f;
            // The ray starts 30 m above and runs 60 m down, covering 30 m on either side of the
            // designed height. For example, y 16 scans from 46 down to -14. It keeps only hits on
            // the source island's collider with normal.y above .85, which means surfaces within
            // about 32° of flat. The nearest hit is the highest such surface.
            RaycastHit support = Physics.RaycastAll(skyOrigin, Vector3.down, 60f,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                .Where(hit => hit.collider && hit.collider == supportCollider &&
                    hit.normal.y > .85f)
                .OrderBy(hit => hit.distance)
                .FirstOrDefault();
            // FirstOrDefault on an empty set gives a default RaycastHit whose collider is null, so
            // this branch handles the case where no support was found.
            if (!support.collider)
            {
                Write("ART CLIFF VIEW UNSUPPORTED label=" + labels[i] +
                    " reason=no-canonical-source-ground-support source=" + sourceIds[i]);
                continue;
            }
            const float requestedEyeHeight = 1.7f;
            Vector3 storedEye = support.point + Vector3.up * requestedEyeHeight;
            // A 0.2 m sphere at the eye that touches world geometry means the eye is inside or
            // against a wall. The view is then skipped, and no other eye position is tried.
            if (Physics.CheckSphere(storedEye, 0.2f, RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                Write("ART CLIFF VIEW UNSUPPORTED label=" + labels[i] +
                    " reason=standing-eye-overlaps-world noAlternateFloatingPose=True eye=" +
                    storedEye);
                continue;
            }
            Vector3 stored = canonicalTargetPoints[i] - storedEye;
            // The extra .5 m lets the ray reach just past the target point, so a surface there can
            // still be hit. The result is only logged; an occluded view is still captured.
            bool occluded = Physics.Raycast(storedEye, stored.normalized,
                out RaycastHit worldHit, stored.magnitude + .5f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            Write("ART CLIFF VIEW label=" + labels[i] + " source=" + sourceIds[i] +
                " actualSupport=" + support.point + " normal=" + support.normal +
                " eye=" + storedEye + " targetIsland=" + targetIds[i] +
                " canonicalAim=" + canonicalTargetPoints[i] + " fov=58 distance=" +
                stored.magnitude + " firstWorldHit=" + (occluded ? worldHit.collider.name : "none") +
                " hitDistance=" + (occluded ? worldHit.distance : 0) + " targetFirst=" +
                (occluded && worldHit.collider.name == targetIds[i]) +
                " noVisibilityForcing=True nativeColorAcceptancePending=True");
            CaptureNativeVista(name + "-cliff-" + labels[i], native,
                storedEye, canonicalTargetPoints[i], 58f);
            // accepted counts captures that were taken, so the summary shows how many of the three
            // transitions had usable support.
            accepted++;
        }
        Write("ART CLIFF VIEW SUMMARY captures=" + accepted +
            " max=3 standingEyeHeight=1.7 canonicalSourceGround=True originalOcclusionRetained=True");
    }

    void AuditCliffTransitions(GameObject geometry)
    {
        OathfallCliffTransition transition = geometry.GetComponent<OathfallCliffTransition>();
        // The early return below only guards a missing component. A wrong island count is reported
        // and the audit carries on.
        Check(transition && transition.IslandCount == 8,
            "ART cliff transition owns exactly eight canonical island states");
        if (!transition) return;
        transition.CollectOwnedResources(polishAssets);
        HashSet<string> islandNames = new(transition.Islands.Select(island => island.id));
        // Finds every renderer, inactive ones included, that has any material the transition owns.
        // Exactly eight must match, each named after an island id.
        MeshRenderer[] ownedRenderers = geometry.GetComponentsInChildren<MeshRenderer>(true)
            .Where(renderer => renderer.sharedMaterials.Any(transition.Owns)).ToArray();
        Check(ownedRenderers.Length == 8 &&
            ownedRenderers.All(renderer => islandNames.Contains(renderer.name)),
            "ART weathering materials affect only the eight island renderers");

        Dictionary<Vector3, Color> groundCorners = [];
        int totalCorners = 0, painted = 0, clear = 0;
        foreach (OathfallCliffTransition.Island island in transition.Islands)
        {
            Transform child = geometry.transform.Find(island.id);
            MeshFilter filter = child ? child.GetComponent<MeshFilter>() : null;
            MeshCollider collider = child ? child.GetComponent<MeshCollider>() : null;
            MeshRenderer renderer = child ? child.GetComponent<MeshRenderer>() : null;
            // Slot 3 of the five material slots must hold the island's own material, and the
            // collider must still use the source mesh.
            Check(filter && collider && collider.sharedMesh == island.source && renderer &&
                renderer.sharedMaterials.Length == 5 &&
                renderer.sharedMaterials[3] == island.material,
                "ART cliff transition preserves canonical collider and five material slots " + island.id);
            Check(island.texture && island.texture.width == 128 && island.texture.height == 128 &&
                !island.texture.isReadable && island.material &&
                island.material.GetTexture("_GreenChannelTex") == island.texture &&
                island.material.GetTexture("_MainTex") ==
                    island.material.GetTexture("_BlueChannelTex") &&
                island.material.IsKeywordEnabled("SPLATMAP") &&
                island.material.IsKeywordEnabled("USE_VERTEX_COLORS") &&
                island.material.GetFloat("_Depth") == 1 &&
                Mathf.Abs(island.material.GetFloat("_GreenChannelBias") + .12f) < 1e-6f,
                "ART native cliff blend binds owned128 texture and borrowed cliff with verified soft depth " + island.id);
            if (filter && filter.sharedMesh)
            {
                // The masks are read from the mesh as it was before trimming, which is the one
                // holding the painted colors.
                Mesh mesh = OathfallGroundSeams.BeforeTrim(filter);
                Vector3[] vertices = mesh.vertices;
                Color[] colors = mesh.colors;
                // When the color count does not match the vertex count, the mask check for this
                // island fails.
                bool maskMatches = colors.Length == vertices.Length;
                bool lowerClear = true, groundMatches = true;
                int maskPainted = 0, maskClear = 0;
                if (maskMatches)
                {
                    // Walks the index list of submesh 3, so a vertex shared by several triangles
                    // is checked and counted once per reference. The painted and clear totals
                    // therefore count corners, not unique vertices.
                    foreach (int index in mesh.GetTriangles(3))
                    {
                        Color actual = colors[index];
                        // local actually holds a world-space point from TransformPoint. TryMask
                        // and GroundWeights are given that point.
                        Vector3 local = filter.transform.TransformPoint(vertices[index]);
                        // A valid corner has r + g = 1, g at most .16, b equal to 0 and a equal to
                        // 1. For example, (.9, .1, 0, 1) passes if TryMask gives the same color.
                        maskMatches &= transition.TryMask(island.id, local, out Color expected) &&
                            VisualFinite(actual.r) && VisualFinite(actual.g) && VisualFinite(actual.b) &&
                            VisualFinite(actual.a) && actual.r >= 0 && actual.r <= 1 &&
                            actual.g >= 0 && actual.g <= .160001f &&
                            Mathf.Abs(actual.r + actual.g - 1f) < .00001f &&
                            Mathf.Abs(actual.b) < .000001f && Mathf.Abs(actual.a - 1f) < .000001f &&
                            CliffColorDifference(actual, expected) < .000001f;
                        if (actual.g > .000001f) maskPainted++; else maskClear++;
                        // Corners more than 5 m below the island's center height must be exactly
                        // unpainted (green 0), which keeps the blend off the lower vertices.
                        if (local.y < island.centerHeight - 5f) lowerClear &= actual.g == 0f;
                    }
                }
                if (colors.Length == vertices.Length)
                {
                    foreach (int index in mesh.GetTriangles(0))
                    {
                        Vector3 local = filter.transform.TransformPoint(vertices[index]);
                        // Expected ground weights are cached by world position across all islands,
                        // so a point shared by two islands is computed once and compared against
                        // the same value.
                        if (!groundCorners.TryGetValue(local, out Color expected))
                        {
                            expected = OathfallSurfaceMapping.GroundWeights(local);
                            groundCorners.Add(local, expected);
                        }
                        groundMatches &= CliffColorDifference(colors[index], expected) < .000001f;
                        totalCorners++;
                    }
                }
                painted += maskPainted;
                clear += maskClear;
                // At least one painted and one clear corner are required, so both an empty mask
                // and a fully painted mask fail.
                Check(maskMatches && maskPainted > 0 && maskClear > 0 && lowerClear,
                    "ART actual cliff masks are finite, modest, broken and exclude lower vertices " +
                    island.id + " painted=" + maskPainted + " clear=" + maskClear);
                Check(groundMatches, "ART existing full island ground/route corner masks unchanged " + island.id);
                Write("ART CLIFF TRANSITION island=" + island.id + " boundaryEdges=" +
                    island.boundaryEdges + " actualPaintedCorners=" + maskPainted +
                    " actualClearCorners=" + maskClear + " vertexMaxGreen=" +
                    island.maxWeight + " approximateCapRGB=" + island.regionalCap +
                    " extraRenderers=0 submeshLayoutUnchanged=True nativeDrawCostNotMeasured=True");
            }
        }

        bool nonIslandParticipantsUnchanged = true;
        int sampledNonIslandCorners = 0;
        // Covers active mesh colliders that are not islands and not under either landmark
        // component. Their ground colors must still equal the ground weights.
        foreach (MeshCollider collider in geometry.GetComponentsInChildren<MeshCollider>())
        {
            if (islandNames.Contains(collider.name) || collider.GetComponentInParent<OathfallLivingLandmarks>() ||
                collider.GetComponentInParent<OathfallNativeLandmarkArt>())
                continue;
            MeshFilter filter = collider.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) continue;
            Mesh mesh = OathfallGroundSeams.BeforeTrim(filter);
            Vector3[] vertices = mesh.vertices;
            Color[] colors = mesh.colors;
            // A mesh with missing or mismatched colors counts as changed.
            if (colors.Length != vertices.Length) { nonIslandParticipantsUnchanged = false; continue; }
            // Samples about 64 vertices per mesh. For example, 1000 vertices gives stride 15 and
            // 67 samples (indices 0 to 990). Meshes under 128 vertices use stride 1 and are
            // checked in full.
            int stride = Mathf.Max(1, vertices.Length / 64);
            for (int i = 0; i < vertices.Length; i += stride)
            {
                nonIslandParticipantsUnchanged &= CliffColorDifference(colors[i],
                    OathfallSurfaceMapping.GroundWeights(filter.transform.TransformPoint(vertices[i]))) < .000001f;
                sampledNonIslandCorners++;
            }
        }
        // At least one sample is required, so geometry with no other participants does not pass
        // silently.
        Check(nonIslandParticipantsUnchanged && sampledNonIslandCorners > 0,
            "ART sampled non-island root/sprout/route color masks unchanged samples=" +
            sampledNonIslandCorners);
        Write("ART CLIFF TOTAL groundCornersCompared=" + totalCorners + " paintedCliffCorners=" +
            painted + " clearCliffCorners=" + clear + " ownedMaterials=8 " +
            "ownedTextures=8 textureBudget128Mipmapped~0.67MiB buildMilliseconds=" +
            transition.BuildMilliseconds + " buildOnly=True nativeAppearanceRequiresReview=True");
    }

    /// <summary>
    /// Sum of absolute RGBA differences. For example, (.9, .1, 0, 1) against (.88, .12, 0, 1) gives
    /// .02 + .02 = .04. Callers treat anything under .000001 as equal.
    /// </summary>
    static float CliffColorDifference(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) +
        Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a);
}
