/*
 * Hooks the game's network scene change so that the scene named "pantheon_oathfall" loads through
 * the plugin instead of the stock path, and provides builders for parts of that scene once it is
 * loaded. OathfallRecovery adds an out-of-bounds trigger that returns characters to a point above
 * the layout entry. OathfallRegionalAudio runs throttled, client-side ambient emitters whose
 * volume for each listener follows distance. OathfallRootMouthGeometry replaces one carved root
 * mesh with a rebuilt mouth and hands the bookkeeping to OathfallRootMouthMetadata, which owns the
 * new mesh and answers cap and closure-UV queries. OathfallOwnedMaterial ties a material's
 * lifetime to its component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall {
    /// <summary>
    /// Only its static members are used: Install registers the detour and Dispose removes it, so
    /// the two should be paired.
    /// </summary>
    internal sealed class OathfallSceneLoader : NetworkManager {
        /// <summary>
        /// Kept so that Dispose can undo the detour; it is null while nothing is installed.
        /// </summary>
        private static Hook hook;
        internal static void Install() {
            // The non-public instance method is looked up by name through reflection; if it is not
            // found, Install throws before any hook exists.
            MethodInfo target = typeof(NetworkManagerSystem).GetMethod("ChangeSceneImplementation", BindingFlags.Instance | BindingFlags.NonPublic);
            if (target == null) throw new MissingMethodException("Native scene loading contract unavailable");
            hook = new Hook(target, (Func<Func<NetworkManagerSystem, string, IChangeSceneAsyncOperation>, NetworkManagerSystem, string, IChangeSceneAsyncOperation>)
                ((orig, manager, name) => {
                    // Every other scene name goes straight to the original implementation, so the
                    // detour changes nothing outside this one scene.
                    if (name != "pantheon_oathfall") return orig(manager, name);
                    // Dependencies are ensured before the operation is created, because the
                    // LoadOperation constructor starts the load immediately.
                    OathfallPlugin.EnsureNativeDependencies();
                    return new LoadOperation();
                }));
        }
        /// <summary>
        /// Checks the field and then clears it, so it can be called when nothing is installed or
        /// called more than once.
        /// </summary>
        internal static void Dispose() {
            if (hook != null) hook.Dispose();
            hook = null;
        }
        /// <summary>
        /// Implements the engine's async scene operation: the caller polls isDone and may hold
        /// activation back through allowSceneActivation.
        /// </summary>
        private sealed class LoadOperation : IChangeSceneAsyncOperation {
            private bool complete = false;
            private bool activation = true;
            public LoadOperation()
            {
                // BeginLoad receives a getter rather than the current value, so the loader sees
                // later changes to allowSceneActivation, plus a callback that marks the load
                // finished.
                OathfallPlugin.BeginLoad(() => activation, () => complete = true);
            }
            public bool isDone {
                get {
                    // True only once the load has completed and activation is allowed; while
                    // activation is held false it stays false even after completion.
                    return complete && activation;
                }
            }
            public bool allowSceneActivation
            {
                get {
                    return activation;
                }
                set {
                    activation = value;
                }
            }
        }
    }

    public static class OathfallRecovery {
        /// <summary>
        /// Requires a valid, loaded scene because both created objects are moved into it; the zone
        /// is returned so the caller can keep it.
        /// </summary>
        public static RoR2.MapZone Build(UnityEngine.SceneManagement.Scene scene) {
            if (!scene.IsValid() || !scene.isLoaded) throw new ArgumentException("Loaded owned scene required");
            UnityEngine.GameObject reset = new UnityEngine.GameObject("OathfallSafeReturn");
            SceneManager.MoveGameObjectToScene(reset, scene);
            // The return point sits 3 units above the layout entry; its identity rotation matters
            // because the zone uses the exact position and rotation.
            reset.transform.position = OathfallLayout.Entry + Vector3.up * 3f;
            reset.transform.rotation = Quaternion.identity;
            UnityEngine.GameObject root = new UnityEngine.GameObject("OathfallPlayableBounds");
            // The bounds object stays inactive while its collider and zone are configured, so the
            // components' Awake and OnEnable only run at the final activation, with every field
            // already set.
            root.SetActive(false);
            SceneManager.MoveGameObjectToScene(root, scene);
            root.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
            root.transform.position = new Vector3(0f, 110f, 0f);
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // Centred at y 110 with size 660×320×680, the box spans x −330..330, y −50..270 and z
            // −340..340.
            collider.size = new Vector3(660f, 320f, 680f);
            RoR2.MapZone zone = root.AddComponent<RoR2.MapZone>();
            // The zone fires on leaving the trigger and treats that as out of bounds, sending the
            // character to the return transform set next.
            zone.triggerType = RoR2.MapZone.TriggerType.TriggerExit;
            zone.zoneType = RoR2.MapZone.ZoneType.OutOfBounds;
            zone.explicitDestination = reset.transform;
            zone.useExactExplicitPositionAndRotation = true;
            zone.destinationIdealRadius = 2f;
            root.SetActive(true);
            return zone;
        }
    }

    internal sealed class OathfallRegionalAudio : MonoBehaviour {
        /// <summary>
        /// Holds at most the two emitters that Create adds; each entry tracks its own playing ID
        /// and timers.
        /// </summary>
        private readonly List<Voice> voices = new List<Voice>(2);
        /// <summary>
        /// Parallel arrays refilled each tick with up to four world listeners and their native IDs;
        /// a fifth listener disables the component.
        /// </summary>
        private readonly ulong[] ids = new ulong[4];
        private readonly AkAudioListener[] listeners = new AkAudioListener[4];
        private AkAuxSendArray emptyAux;
        /// <summary>
        /// Unscaled time of the next allowed tick; Update does the work at most every 0.5 s.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Once set, Update does nothing more for the rest of this component's lifetime.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Returns an existing component if one is present, even on a non-client. Otherwise it
        /// creates one only on an active client whose active scene holds the geometry, and returns
        /// null in any other case. If Create throws, the half-built component is destroyed and the
        /// exception rethrown.
        /// </summary>
        internal static OathfallRegionalAudio Build(UnityEngine.GameObject geometry) {
            if (!geometry) throw new ArgumentNullException("geometry");
            OathfallRegionalAudio owner = geometry.GetComponent<OathfallRegionalAudio>();
            if (owner) return owner;
            if (!NetworkClient.active || SceneManager.GetActiveScene() != geometry.scene) return null;
            owner = geometry.AddComponent<OathfallRegionalAudio>();
            try {
                owner.Create(geometry);
                return owner;
            } catch {
                Destroy(owner);
                throw;
            }
        }

        private void Create(UnityEngine.GameObject geometry) {
            FullscaleDraft.DraftZone[] zones = FullscaleDraft.OathfallDraftTerrain.Zones;
            if (zones.Length != 0) {
                int high = 0;
                // Picks the zone whose navigation anchor is highest; the strict comparison keeps
                // the earliest zone on ties.
                for (int index = 1; index < zones.Length; index++) if (zones[index].navigationAnchor.y > zones[high].navigationAnchor.y) high = index;
                // Wind is a finite voice with radius 24 and volume cap 0.035, placed 2 units above
                // that anchor.
                Add("OathfallOwnedHighCourtWind", zones[high].navigationAnchor + Vector3.up * 2f, "Play_env_desert_wind_gust", null, 24f, 0.035f, true);
            }
            Transform basin = geometry.transform.Find("OathfallLivingRegions/Still-basin-seeps");
            MeshFilter filter = basin ? basin.GetComponent<MeshFilter>() : null;
            // Water is placed only when the basin mesh exists with at least 60 vertices. It uses
            // the first vertex moved to world space and lifted 0.15, and unlike wind it has a stop
            // event.
            if (filter && filter.sharedMesh && filter.sharedMesh.vertexCount >= 60) {
                Vector3[] points = filter.sharedMesh.vertices;
                Add("OathfallOwnedBasinWater", basin.TransformPoint(points[0]) + Vector3.up * 0.15f, "Play_env_gooWaterfall_loop", "Stop_env_gooWaterfall_loop", 14f, 0.055f, false);
            }
        }

        private void Add(string name, Vector3 point, string start, string stop, float radius, float cap, bool finite) {
            UnityEngine.GameObject emitter = new UnityEngine.GameObject(name);
            // The emitter is inactive while AkGameObj is added and configured, so the component is
            // enabled with environment awareness already off and the 0.16 scaling factor set.
            emitter.SetActive(false);
            emitter.transform.SetParent(transform, false);
            emitter.transform.position = point;
            AkGameObj native = emitter.AddComponent<AkGameObj>();
            native.isEnvironmentAware = false;
            native.ScalingFactor = 0.16f;
            emitter.SetActive(true);
            // Finite voices wait 12 s before their first play; the others may start on the first
            // tick in range.
            voices.Add(new Voice { emitter = emitter, start = start, stop = stop, radius = radius, cap = cap, finite = finite, nextPlay = Time.unscaledTime + (finite ? 12 : 0) });
        }

        private void Update() {
            // Throttled to every 0.5 s of unscaled time. Any exception from Tick disables the
            // component for good, stops all voices and logs only the exception type.
            if (failed || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            try { Tick(); }
            catch (Exception exception) { failed = true; StopAll(); Debug.LogWarning("Oathfall regional audio disabled: " + exception.GetType().Name); }
        }

        private void Tick() {
            // Leaving client mode or switching the active scene away silences everything but keeps
            // ticking, so voices can resume later.
            if (!NetworkClient.active || SceneManager.GetActiveScene() != gameObject.scene) { StopAll(); return; }
            // If the sound engine isn't ready, voices are left as they are and the tick is retried
            // later.
            if (!AkSoundEngine.IsInitialized()) return;
            int count = 0;
            foreach (AkAudioListener listener in AkAudioListener.DefaultListeners.ListenerList) {
                if (!OathfallAudio.IsWorldListener(listener)) continue;
                // More than four world listeners cannot fit the fixed arrays, so the component
                // disables itself instead of routing only some of them.
                if (count == listeners.Length) { failed = true; StopAll(); return; }
                listeners[count] = listener;
                ids[count] = listener.GetAkGameObjectID();
                count++;
            }
            if (count == 0) { StopAll(); return; }
            if (emptyAux == null) emptyAux = new AkAuxSendArray();
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            // While the teleporter in this scene is charging, every ambient volume drops to 30%.
            bool charging = teleporter && teleporter.gameObject.scene == gameObject.scene && teleporter.isCharging;
            foreach (Voice voice in voices) {
                if (!voice.emitter) continue;
                // A finite voice that has played for its 11 s is stopped here; it cannot restart
                // until nextPlay, 38 s after it started.
                if (voice.finite && voice.id != 0 && Time.unscaledTime >= voice.endsAt) Stop(voice);
                float nearest = float.PositiveInfinity;
                for (int index = 0; index < count; index++) nearest = Mathf.Min(nearest, Vector3.Distance(voice.emitter.transform.position, listeners[index].transform.position));
                // A silent voice starts only inside its radius, while a playing one is kept until
                // 2 units beyond it, so a listener at the edge does not toggle it every tick.
                // Example: wind (radius 24) starts below 24 and stops at 26 or more.
                if (nearest >= voice.radius + (voice.id != 0 ? 2 : 0)) { Stop(voice); continue; }
                // Each tick re-routes the emitter to exactly the current listeners, reapplies its
                // scaling factor and clears aux sends. Any non-success result throws, and Update
                // then disables the component.
                Require(AkSoundEngine.SetListeners(voice.emitter, ids, (uint)count));
                Require(AkSoundEngine.SetScalingFactor(voice.emitter, 0.16f));
                Require(AkSoundEngine.SetGameObjectAuxSendValues(voice.emitter, emptyAux, 0u));
                float loudest = 0f;
                for (int index = 0; index < count; index++) {
                    Vector3 position = listeners[index].transform.position;
                    float distance = Vector3.Distance(voice.emitter.transform.position, position);
                    // Volume falls from the cap at 3 units to 0 at the radius along a smoothstep
                    // curve. Example: wind at 13.5 units gives t 0.5 and smoothstep 0.5, so volume
                    // is 0.0175, or 0.00525 while charging.
                    float volume = voice.cap * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, voice.radius, distance))) * (charging ? 0.3f : 1f);
                    // Listeners within 35 units of OathfallAudio's owned emission position get
                    // zero volume from this emitter.
                    if (OathfallAudio.OwnedEmitter && Vector3.Distance(position, OathfallAudio.EmissionPosition) < 35f) volume = 0f;
                    Require(AkSoundEngine.SetGameObjectOutputBusVolume(voice.emitter, listeners[index].gameObject, volume));
                    loudest = Mathf.Max(loudest, volume);
                }
                // If no listener would hear it, the voice is stopped rather than left playing
                // silently.
                if (loudest <= 0.0001f) { Stop(voice); continue; }
                // A zero ID from PostEvent counts as failure. Each finite play gets an 11 s end
                // time, and the next start is set 38 s from now, which leaves 27 s of silence.
                if (voice.id == 0 && Time.unscaledTime >= voice.nextPlay) {
                    voice.id = AkSoundEngine.PostEvent(voice.start, voice.emitter);
                    if (voice.id == 0) throw new InvalidOperationException("Invalid native playing ID");
                    if (voice.finite) { voice.endsAt = Time.unscaledTime + 11f; voice.nextPlay = Time.unscaledTime + 38f; }
                }
            }
        }

        /// <summary>
        /// Turns any native result other than success into an exception, which Update handles by
        /// disabling the component.
        /// </summary>
        private static void Require(AKRESULT result) { if (result != AKRESULT.AK_Success) throw new InvalidOperationException("Native audio routing failure"); }
        private static void Stop(Voice voice) {
            if (voice.id == 0) return;
            // The ID is cleared before any native call, so the voice is already marked idle even
            // if posting the stop event throws. The finally still stops the old ID with a 250 ms
            // transition.
            uint id = voice.id; voice.id = 0;
            // If the engine is not initialized, the ID is only forgotten.
            if (!AkSoundEngine.IsInitialized()) return;
            try { if (voice.emitter && voice.stop != null) AkSoundEngine.PostEvent(voice.stop, voice.emitter); }
            finally { AkSoundEngine.StopPlayingID(id, 250); }
        }
        private void StopAll() {
            // Each voice is stopped on its own, so one failure does not leave the rest playing.
            foreach (Voice voice in voices) try { Stop(voice); } catch (Exception exception) { Debug.LogWarning("Oathfall regional owned voice stop failed: " + exception.GetType().Name); }
        }
        private void OnDisable() { StopAll(); }
        /// <summary>
        /// Stopping runs first, and the finally releases the aux array and destroys the emitter
        /// objects even when stopping throws.
        /// </summary>
        private void OnDestroy() {
            try { StopAll(); }
            finally {
                if (emptyAux != null) { emptyAux.Dispose(); emptyAux = null; }
                foreach (Voice voice in voices) if (voice.emitter) Destroy(voice.emitter);
                voices.Clear();
            }
        }
        private sealed class Voice { internal UnityEngine.GameObject emitter; internal string start, stop; internal float radius, cap, nextPlay, endsAt; internal uint id; internal bool finite; }
    }
    /// <summary>
    /// Rebuilds the mouth of one carved root shell by replacing its flat front cap with a curved
    /// five-ring tube, checking exact vertex and index counts along the way.
    /// </summary>
    internal static class OathfallRootMouthGeometry {
        internal const string Revision = "east-entrance-five-ring-v1";
        internal const string Target = "east-lower-middle-carved-root-shell";
        /// <summary>
        /// Returns the expected vertex count for each known shell name and 0 for any other name.
        /// </summary>
        internal static int CanonicalVertexCount(string name) {
            switch (name) {
                case "west-lower-middle-carved-root-shell": return 2546;
                case Target: return 2774;
                case "west-middle-upper-carved-root-shell": return 1254;
                case "east-middle-upper-carved-root-shell": return 2470;
                case "west-stem-fork-carved-root-shell": return 1026;
                default: return 0;
            }
        }

        /// <summary>
        /// Requires exactly one MeshFilter named Target, not already carrying metadata, whose
        /// collider shares the same single-submesh mesh of 2774 vertices and 16632 indices (5544
        /// triangles). Any mismatch throws before anything is changed.
        /// </summary>
        internal static OathfallRootMouthMetadata Apply(UnityEngine.GameObject geometry) {
            if (!geometry) throw new ArgumentNullException("geometry");
            MeshFilter filter = null;
            foreach (MeshFilter candidate in geometry.GetComponentsInChildren<MeshFilter>(true)) if (candidate.name == Target) { if (filter) throw new InvalidOperationException("Duplicate mouth"); filter = candidate; }
            if (!filter || filter.GetComponent<OathfallRootMouthMetadata>()) throw new InvalidOperationException("Missing/already corrected mouth");
            MeshCollider collider = filter.GetComponent<MeshCollider>(); Mesh original = filter.sharedMesh;
            if (!original || !collider || collider.sharedMesh != original || original.subMeshCount != 1 || original.vertexCount != 2774) throw new InvalidOperationException("Canonical shared mesh contract");
            Vector3[] vertices = original.vertices; int[] triangles = original.triangles; if (triangles.Length != 16632) throw new InvalidOperationException("Canonical indices");
            FullscaleDraft.DraftRoute covered = null;
            foreach (FullscaleDraft.DraftRoute route in FullscaleDraft.OathfallDraftTerrain.TunnelPaths) if (route.id == "east-lower-middle-covered") covered = route;
            if (covered == null) throw new InvalidOperationException("Covered route missing");
            // The axis is the reversed horizontal direction of the covered route's first segment;
            // a vertical or zero-length segment normalizes to zero and the next check rejects it.
            Vector3 axis = -(covered.points[1] - covered.points[0]); axis.y = 0f; axis.Normalize();
            if (axis.sqrMagnitude < 0.9f) throw new InvalidOperationException("Mouth axis missing");
            List<Vector3> points = new List<Vector3>(vertices); List<int> wall = new List<int>(); List<int[]> front = new List<int[]>();
            // Triangles that use only vertices 0–37 form the flat front cap, and exactly 36 are
            // required; every other triangle is kept as wall. Vertices 0–18 and 19–37 are the
            // cap's two 19-vertex rims, and rings 0 and 4 reuse them.
            for (int index = 0; index < triangles.Length; index += 3) { int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2]; if (a < 38 && b < 38 && c < 38) front.Add(new[] { a, b, c }); else { wall.Add(a); wall.Add(b); wall.Add(c); } }
            if (front.Count != 36) throw new InvalidOperationException("Canonical cap");
            int[][] rings = new int[5][]; rings[0] = new int[19]; rings[4] = new int[19];
            for (int index = 0; index < 19; index++) { rings[0][index] = index; rings[4][index] = 19 + index; }
            // Rings 1–3 sit at angles π/4, π/2 and 3π/4. The blend (1−cos)/2 gives 0.146, 0.5 and
            // 0.854 between the rims, and sin pushes each ring out along the axis. Span is 0.42 of
            // the rim distance projected off the axis, clamped to 2–4.7, then scaled from 0.94 at
            // index 0 to 1.06 at index 18. Example: a projected distance of 10 at index 9 gives
            // span 4.2. This adds 57 vertices, for 2831 in all.
            for (int ring = 1; ring < 4; ring++) { rings[ring] = new int[19]; float angle = ring * Mathf.PI / 4f, blend = (1 - Mathf.Cos(angle)) * .5f; for (int index = 0; index < 19; index++) { float span = Mathf.Clamp(Vector3.ProjectOnPlane(vertices[index + 19] - vertices[index], axis).magnitude * .42f, 2f, 4.7f) * (1 + .12f * (index / 18f - .5f)); rings[ring][index] = points.Count; points.Add(Vector3.LerpUnclamped(vertices[index], vertices[index + 19], blend) + axis * (span * Mathf.Sin(angle))); } }
            List<int> transitions = new List<int>(); List<int> closure = new List<int>();
            // Each of the 4 bands × 18 segments becomes two triangles, 144 in all. Winding follows
            // the original cap triangle holding segment, segment+19 and segment+1: if segment+19
            // comes right after segment in it, the order is kept; otherwise it is flipped.
            for (int ring = 0; ring < 4; ring++) for (int segment = 0; segment < 18; segment++) { int[] source = null; foreach (int[] item in front) if (Has(item, segment) && Has(item, segment + 19) && Has(item, segment + 1)) { source = item; break; } if (source == null) throw new InvalidOperationException("Canonical diagonal"); int position = Array.IndexOf(source, segment); bool matches = source[(position + 1) % 3] == segment + 19; Add(transitions, rings[ring][segment], rings[ring + 1][segment], rings[ring][segment + 1], matches); Add(transitions, rings[ring][segment + 1], rings[ring + 1][segment], rings[ring + 1][segment + 1], matches); }
            // For rims 0 and 18, the side opening is closed with a three-triangle fan from ring 0
            // through rings 1–4, 6 triangles in all. Each fan is oriented to agree with the normal
            // of a wall triangle on that rim's seam (rim and rim+19).
            for (int side = 0; side < 2; side++) { int rim = side == 0 ? 0 : 18; Vector3 normal = Vector3.zero; for (int index = 0; index < wall.Count; index += 3) { int a = wall[index], b = wall[index + 1], c = wall[index + 2]; if (a == rim || b == rim || c == rim) if (a == rim + 19 || b == rim + 19 || c == rim + 19) { normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]); break; } } if (normal.sqrMagnitude < 1e-4f) throw new InvalidOperationException("Bottom seam missing"); for (int ring = 1; ring < 4; ring++) { int a = rings[0][rim], b = rings[ring][rim], c = rings[ring + 1][rim]; Add(closure, a, b, c, Vector3.Dot(Vector3.Cross(points[b] - points[a], points[c] - points[a]), normal) >= 0f); } }
            // The final index count is 16524 wall + 432 transition + 18 closure = 16974, which
            // Validate checks.
            List<int> final = new List<int>(wall); final.AddRange(transitions); final.AddRange(closure); Validate(points, final);
            Mesh replacement = null; OathfallRootMouthMetadata metadata = null;
            try {
                replacement = new Mesh { name = original.name + "-" + Revision }; replacement.vertices = points.ToArray(); replacement.triangles = final.ToArray(); replacement.RecalculateNormals(); replacement.RecalculateBounds();
                metadata = filter.gameObject.AddComponent<OathfallRootMouthMetadata>(); metadata.Initialize(original, replacement, vertices, final, transitions, closure, axis);
                collider.sharedMesh = null; collider.sharedMesh = replacement; filter.sharedMesh = replacement; Physics.SyncTransforms();
                return metadata;
            } catch {
                // On any failure the original mesh is put back on both components. Ownership is
                // released before the metadata is destroyed, so its OnDestroy leaves the
                // replacement alone, and the replacement is destroyed here instead.
                filter.sharedMesh = original; collider.sharedMesh = original;
                if (metadata) { metadata.ReleaseOwnership(); UnityEngine.Object.Destroy(metadata); }
                if (replacement) UnityEngine.Object.Destroy(replacement);
                throw;
            }
        }
        private static bool Has(int[] triangle, int vertex) { return triangle[0] == vertex || triangle[1] == vertex || triangle[2] == vertex; }
        /// <summary>
        /// Adds the triangle as a,b,c when forward, otherwise as a,c,b, which flips its winding.
        /// </summary>
        private static void Add(List<int> triangles, int a, int b, int c, bool forward) { triangles.Add(a); triangles.Add(forward ? b : c); triangles.Add(forward ? c : b); }
        private static void Validate(List<Vector3> points, List<int> triangles) {
            // Counts must match exactly: 2774+57 vertices and 16974 indices.
            if (points.Count != 2831 || triangles.Count != 16974) throw new InvalidOperationException("Mouth bounded allocation");
            foreach (Vector3 point in points) if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) || float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z)) throw new InvalidOperationException("Nonfinite mouth vertex");
            Dictionary<ulong, int> counts = new Dictionary<ulong, int>(), balance = new Dictionary<ulong, int>();
            for (int index = 0; index < triangles.Count; index += 3) {
                // Rejects near-zero-area triangles whose squared cross product is under 1e-10.
                if (Vector3.Cross(points[triangles[index + 1]] - points[triangles[index]], points[triangles[index + 2]] - points[triangles[index]]).sqrMagnitude < 1e-10f) throw new InvalidOperationException("Degenerate mouth");
                for (int offset = 0; offset < 3; offset++) {
                    int a = triangles[index + offset], b = triangles[index + ((offset + 1) % 3)];
                    // Packs the undirected edge into one key, with the smaller index in the high
                    // 32 bits and the larger in the low 32 bits.
                    ulong key = (ulong)(uint)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                    int count; counts.TryGetValue(key, out count); counts[key] = count + 1;
                    // Balance adds +1 when the edge runs low→high and −1 otherwise, so two faces
                    // that share it in opposite directions sum to zero.
                    balance.TryGetValue(key, out count); balance[key] = count + (a < b ? 1 : -1);
                }
            }
            // Every edge must be shared by exactly two triangles that traverse it in opposite
            // directions, which means a closed surface with consistent winding.
            foreach (KeyValuePair<ulong, int> edge in counts) if (edge.Value != 2 || balance[edge.Key] != 0) throw new InvalidOperationException("Open/nonmanifold mouth");
        }
    }
    /// <summary>
    /// Filled by Initialize during Apply; it owns the replacement mesh and destroys it along with
    /// itself unless ReleaseOwnership was called.
    /// </summary>
    internal sealed class OathfallRootMouthMetadata : MonoBehaviour {
        /// <summary>
        /// Start holds the 144 transition triangles, end holds the 36 triangles that lie wholly
        /// within vertices 2736–2773, and closures maps the 6 closure triangles to side 0 or 1.
        /// </summary>
        private readonly HashSet<string> start = new HashSet<string>();
        private readonly HashSet<string> end = new HashSet<string>();
        private readonly Dictionary<string, int> closures = new Dictionary<string, int>();
        /// <summary>
        /// For each side: the rim origin, the unit direction across the rim pair, and the axis
        /// direction orthogonal to it, all used for closure UVs.
        /// </summary>
        private readonly Vector3[] origins = new Vector3[2], across = new Vector3[2], along = new Vector3[2];
        private Mesh owned;
        /// <summary>
        /// These return fixed expected counts, not values read from the mesh.
        /// </summary>
        internal int OriginalVertexCount { get { return 2774; } }
        internal int StartCapTriangleCount { get { return 144; } }
        internal int EndCapTriangleCount { get { return 36; } }
        internal int ClosureTriangleCount { get { return 6; } }
        internal Mesh ReplacementMesh { get { return owned; } }
        internal Mesh OriginalMesh { get; private set; }
        /// <summary>
        /// Order-independent key made of the lowest, middle (sum minus lowest and highest) and
        /// highest index joined by colons, so any rotation or flip of a triangle matches. Example:
        /// (7,3,5) gives "3:5:7".
        /// </summary>
        private static string Key(int a, int b, int c) { int low = Math.Min(a, Math.Min(b, c)), high = Math.Max(a, Math.Max(b, c)); return low + ":" + (a + b + c - low - high) + ":" + high; }
        /// <summary>
        /// isEnd reports membership in the end set; the return value is true for either set.
        /// </summary>
        internal bool TryCap(int a, int b, int c, out bool isEnd) { string key = Key(a, b, c); isEnd = end.Contains(key); return isEnd || start.Contains(key); }
        /// <summary>
        /// Planar UV for closure triangles: the offset from the side's rim origin, projected on
        /// across and along, divided by 32. Example: 16 across and 8 along gives (0.5, 0.25).
        /// Non-closure triangles return false with a zero UV.
        /// </summary>
        internal bool TryClosureUV(int a, int b, int c, Vector3 local, out Vector2 uv) { int side; if (!closures.TryGetValue(Key(a, b, c), out side)) { uv = Vector2.zero; return false; } Vector3 position = local - origins[side]; uv = new Vector2(Vector3.Dot(position, across[side]), Vector3.Dot(position, along[side])) / 32f; return true; }
        internal void Initialize(Mesh source, Mesh mesh, Vector3[] original, List<int> triangles, List<int> front, List<int> closure, Vector3 axis) {
            owned = mesh; OriginalMesh = source;
            // The front parameter receives the transition triangles from Apply, so start describes
            // the new tube, not the old cap.
            for (int index = 0; index < front.Count; index += 3) start.Add(Key(front[index], front[index + 1], front[index + 2]));
            for (int index = 0; index < triangles.Count; index += 3) { int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2]; if (a >= 2736 && a < 2774 && b >= 2736 && b < 2774 && c >= 2736 && c < 2774) end.Add(Key(a, b, c)); }
            // Duplicate triangles would collapse in the sets and fall below these counts, so this
            // check rejects them as well.
            if (start.Count != 144 || end.Count != 36 || closure.Count != 18) throw new InvalidOperationException("Explicit cap metadata contract");
            for (int side = 0; side < 2; side++) {
                // Along is the axis with its across component removed; if the axis runs nearly
                // parallel to the rim pair it collapses, and the method throws.
                int rim = side == 0 ? 0 : 18; origins[side] = original[rim]; across[side] = (original[rim + 19] - original[rim]).normalized; along[side] = Vector3.ProjectOnPlane(axis, across[side]).normalized; if (along[side].sqrMagnitude < .9f) throw new InvalidOperationException("Closure UV frame");
                // Closure indices 0–8 belong to side 0 and 9–17 to side 1, matching the order in
                // which Apply added them.
                for (int offset = side * 9; offset < side * 9 + 9; offset += 3) closures.Add(Key(closure[offset], closure[offset + 1], closure[offset + 2]), side);
            }
        }
        internal void ReleaseOwnership() { owned = null; }
        private void OnDestroy() { if (owned) Destroy(owned); }
    }
    internal sealed class OathfallOwnedMaterial : MonoBehaviour {
        /// <summary>
        /// Destroyed together with this component.
        /// </summary>
        internal Material material;
        private void OnDestroy() { if (material) Destroy(material); }
    }
}
