using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// The harness core: the paired host/client driver that runs the checks of the other partial
    /// files, the PASS/FAIL log with its closing RESULT line, and the signal files the two peers
    /// exchange.
    /// </summary>
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        // Matches the body hull's foot clearance and the pad capsule radius the route checks use.
        private const float DetourSpacing = .75f;

        private bool host, full, lifecycleOnly, interactionsOnly, DetourProbeRequested;
        private ulong? requestedSeed;
        private int failures;
        private bool finished;
        private string output, signals;
        private CharacterBody player;
        private float DiagnosticDeadline;
        private int auditedArtRoot;
        private int padSequence, padNetworkTelemetryEvents;
        private bool padSetupReady, padLastPass;
        private UnderrootApproachProbe underrootApproach;
        private object activeSproutFacetComparison, activeUpperBankContactProbe, activeGraphicsStressProbe;
        private bool livingLifecycleStarted, newtBazaarObserveStarted, newtClientBusy, newtFixtureActive;
        private UserProfile newtFixtureProfile;
        private NetworkUser newtFixtureUser;
        private uint newtOriginalCoins, newtOriginalCollected;
        private OathfallRegionalAudio regionalAudioOwner;
        private bool regionalAudioWindowRunning, regionalAudioLifecycleStarted, regionalFinalSnapshotCaptured;
        private IEnumerator regionalAudioLifecycleRoutine;
        private Coroutine regionalAudioLifecycleCoroutine;

        private static bool Requested(string flag) => Environment.GetCommandLineArgs().Contains(flag);

        /// <summary>
        /// Attaches only for --pantheon-validate together with a peer role, --oathfall-host or
        /// --oathfall-client; an ordinary launch gets no harness.
        /// </summary>
        internal static void Attach(GameObject plugin)
        {
            if (!Requested("--pantheon-validate") || (!Requested("--oathfall-host") && !Requested("--oathfall-client"))) return;
            plugin.AddComponent<OathfallValidation>();
        }

        private void Awake()
        {
            host = Requested("--oathfall-host");
            full = Requested("--oathfall-full");
            lifecycleOnly = Requested("--oathfall-lifecycle-only");
            interactionsOnly = Requested("--oathfall-interactions-only");
            DetourProbeRequested = Requested("--oathfall-local-detour-probe");
            string seed = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--oathfall-seed=", StringComparison.Ordinal));
            // A seed that does not parse as an unsigned 64-bit number stops startup.
            if (seed != null) requestedSeed = ulong.Parse(seed.Substring("--oathfall-seed=".Length), CultureInfo.InvariantCulture);
            // A full run walks every route, pad and branch, so it gets an hour; other runs get
            // fifteen minutes.
            DiagnosticDeadline = Time.realtimeSinceStartup + (full ? 3600f : 900f);
            output = Path.Combine(Paths.BepInExRootPath, host ? "oathfall-host-validation.txt" : "oathfall-client-validation.txt");
            signals = Path.Combine(Paths.BepInExRootPath, "oathfall-signals");
            Directory.CreateDirectory(signals);
            // The host starts first and clears the signals of an earlier pair of runs; the client
            // only reads and adds.
            if (host) foreach (string stale in Directory.GetFiles(signals)) File.Delete(stale);
            File.WriteAllText(output, "Oathfall " + OathfallPlugin.Version + " native " + (host ? "host" : "client") + " validation full=" + full + "\n");
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            Cursor.lockState = CursorLockMode.None;
            StartCoroutine(Guarded());
            StartCoroutine(Timeout());
        }

        /// <summary>
        /// Each line carries a UTC timestamp and is appended at once, so a crash keeps every line
        /// written before it.
        /// </summary>
        private void Write(string value)
        {
            File.AppendAllText(output, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + value + "\n");
        }

        private void Check(bool pass, string value)
        {
            if (!pass) failures++;
            Write((pass ? "PASS " : "FAIL ") + value);
        }

        /// <summary>
        /// A signal is one file per key in the BepInEx folder both peers share. It is written to a
        /// temporary name and moved into place, so the other peer never reads half a value.
        /// </summary>
        private void Signal(string key, string value)
        {
            string path = Path.Combine(signals, key + ".txt");
            File.WriteAllText(path + ".tmp", value);
            File.Move(path + ".tmp", path, true);
        }

        /// <summary>
        /// Null while the key has not been signalled.
        /// </summary>
        private string ReadSignal(string key)
        {
            string path = Path.Combine(signals, key + ".txt");
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (IOException) { return null; }
        }

        private bool Has(string key) => File.Exists(Path.Combine(signals, key + ".txt"));

        /// <summary>
        /// Called by the plug-in while it builds the stage, before the scene is ready, so the
        /// snapshot gives the structural preflight views and audits. An exception here is a failed
        /// check, not a failed stage build.
        /// </summary>
        internal void CaptureTerrainPreview()
        {
            try { Snapshot("oathfall-preflight"); }
            catch (Exception exception) { Check(false, "ART preflight snapshot exception " + exception); }
        }

        /// <summary>
        /// Counts one failure and finishes when the run outlives its diagnostic deadline.
        /// </summary>
        private IEnumerator Timeout()
        {
            while (Time.realtimeSinceStartup < DiagnosticDeadline) yield return new WaitForSecondsRealtime(1f);
            if (!finished) { Check(false, "Validation timeout"); Finish(); }
        }

        /// <summary>
        /// Steps the scenario by hand, because C# forbids yield inside a try that has a catch. An
        /// exception counts as one failure and ends the run, and Finish always follows.
        /// </summary>
        private IEnumerator Guarded()
        {
            IEnumerator routine = Scenario();
            while (!finished)
            {
                bool next;
                try { next = routine.MoveNext(); }
                catch (Exception exception) { Check(false, "Validation exception " + exception); break; }
                if (!next) break;
                yield return routine.Current;
            }
            (routine as IDisposable)?.Dispose();
            Finish();
        }

        private IEnumerator Scenario()
        {
            float until = Time.realtimeSinceStartup + 300f;
            while ((SurvivorCatalog.survivorCount == 0 || !NetworkManagerSystem.singleton) && Time.realtimeSinceStartup < until) yield return null;
            Check(SurvivorCatalog.survivorCount > 0 && NetworkManagerSystem.singleton, "STARTUP native catalogs and network manager ready");
            if (SurvivorCatalog.survivorCount == 0 || !NetworkManagerSystem.singleton) yield break;
            yield return new WaitForSecondsRealtime(4f);
            // Profiles never save during validation, so fixture currency and progress stay in
            // memory.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) if (user.userProfile != null) user.userProfile.canSave = false;
            IEnumerator join = host ? HostSession() : ClientSession();
            while (join.MoveNext()) yield return join.Current;
            if (!Run.instance) yield break;
            until = Time.realtimeSinceStartup + 180f;
            while (!OathfallPlugin.SceneReady && Time.realtimeSinceStartup < until)
            {
                if (!host && Has("host-done")) break;
                yield return null;
            }
            Check(OathfallPlugin.SceneReady && SceneInfo.instance && SceneInfo.instance.sceneDef == OathfallPlugin.Scene,
                "STAGE Oathfall loaded as native first stage and ready error=" + (OathfallPlugin.LastBootstrapError ?? "none"));
            if (!OathfallPlugin.SceneReady) yield break;
            // The player is the client's own body; the host sees it as the one player-controlled
            // body of the run.
            until = Time.realtimeSinceStartup + 30f;
            while (!(player = PlayerBody()) && Time.realtimeSinceStartup < until) yield return null;
            Check(player, "STAGE native player body spawned");
            IEnumerator stage = StageEntryChecks();
            while (stage.MoveNext()) yield return stage.Current;
            IEnumerator role = host ? HostChecks() : ClientChecks();
            while (role.MoveNext()) yield return role.Current;
        }

        private CharacterBody PlayerBody()
        {
            if (!host) return LocalUserManager.readOnlyLocalUsersList.Select(u => u.cachedBody).FirstOrDefault(b => b);
            return NetworkUser.readOnlyInstancesList.Where(u => u && u.master).Select(u => u.master.GetBody()).FirstOrDefault(b => b);
        }

        /// <summary>
        /// The host is a dedicated listen server on port 7777 with no local player. It invites the
        /// client through a signal, waits for its authenticated user, then starts the run.
        /// </summary>
        private IEnumerator HostSession()
        {
            NetworkManagerSystem manager = NetworkManagerSystem.singleton;
            manager.networkPort = 7777;
            manager.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = true, maxPlayers = 4 });
            manager.maxConnections = 4;
            NetworkServer.dontListen = false;
            bool started = manager.StartServer(manager.connectionConfig, 4);
            float until = Time.realtimeSinceStartup + 60f;
            while (!NetworkServer.active && Time.realtimeSinceStartup < until) yield return null;
            Check(started && NetworkServer.active && !NetworkClient.active, "HOST native dedicated server started without a local client");
            if (!NetworkServer.active) yield break;
            Signal("host-started", System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            until = Time.realtimeSinceStartup + 120f;
            while ((!PreGameController.instance || !NetworkUser.readOnlyInstancesList.Any(u => u)) && Time.realtimeSinceStartup < until) yield return null;
            Check(PreGameController.instance && NetworkUser.readOnlyInstancesList.Any(u => u), "HOST authenticated remote client joined the lobby");
            if (!PreGameController.instance || !NetworkUser.readOnlyInstancesList.Any(u => u)) yield break;
            // Lets the client's survivor choice reach the lobby before the run starts.
            yield return new WaitForSecondsRealtime(2f);
            if (requestedSeed.HasValue)
            {
                PreGameController.instance.runSeed = requestedSeed.Value;
                Write("FIXTURE native run seed=" + requestedSeed.Value);
            }
            // StartRun is private, so it is reached through reflection; a missing method throws
            // and Guarded records it.
            typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
            until = Time.realtimeSinceStartup + 60f;
            while (!Run.instance && Time.realtimeSinceStartup < until) yield return null;
            Check(Run.instance, "HOST native run started");
        }

        /// <summary>
        /// The client waits for the host's invitation, joins it on the loopback address and picks
        /// Sjorn, the survivor the pad and Newt fixtures expect.
        /// </summary>
        private IEnumerator ClientSession()
        {
            float until = Time.realtimeSinceStartup + 120f;
            while (!Has("host-started") && !Has("host-done") && Time.realtimeSinceStartup < until) yield return null;
            Check(Has("host-started") && !Has("host-done"), "CLIENT host invitation received");
            if (!Has("host-started") || Has("host-done")) yield break;
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new AddressPortPair { address = "127.0.0.1", port = 7777 });
            until = Time.realtimeSinceStartup + 60f;
            while (NetworkUser.readOnlyLocalPlayersList.Count == 0 && Time.realtimeSinceStartup < until) yield return null;
            Check(NetworkUser.readOnlyLocalPlayersList.Count > 0, "CLIENT native local network user joined");
            if (NetworkUser.readOnlyLocalPlayersList.Count == 0) yield break;
            SurvivorDef sjorn = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "ZenlelinSjornBody");
            Check(sjorn, "CLIENT registered Sjorn survivor");
            if (sjorn) NetworkUser.readOnlyLocalPlayersList[0].SetSurvivorPreferenceClient(sjorn);
            until = Time.realtimeSinceStartup + 120f;
            while (!Run.instance && !Has("host-done") && Time.realtimeSinceStartup < until) yield return null;
            Check(Run.instance, "CLIENT native run replicated");
        }

        /// <summary>
        /// Structural, living, audio and art checks that both peers run once the stage is ready.
        /// </summary>
        private IEnumerator StageEntryChecks()
        {
            CheckLivingStage();
            AuditNativeFogOwnership();
            IEnumerator step = CheckLivingNewtRuntime();
            while (step.MoveNext()) yield return step.Current;
            step = CheckLivingMotion();
            while (step.MoveNext()) yield return step.Current;
            step = CheckLocalAmbience();
            while (step.MoveNext()) yield return step.Current;
            step = CheckNativeStageMusic("exploration");
            while (step.MoveNext()) yield return step.Current;
            Snapshot("oathfall-entry");
        }

        private IEnumerator HostChecks()
        {
            IEnumerator step = MeasureStagePresentation();
            while (step.MoveNext()) yield return step.Current;
            if (Environment.GetCommandLineArgs().Any(a => a.StartsWith("--oathfall-walk-batch", StringComparison.Ordinal)))
            {
                step = RunSerialWalkIsolation();
                while (step.MoveNext()) yield return step.Current;
                yield break;
            }
            step = NewtPurchaseFlowCheck();
            while (step.MoveNext()) yield return step.Current;
            if (!full)
            {
                Write("SCOPE structural stage entry only; full traversal, pads and teleporter lifecycle need --oathfall-full");
                yield break;
            }
            step = FullStageChecks();
            while (step.MoveNext()) yield return step.Current;
        }

        private IEnumerator ClientChecks()
        {
            if (full)
            {
                BeginLivingLifecycleObservation();
                BeginRegionalAudioClientLifecycle();
            }
            IEnumerator step = CaptureSettledLighting();
            while (step.MoveNext()) yield return step.Current;
            step = CaptureLightingReference("oathfall");
            while (step.MoveNext()) yield return step.Current;
            step = LightingSettledFlatComparison();
            while (step.MoveNext()) yield return step.Current;
            // The requested capture probes share one 22 s budget; each one runs only with its
            // own flag.
            float sharedDeadline = Mathf.Min(DiagnosticDeadline - 60f, Time.realtimeSinceStartup + 22f);
            foreach (IEnumerator probe in new[] { CaptureArtFrameProbe(sharedDeadline), CaptureDirectLightComparison(sharedDeadline),
                CaptureLightDirectionComparison(sharedDeadline), CaptureReflectionComparison(sharedDeadline),
                CaptureAmbientSHControlAfterContractSettles(sharedDeadline) })
                while (probe.MoveNext()) yield return probe.Current;
            // These three are held in fields, so Finish can dispose one that is still running and
            // its finally blocks restore what it changed.
            activeSproutFacetComparison = step = CaptureSproutFacetComparison(sharedDeadline);
            while (step.MoveNext()) yield return step.Current;
            DisposeSproutFacetComparison();
            activeUpperBankContactProbe = step = CaptureUpperBankContactProbe(sharedDeadline);
            while (step.MoveNext()) yield return step.Current;
            DisposeUpperBankContactProbe();
            activeGraphicsStressProbe = step = SettingsProbeRoutine(sharedDeadline);
            while (step.MoveNext()) yield return step.Current;
            DisposeGraphicsStressProbe();
            step = MeasureStagePresentation();
            while (step.MoveNext()) yield return step.Current;
            // The client serves the host's phases until the host leaves the stage or finishes.
            string served = null;
            while (!Has("host-exit") && !Has("host-done"))
            {
                string phase = ReadSignal("phase");
                if (phase != null && phase != served)
                {
                    served = phase;
                    if (phase == "boss") StartCoroutine(CheckNativeStageMusic("boss"));
                    else if (!HandleNewtClientPhase(phase)) HandleFullClientPhase(phase);
                }
                yield return null;
            }
            if (!Has("host-exit")) yield break;
            float until = Mathf.Min(DiagnosticDeadline - 20f, Time.realtimeSinceStartup + 120f);
            while (SceneManager.GetSceneByName(OathfallPlugin.SceneName).isLoaded && Time.realtimeSinceStartup < until) yield return null;
            bool left = !SceneManager.GetSceneByName(OathfallPlugin.SceneName).isLoaded;
            Check(left, "CLIENT native stage exit followed the host: " + ReadSignal("host-exit"));
            Signal("client-exit", left ? "PASS" : "FAIL");
            step = CloseRegionalAudioLifecycle();
            while (step.MoveNext()) yield return step.Current;
            step = CheckPolishUnloaded();
            while (step.MoveNext()) yield return step.Current;
            if (Requested("--oathfall-lighting-comparison"))
            {
                step = CaptureVanillaLightingReference();
                while (step.MoveNext()) yield return step.Current;
                step = CaptureLightingReference("vanilla");
                while (step.MoveNext()) yield return step.Current;
            }
        }

        /// <summary>
        /// Runs once: restores whatever a running probe changed, tells the client the host is done,
        /// and closes the log with the RESULT line before quitting.
        /// </summary>
        private void Finish()
        {
            if (finished) return;
            finished = true;
            try
            {
                DisposeSproutFacetComparison();
                DisposeUpperBankContactProbe();
                DisposeGraphicsStressProbe();
                DisposePadSnapshotRecorders();
                DisposeRegionalAudioLifecycleObserver();
                DisposeNewtFlowFixture();
            }
            catch (Exception exception) { Check(false, "Validation cleanup " + exception); }
            if (host) Signal("host-done", "failures=" + failures);
            File.AppendAllText(output, "RESULT " + (failures == 0 ? "PASS" : "FAIL") + " failures=" + failures + "\n");
            Application.Quit();
        }

        /// <summary>
        /// The polish audits of the stage's authored art, run once per geometry root from the
        /// surface-art audit.
        /// </summary>
        private void AuditPolishDetails(GameObject root)
        {
            AuditCliffTransitions(root);
            AuditRootMouthGeometry(root);
            AuditRootShoulders(root);
            AuditUpperRootShoulders(root);
            AuditWestRootForm(root);
            AuditWestRootBanks(root);
            AuditSecrets(root);
            AuditLowerLandmarkNativeStone();
            CheckRootStoneAlbedo();
        }

        /// <summary>
        /// The native close-up views of the same polish details, taken with the stage-entry
        /// snapshot.
        /// </summary>
        private void CapturePolishDetails(Camera native, string name)
        {
            CaptureCliffTransitionViews(native, name);
            CaptureRootShoulderViews(native, name);
            CaptureUpperRootShoulderViews(native, name);
            CaptureWestRootBankViews(native, name);
        }

        /// <summary>
        /// After the stage unloads, every generated asset the audits registered must be destroyed,
        /// the borrowed native plant assets must survive, and the owned ambience must be gone. One
        /// frame passes first, because Destroy takes effect at the end of the frame.
        /// </summary>
        private IEnumerator CheckPolishUnloaded()
        {
            yield return null;
            int retained = polishAssets.Count(asset => asset);
            Check(polishAssets.Count > 0 && retained == 0, "POLISH scene exit destroys every owned generated asset tracked=" + polishAssets.Count + " retained=" + retained);
            polishAssets.Clear();
            CheckNativeGroveBorrowedAfterUnload();
            IEnumerator ambience = CheckLocalAmbienceUnloaded();
            while (ambience.MoveNext()) yield return ambience.Current;
        }

        /// <summary>
        /// The render join may differ from the closed collision shoulder only where the Newt
        /// ascent tread covers it: the flat area it lost equals the area the join recorded as
        /// removed, and no overlap with the ascent remains.
        /// </summary>
        private static bool MatchesNewtJoinRender(GameObject root, MeshCollider collider, Mesh render)
        {
            OathfallNewtApproach approach = root.GetComponent<OathfallNewtApproach>();
            Transform ascent = root.transform.Find("OathfallNewtCrystalAscent");
            MeshFilter ascentFilter = ascent ? ascent.GetComponent<MeshFilter>() : null;
            if (!approach || !ascentFilter || !ascentFilter.sharedMesh || !render || collider.sharedMesh != approach.JoinOriginalCollision) return false;
            float lost = OathfallNewtJoinSurface.FlatArea(collider.sharedMesh) - OathfallNewtJoinSurface.FlatArea(render);
            return Mathf.Abs(lost - approach.JoinRemovedArea) < .001f && OathfallNewtJoinSurface.RemainingOverlap(render, ascentFilter.sharedMesh) < .001f;
        }

        /// <summary>
        /// An intersection source is a world triangle that two separate stage colliders both
        /// carry with the same winding, a doubled surface that fights for the same pixels and
        /// contacts. A collider's own repeated faces are counted once.
        /// </summary>
        private void AuditTerrainIntersectionSources(GameObject geometry)
        {
            var owners = new Dictionary<IntersectionFace, MeshCollider>();
            int faces = 0, doubled = 0;
            var examples = new List<string>();
            foreach (MeshCollider collider in geometry.GetComponentsInChildren<MeshCollider>())
            {
                if (!collider.enabled || collider.isTrigger || !collider.sharedMesh) continue;
                Vector3[] vertices = collider.sharedMesh.vertices;
                int[] triangles = collider.sharedMesh.triangles;
                Transform frame = collider.transform;
                var own = new HashSet<IntersectionFace>();
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    var face = new IntersectionFace(frame.TransformPoint(vertices[triangles[i]]),
                        frame.TransformPoint(vertices[triangles[i + 1]]), frame.TransformPoint(vertices[triangles[i + 2]]));
                    if (!own.Add(face)) continue;
                    faces++;
                    if (!owners.TryGetValue(face, out MeshCollider other)) continue;
                    doubled++;
                    if (examples.Count < 8) examples.Add(collider.name + "/" + other.name + "@" + i / 3);
                }
                foreach (IntersectionFace face in own) owners.TryAdd(face, collider);
            }
            Write("LIVING TERRAIN INTERSECTION SOURCES worldFaces=" + faces + " doubledAcrossColliders=" + doubled + " examples=[" + string.Join(",", examples) + "]");
            Check(doubled == 0, "LIVING stage colliders carry no exact doubled world triangle doubled=" + doubled);
        }

        /// <summary>
        /// Reads back one explicit frame of the local scene camera at its settled pose under the
        /// given grade. A dedicated host has no local camera and only logs that.
        /// </summary>
        private static void AnalyzeSettledOutput(OathfallValidation validation, string label)
        {
            CameraRigController rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r && r.localUserViewer != null && r.sceneCam);
            if (!rig) { validation.Write("LIGHTING SETTLED OUTPUT UNSUPPORTED label=" + label + " reason=no-local-scene-camera"); return; }
            validation.CaptureActualClientFrame("oathfall-settled-" + label.Replace('=', '-'), rig.sceneCam);
        }

        /// <summary>
        /// Reads the controls the frame is about to draw with. The stress row must show its five
        /// fixed values; the baseline row draws with whatever the preset holds. The view itself is
        /// taken by CaptureNativeVista afterwards.
        /// </summary>
        private bool InspectEffectiveGraphicsProbeSettings(Camera native, Transform pose, Vector3 eye, Vector3 aim, bool stress)
        {
            bool controls = !stress || (QualitySettings.shadows == ShadowQuality.Disable && QualitySettings.shadowDistance.Equals(20f) &&
                QualitySettings.lodBias.Equals(.6f) && QualitySettings.masterTextureLimit == 1 && QualitySettings.pixelLightCount == 1);
            bool camera = native && native.enabled && pose == native.transform;
            if (!controls || !camera)
                Write("SETTINGS FRAME effective controls differ frame=" + Time.frameCount + " stress=" + stress + " controls=" + controls + " camera=" + camera +
                    " shadows=" + QualitySettings.shadows + " shadowDistance=" + QualitySettings.shadowDistance + " lodBias=" + QualitySettings.lodBias +
                    " textureLimit=" + QualitySettings.masterTextureLimit + " pixelLights=" + QualitySettings.pixelLightCount + " eye=" + eye + " aim=" + aim);
            return controls && camera;
        }

        /// <summary>
        /// The flat candidate: the production facet normals applied to the owned sprout00 clone,
        /// after which every face's three corners carry that face's own unit normal.
        /// </summary>
        private void ApplyAndCheckDominantSproutFacets()
        {
            Transform sprout = OathfallPlugin.Geometry ? OathfallPlugin.Geometry.transform.Find("amber-sprout-00") : null;
            MeshFilter filter = sprout ? sprout.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter ? filter.sharedMesh : null;
            Check(mesh, "ART sprout facet candidate owned sprout00 mesh");
            if (!mesh) return;
            OathfallSproutFacetNormals.Apply(mesh, sprout.name);
            Vector3[] vertices = mesh.vertices, normals = mesh.normals;
            int[] indices = mesh.GetTriangles(2);
            bool flat = indices.Length == 126;
            for (int i = 0; i + 2 < indices.Length && flat; i += 3)
            {
                Vector3 face = Vector3.Cross(vertices[indices[i + 1]] - vertices[indices[i]], vertices[indices[i + 2]] - vertices[indices[i]]).normalized;
                for (int k = 0; k < 3; k++) flat &= (normals[indices[i + k]] - face).sqrMagnitude < 1e-10f;
            }
            Check(flat, "ART sprout facet candidate gives every face its own unit normal faces=" + indices.Length / 3);
        }

        /// <summary>
        /// The reported crystal is the first amber sprout, by name, whose drawn bounds reach into
        /// another stage collider; it is viewed from supported open ground as the other living
        /// views are.
        /// </summary>
        private bool TryResolveReportedCrystalView(out Vector3 eye, out Vector3 aim)
        {
            eye = aim = Vector3.zero;
            GameObject geometry = OathfallPlugin.Geometry;
            if (!geometry) return false;
            OathfallLivingLandmarks landmarks = geometry.GetComponentInChildren<OathfallLivingLandmarks>();
            foreach (MeshRenderer sprout in geometry.GetComponentsInChildren<MeshRenderer>()
                .Where(r => r.name.StartsWith("amber-sprout-", StringComparison.Ordinal)).OrderBy(r => r.name, StringComparer.Ordinal))
            {
                Bounds bounds = sprout.bounds;
                bool intersects = Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    .Any(c => c.transform.IsChildOf(geometry.transform) && !c.transform.IsChildOf(sprout.transform));
                if (intersects && TryLivingViewEye(geometry.transform, landmarks, bounds.center, false, out eye, out RaycastHit _))
                {
                    aim = bounds.center;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A downward probe of 0.8 m that accepts the first solid world hit only when it belongs
        /// to the stage's own geometry or pad bases; anything else under the probe is not
        /// pad-owned floor.
        /// </summary>
        private static bool TryPadOwnedCollider(Vector3 probe, CharacterBody body, out RaycastHit support)
        {
            support = default(RaycastHit);
            GameObject geometry = OathfallPlugin.Geometry;
            if (!geometry) return false;
            foreach (RaycastHit hit in Physics.RaycastAll(probe, Vector3.down, .8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (body && hit.collider.transform.IsChildOf(body.transform)) continue;
                if (!hit.collider.transform.IsChildOf(geometry.transform) && hit.collider.transform.root.name != "OathfallNativeJumpPads") return false;
                support = hit;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The foot stands on pad-owned floor: no more than 3 cm below it and 12 cm above it.
        /// </summary>
        private static bool IsOnPadOwnedCollider(Vector3 foot, CharacterBody body)
        {
            return TryPadOwnedCollider(foot + Vector3.up * .15f, body, out RaycastHit support) &&
                support.point.y <= foot.y + .03f && foot.y - support.point.y <= .12f;
        }

        /// <summary>
        /// Every solid collider of a natural interactable in the stage scene. These props are the
        /// only obstacles a walking fixture may detour around.
        /// </summary>
        private void CaptureTraversalInteractables()
        {
            traversalProps.Clear();
            int props = 0;
            foreach (PurchaseInteraction prop in FindObjectsOfType<PurchaseInteraction>())
            {
                if (!prop || prop.gameObject.scene.name != OathfallPlugin.SceneName) continue;
                props++;
                foreach (Collider collider in prop.GetComponentsInChildren<Collider>())
                    if (collider && !collider.isTrigger) traversalProps[collider] = prop;
            }
            Write("FULL TRAVERSAL INTERACTABLES naturalProps=" + props + " solidColliders=" + traversalProps.Count + " detourOnlyAroundThese=True");
        }

        /// <summary>
        /// With a requested seed the director places the same interactables again, so each
        /// original walking goal is tested once against them before any body walks. Only logged:
        /// the walk itself decides.
        /// </summary>
        private void TraversalReplayGoalPreflight()
        {
            HullDef human = HullDef.Find(HullClassification.Human);
            Vector3[][] routes = OathfallStageTerrain.WalkingRoutes;
            int goals = 0, occupied = 0;
            var examples = new List<string>();
            for (int route = 0; route < routes.Length; route++)
                for (int point = 0; point < routes[route].Length; point++)
                {
                    goals++;
                    Vector3 foot = routes[route][point];
                    Collider prop = Physics.OverlapCapsule(foot + Vector3.up * (human.radius + .07f), foot + Vector3.up * (human.height - human.radius + .07f),
                        human.radius, ~0, QueryTriggerInteraction.Ignore).FirstOrDefault(c => traversalProps.ContainsKey(c));
                    if (!prop) continue;
                    occupied++;
                    if (examples.Count < 16) examples.Add("route" + route + "/" + point + "=" + traversalProps[prop].name);
                }
            Write("FULL REPLAY GOAL PREFLIGHT seed=" + requestedSeed + " goals=" + goals + " occupiedByNaturalProps=" + occupied +
                " [" + string.Join(",", examples) + "] detourExpectedThere=True logOnly=True");
        }

        /// <summary>
        /// The planning hull of a walking body: its own capsule where it has one, else its
        /// navigation hull, with its motor's stable slope and step.
        /// </summary>
        private static DetourHull TraversalHull(CharacterBody body)
        {
            HullDef hull = HullDef.Find(body.hullClassification);
            CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
            Vector3 scale = body.transform.lossyScale;
            float radius = capsule ? capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) : hull.radius;
            float height = capsule ? Mathf.Max(capsule.height * Mathf.Abs(scale.y), radius * 2f) : hull.height;
            CharacterMotor motor = body.characterMotor;
            return new DetourHull
            {
                radius = radius, height = height,
                slope = motor && motor.Motor ? motor.Motor.MaxStableSlopeAngle : 60f,
                step = motor ? motor.stepOffset : .3f
            };
        }

        /// <summary>
        /// The hull's sphere centres above a foot. The .07 lift keeps the ground under the foot
        /// out of every query, and the top centre never drops below the bottom one.
        /// </summary>
        private static void DetourCapsule(Vector3 foot, DetourHull hull, out Vector3 bottom, out Vector3 top)
        {
            bottom = foot + Vector3.up * (hull.radius + .07f);
            top = foot + Vector3.up * (Mathf.Max(hull.radius, hull.height - hull.radius) + .07f);
        }

        /// <summary>
        /// The nearest walkable world surface under a point, searched one hull height above and
        /// below the reference height. Props are never ground, and surfaces steeper than the
        /// hull's slope are passed over.
        /// </summary>
        private bool DetourGround(Vector3 start, float referenceY, DetourHull hull, out Vector3 foot)
        {
            foot = Vector3.zero;
            Vector3 origin = new Vector3(start.x, referenceY + hull.height, start.z);
            foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, hull.height * 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (traversalProps.ContainsKey(hit.collider) || Vector3.Angle(hit.normal, Vector3.up) > hull.slope) continue;
                foot = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The hull standing at the foot touches no world collider and no prop.
        /// </summary>
        private bool DetourClear(Vector3 foot, DetourHull hull)
        {
            DetourCapsule(foot, hull, out Vector3 bottom, out Vector3 top);
            return !Physics.OverlapCapsule(bottom, top, hull.radius, ~0, QueryTriggerInteraction.Ignore)
                .Any(c => c.gameObject.layer == LayerIndex.world.intVal || traversalProps.ContainsKey(c));
        }

        private string TraversalColliderDiagnostic(CharacterBody body, Collider collider)
        {
            if (!collider) return "collider=destroyed";
            traversalProps.TryGetValue(collider, out PurchaseInteraction prop);
            bool own = body && (collider.transform.IsChildOf(body.transform) ||
                (body.modelLocator && body.modelLocator.modelTransform && collider.transform.IsChildOf(body.modelLocator.modelTransform)));
            return "collider=" + collider.name + " type=" + collider.GetType().Name + " root=" + collider.transform.root.name +
                " layer=" + collider.gameObject.layer + " trigger=" + collider.isTrigger + " ownBody=" + own +
                " stage=" + (OathfallPlugin.Geometry && collider.transform.IsChildOf(OathfallPlugin.Geometry.transform)) +
                " naturalProp=" + (prop ? prop.name : "none") + " bounds=" + collider.bounds;
        }

        /// <summary>
        /// All 27 coefficients (3 colour channels by 9) within the tolerance; zero asks for exact
        /// equality.
        /// </summary>
        private static bool AmbientSHMatches(SphericalHarmonicsL2 actual, SphericalHarmonicsL2 expected, float tolerance)
        {
            for (int channel = 0; channel < 3; channel++)
                for (int coefficient = 0; coefficient < 9; coefficient++)
                    if (!(Mathf.Abs(actual[channel, coefficient] - expected[channel, coefficient]) <= tolerance)) return false;
            return true;
        }

        /// <summary>
        /// The 27 coefficients, channel by channel, in round-trip invariant form.
        /// </summary>
        private static string AmbientSHValues(SphericalHarmonicsL2 probe)
        {
            var values = new List<string>(27);
            for (int channel = 0; channel < 3; channel++)
                for (int coefficient = 0; coefficient < 9; coefficient++)
                    values.Add(probe[channel, coefficient].ToString("R", CultureInfo.InvariantCulture));
            return "[" + string.Join(",", values) + "]";
        }

        /// <summary>
        /// The neutral control: the same probe with 0.04 added to the constant (L0) term of each
        /// channel alike.
        /// </summary>
        private static SphericalHarmonicsL2 AmbientSHOffset(SphericalHarmonicsL2 probe)
        {
            for (int channel = 0; channel < 3; channel++) probe[channel, 0] += .04f;
            return probe;
        }

        // The local detour grid reaches this far from the foot in every direction.
        private const float DetourRange = 8f;

        /// <summary>
        /// Steers around a natural interactable standing between the foot and the goal. Returns
        /// false when no prop blocks the straight walk, so the caller steers at the goal itself. A
        /// plan is kept for its goal index and followed node by node; a goal gets at most three
        /// plans, after which the fixture fails rather than pushing through the prop.
        /// </summary>
        private bool TryTraversalDetour(TraversalFixture fixture, Vector3 goal, out Vector3 direction, float tolerance)
        {
            direction = Vector3.zero;
            CharacterBody body = fixture.body;
            if (!body) return false;
            Vector3 foot = body.footPosition;
            if (fixture.localDetour != null && fixture.localDetourGoal == fixture.point)
            {
                while (fixture.localDetourPoint < fixture.localDetour.Length && DetourReached(foot, fixture.localDetour[fixture.localDetourPoint], DetourSpacing))
                    fixture.localDetourPoint++;
                if (fixture.localDetourPoint < fixture.localDetour.Length)
                {
                    direction = Vector3.ProjectOnPlane(fixture.localDetour[fixture.localDetourPoint] - foot, Vector3.up).normalized;
                    return true;
                }
                fixture.localDetour = null;
            }
            Vector3 toGoal = Vector3.ProjectOnPlane(goal - foot, Vector3.up);
            if (toGoal.magnitude < tolerance) return false;
            DetourHull hull = TraversalHull(body);
            DetourCapsule(foot, hull, out Vector3 bottom, out Vector3 top);
            Collider blocker = Physics.CapsuleCastAll(bottom, top, hull.radius, toGoal.normalized, Mathf.Min(toGoal.magnitude, DetourRange), ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance).Select(h => h.collider).FirstOrDefault(c => c && traversalProps.ContainsKey(c));
            if (!blocker) return false;
            if (fixture.localDetourGoal != fixture.point) { fixture.localDetourGoal = fixture.point; fixture.localDetourAttempts = 0; }
            if (fixture.localDetourAttempts >= 3)
            {
                fixture.failed = true;
                Write("FULL LOCAL DETOUR EXHAUSTED body=" + fixture.label + " originalPoint=" + fixture.point + " prop=" + traversalProps[blocker].name + " attempts=3 noPushThrough=True");
                return false;
            }
            fixture.localDetourAttempts++;
            Vector3[] path = PlanDetour(foot, goal, hull, tolerance);
            Write("FULL LOCAL DETOUR " + (path == null ? "UNAVAILABLE" : "PLANNED nodes=" + path.Length) + " body=" + fixture.label + " originalPoint=" + fixture.point +
                " attempt=" + fixture.localDetourAttempts + " actualFoot=" + foot + " goal=" + goal + " prop=" + traversalProps[blocker].name + " " + TraversalColliderDiagnostic(body, blocker));
            if (path == null) return false;
            fixture.localDetour = path;
            fixture.localDetourPoint = 0;
            fixture.localDetourStart = foot;
            direction = Vector3.ProjectOnPlane(path[0] - foot, Vector3.up).normalized;
            return true;
        }

        private static bool DetourReached(Vector3 foot, Vector3 node, float radius)
        {
            return Vector3.ProjectOnPlane(node - foot, Vector3.up).magnitude < radius && Mathf.Abs(node.y - foot.y) < 1.4f;
        }

        /// <summary>
        /// A* over a square grid of DetourSpacing cells laid along the walk, reaching DetourRange
        /// from the foot. A cell is usable when it has walkable ground and the hull stands clear
        /// there; a move may climb no more than a step plus the slope allows over one cell. The
        /// target is the goal, or the point DetourRange along the walk when the goal is farther.
        /// Returns the node feet after the start, or null when no clear way exists.
        /// </summary>
        private Vector3[] PlanDetour(Vector3 start, Vector3 goal, DetourHull hull, float tolerance)
        {
            Vector3 flat = Vector3.ProjectOnPlane(goal - start, Vector3.up);
            Vector3 forward = flat.normalized, right = Vector3.Cross(Vector3.up, forward);
            Vector3 target = start + forward * Mathf.Min(flat.magnitude, DetourRange);
            float arrive = Mathf.Max(tolerance, DetourSpacing);
            float climb = hull.step + DetourSpacing * Mathf.Tan(Mathf.Min(hull.slope, 80f) * Mathf.Deg2Rad);
            int half = Mathf.CeilToInt(DetourRange / DetourSpacing), size = half * 2 + 1;
            var nodes = new DetourNode[size * size];
            for (int i = 0; i < nodes.Length; i++) nodes[i] = new DetourNode();
            int first = half * size + half;
            nodes[first].foot = start; nodes[first].sampled = nodes[first].clear = true; nodes[first].cost = 0f;
            var open = new List<int> { first };
            while (open.Count > 0)
            {
                int current = open.OrderBy(n => nodes[n].cost + Vector3.Distance(nodes[n].foot, target)).First();
                open.Remove(current);
                DetourNode node = nodes[current];
                if (node.closed) continue;
                node.closed = true;
                if (current != first && DetourReached(node.foot, target, arrive))
                {
                    var path = new List<Vector3>();
                    for (int at = current; at != first; at = nodes[at].parent) path.Add(nodes[at].foot);
                    path.Reverse();
                    return path.ToArray();
                }
                int row = current / size, column = current % size;
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int r = row + dr, c = column + dc;
                        if ((dr == 0 && dc == 0) || r < 0 || c < 0 || r >= size || c >= size) continue;
                        int index = r * size + c;
                        DetourNode next = nodes[index];
                        if (next.closed) continue;
                        if (!next.sampled)
                        {
                            next.sampled = true;
                            Vector3 cell = start + forward * ((r - half) * DetourSpacing) + right * ((c - half) * DetourSpacing);
                            next.clear = DetourGround(cell, node.foot.y, hull, out next.foot) && DetourClear(next.foot, hull);
                        }
                        if (!next.clear || Mathf.Abs(next.foot.y - node.foot.y) > climb) continue;
                        float cost = node.cost + Vector3.Distance(node.foot, next.foot);
                        if (cost >= next.cost) continue;
                        next.cost = cost;
                        next.parent = current;
                        open.Add(index);
                    }
            }
            return null;
        }
    }
}
