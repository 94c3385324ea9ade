/*
 * Runs one side of a two-process networked validation of this mod's hero bodies as a coroutine,
 * with each process acting as either host or client. It first waits for the native catalogs and
 * the network manager and runs the lobby bootstrap. A fresh replacement client then takes its own
 * separate path. Otherwise the host starts a dedicated server, starts the run once a remote user
 * is authenticated, and steps spawned bodies through named phases, while the client connects over
 * loopback and answers. The two processes coordinate only through small record files in a shared
 * folder (for example host-started, client-stage, host-done, plus the command and ack records),
 * matched by PID or sequence numbers. Every outcome goes through Check, and the host ends by
 * writing its failure count to host-done, which releases the client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Networking;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
namespace Zenlelin.Pantheon
{
    internal sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Nested coroutines are run inline with the pattern "while MoveNext, yield Current", so
        /// each sub-step finishes before the next line runs and yields still pass through to Unity.
        /// </summary>
        IEnumerator RunPeer()
        {
            // Every deadline here uses realtimeSinceStartup, so a changed timeScale cannot stretch
            // or shorten the wait; this one allows 300 seconds for the catalogs and the network
            // manager.
            float catalogDeadline = Time.realtimeSinceStartup + 300f;
            while ((SurvivorCatalog.survivorCount == 0 || !NetworkManagerSystem.singleton) && Time.realtimeSinceStartup < catalogDeadline) yield return null;
            // Readiness is tested again after the loop, because the loop also ends when the
            // deadline passes.
            bool nativeStartupReady = SurvivorCatalog.survivorCount > 0 && NetworkManagerSystem.singleton;
            Check(nativeStartupReady, $"bounded initial native catalogs ready within300s survivorCount={SurvivorCatalog.survivorCount} networkManager={(bool)NetworkManagerSystem.singleton}");
            if (!nativeStartupReady) yield break;
            yield return new WaitForSecondsRealtime(4f);
            nativeLobbyBootstrap = new NativeValidationLobbyBootstrap();
            // The second argument is true only for the client. The bootstrap reports through the
            // same Check and Write used here.
            IEnumerator nativeStartup = nativeLobbyBootstrap.Prepare(host ? "peer host" : "peer client", !host, Check, Write);
            while (nativeStartup.MoveNext()) yield return nativeStartup.Current;
            // Failure is not reported again here; the process simply stops.
            if (!nativeLobbyBootstrap.Ready) yield break;
            // A fresh replacement client runs only ExtendedFreshClient, and none of the host or
            // client logic below.
            if (FreshReplacementClient)
            {
                IEnumerator lateClient = ExtendedFreshClient();
                while (lateClient.MoveNext()) yield return lateClient.Current;
            }
            else
            {
            NetworkManagerSystem manager = NetworkManagerSystem.singleton; manager.networkPort = 7777;
            // With serial startup, each process writes its own catalog-ready marker holding its
            // PID. Only the host waits, so the host's networking starts after the client's
            // catalogs are ready, and the client never blocks here.
            if (Environment.GetCommandLineArgs().Contains("--pantheon-net-serial-startup"))
            {
                string startFile = System.IO.Path.Combine(folder, host ? "host-catalog-ready.txt" : "client-catalog-ready.txt");
                WritePeerRecord(startFile, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                if (host)
                {
                    float startupDeadline = Time.realtimeSinceStartup + 300f;
                    while (!PeerRecordExists(System.IO.Path.Combine(folder, "client-catalog-ready.txt")) && Time.realtimeSinceStartup < startupDeadline) yield return null;
                    bool startupOrdered = PeerRecordExists(System.IO.Path.Combine(folder, "client-catalog-ready.txt"));
                    Check(startupOrdered, "Serialized native catalog startup completed before networking");
                    if (!startupOrdered) yield break;
                }
            }
            if (host)
            {
                // Turns off profile saving for every local user that has a profile, before the
                // host starts serving.
                foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.userProfile != null) user.userProfile.canSave = false;
                // The limit of four is set in three places: the host description, maxConnections
                // and the StartServer argument.
                manager.desiredHost = new HostDescription(new HostDescription.HostingParameters
                {
                    listen = true, maxPlayers = 4
                });
                manager.maxConnections = 4;
                NetworkServer.dontListen = false;
                // StartServer is used rather than a host start, so this process has no local
                // client. The Check asserts that as well.
                bool serverStarted = manager.StartServer(manager.connectionConfig, 4);
                Check(serverStarted && !NetworkClient.active, "explicit native dedicated StartServer; no local client authentication (menu profile unchanged)");
                if (!serverStarted) yield break;
                // The combined Check above has already reported this case, so these exits say
                // nothing more.
                if (NetworkClient.active) yield break;
                float startupDeadline = Time.realtimeSinceStartup + 60f;
                while (!NetworkServer.active && Time.realtimeSinceStartup < startupDeadline) yield return null;
                Check(NetworkServer.active, "native dedicated LAN server starts before client invitation");
                if (!NetworkServer.active) yield break;
                // The client polls for this marker for up to 90 seconds before it points its
                // desiredHost at the host.
                WritePeerRecord(System.IO.Path.Combine(folder, "host-started.txt"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                    // Waits up to 100 seconds for the pregame controller and for a connection that
                    // passes AuthenticatedRemote.
                    float until = Time.realtimeSinceStartup + 100f;
                    while ((!PreGameController.instance || AuthenticatedRemote() == null) && Time.realtimeSinceStartup < until) yield return null;
                    bool remote = AuthenticatedRemote() != null;
                    Check(NetworkServer.active && !NetworkClient.active && PreGameController.instance && remote, "native dedicated server with authenticated ready remote NetworkUser; count=" + NetworkServer.connections.Count(c => c != null));
                    if (!remote) yield break;
                        if (!PreGameController.instance) yield break;
                        // Settlement can move the remote NetworkUser between connection slots.
                        // StartRun is valid only after a second actual lobby tick has run and
                        // the remote is still ready.
                        yield return new WaitForSecondsRealtime(2f);
                        Check(AuthenticatedRemote() != null, "authenticated remote remains ready before StartRun");
                        if (AuthenticatedRemote() == null) yield break;
                        // StartRun is invoked by reflection using the class's flags, not called
                        // directly.
                        typeof(PreGameController).GetMethod("StartRun", flags).Invoke(PreGameController.instance, null);
            }
            else
            {
                // The client aborts early if host-done appears, since the host will then never
                // write host-started.
                float until = Time.realtimeSinceStartup + 90f;
                while (!PeerRecordExists(System.IO.Path.Combine(folder, "host-started.txt")) && Time.realtimeSinceStartup < until)
                {
                    if (PeerRecordExists(System.IO.Path.Combine(folder, "host-done.txt")))
                    {
                        Check(false, "host exited before LAN invitation: " + ReadPeerRecord(System.IO.Path.Combine(folder, "host-done.txt")));
                        yield break;
                    }
                    yield return null;
                }
                if (!PeerRecordExists(System.IO.Path.Combine(folder, "host-started.txt")))
                {
                    Check(false, "host LAN invitation timeout");
                    yield break;
                }
                // For the client, the only networking step here is pointing desiredHost at
                // loopback and the host's port.
                manager.desiredHost = new HostDescription(new AddressPortPair
                {
                    address = "127.0.0.1", port = 7777
                });
            }
                // Both roles wait up to 120 seconds for a run, a stage and a scene whose type is
                // Stage. The client also gives up if the host has already finished.
                float stageDeadline = Time.realtimeSinceStartup + 120f;
                while ((!Run.instance || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef.sceneType != SceneType.Stage) && Time.realtimeSinceStartup < stageDeadline)
                {
                    if (!host && PeerRecordExists(System.IO.Path.Combine(folder, "host-done.txt")))
                    {
                        Check(false, "host exited before replicated stage: " + ReadPeerRecord(System.IO.Path.Combine(folder, "host-done.txt")));
                        yield break;
                    }
                    yield return null;
                }
                // Only Run and Stage are asserted; the SceneInfo condition only gates the wait
                // above.
                Check(Run.instance && Stage.instance, "native networked gameplay stage loaded");
                if (!Run.instance) yield break;
                if (!Stage.instance) yield break;
                Check(host ? NetworkServer.active && !NetworkClient.active : NetworkClient.active && !NetworkServer.active, "process has expected native dedicated-server/client role; no two-Steam-player claim");
                if (!host)
                {
                    // This marker releases the host's 90-second wait for client-stage further
                    // down.
                    WritePeerRecord(System.IO.Path.Combine(folder, "client-stage.txt"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                    if (Environment.GetCommandLineArgs().Contains("--pantheon-net-tiamat-settings"))
                    {
                        IEnumerator settings = Tiamat0714SettingsClient();
                        while (settings.MoveNext()) yield return settings.Current;
                    }
                    if (PeerEndingSkinsOnly || Animation072Requested)
                    {
                        IEnumerator skinSetup = PeerEndingCameraPreflight();
                        while (skinSetup.MoveNext()) yield return skinSetup.Current;
                    }
                    // Until the host writes host-done, the client checks each frame for a
                    // late-join request and handles it only while the completion record is absent.
                    // When ExtendedRequested is false, it only waits.
                    while (!PeerRecordExists(System.IO.Path.Combine(folder, "host-done.txt")))
                    {
                        if (ExtendedRequested && PeerRecordExists(System.IO.Path.Combine(folder, "latejoin-request.txt")) && !PeerRecordExists(System.IO.Path.Combine(folder, "latejoin-client-complete.txt")))
                        {
                            IEnumerator late = ExtendedReconnectClient();
                            while (late.MoveNext()) yield return late.Current;
                        }
                        yield return null;
                    }
                    // After host-done, the client waits two real seconds before running the
                    // cleanup witness, then ends.
                    yield return new WaitForSecondsRealtime(2f);
                    IEnumerator finalClient = Asteria0713CleanupWitness();
                    while (finalClient.MoveNext()) yield return finalClient.Current;
                    yield break;
                }
                // Only directors on active objects found at this moment are disabled.
                foreach (CombatDirector director in FindObjectsOfType<CombatDirector>()) director.enabled = false;
                // Hero bodies are keyed first and legacy module bodies second, so a legacy key
                // equal to a hero key replaces the hero body.
                foreach (HeroSpec h in KitCatalog.Heroes) prefabs[h.Key] = Content.Bodies[h.Id];
                foreach (var module in LegacyModules.Bodies) prefabs[module.Key] = module.Value;
                float clientReadyDeadline = Time.realtimeSinceStartup + 90f;
                while (!PeerRecordExists(System.IO.Path.Combine(folder, "client-stage.txt")) && Time.realtimeSinceStartup < clientReadyDeadline) yield return null;
                Check(PeerRecordExists(System.IO.Path.Combine(folder, "client-stage.txt")), "distinct client reports replicated stage ready");
                if (!PeerRecordExists(System.IO.Path.Combine(folder, "client-stage.txt"))) yield break;

                // Because of the else-if, the animation camera preflight wait happens only without
                // the settings flag. The ending-skins branch below is independent of both.
                if (Environment.GetCommandLineArgs().Contains("--pantheon-net-tiamat-settings"))
                {
                    IEnumerator settings = Tiamat0714SettingsHost();
                    while (settings.MoveNext()) yield return settings.Current;
                }
                else if (Animation072Requested)
                {
                    float animationClientDeadline = Time.realtimeSinceStartup + 75f;
                    string readyFile = System.IO.Path.Combine(folder, "client-skin-camera-ready.txt");
                    while (!PeerRecordExists(readyFile) && Time.realtimeSinceStartup < animationClientDeadline) yield return null;
                    // The record must exist and begin with "PASS|"; existence alone does not count
                    // as ready.
                    bool clientCameraReady = PeerRecordExists(readyFile) && ReadPeerRecord(readyFile).StartsWith("PASS|", StringComparison.Ordinal);
                    Check(clientCameraReady, "ANIMATION072 genuine native camera preflight");
                    if (!clientCameraReady) yield break;
                }
                if (PeerEndingSkinsOnly)
                {
                    float skinClientDeadline = Time.realtimeSinceStartup + 75f;
                    string readyFile = System.IO.Path.Combine(folder, "client-skin-camera-ready.txt");
                    while (!PeerRecordExists(readyFile) && Time.realtimeSinceStartup < skinClientDeadline) yield return null;
                    bool clientCameraReady = PeerRecordExists(readyFile) && ReadPeerRecord(readyFile).StartsWith("PASS|", StringComparison.Ordinal);
                    Check(clientCameraReady, "ENDING-SKIN genuine client native camera preflight ready before matrix");
                    if (!clientCameraReady)
                    {
                        // host-done is written even on failure so the client's wait loop ends.
                        WritePeerRecord(System.IO.Path.Combine(folder, "host-done.txt"), "failures=" + failures);
                        yield break;
                    }
                    IEnumerator skins = PeerEndingSkinsHost();
                    while (skins.MoveNext()) yield return skins.Current;
                    WritePeerRecord(System.IO.Path.Combine(folder, "host-done.txt"), "failures=" + failures);
                    // The ending-skins mode skips the hero phase matrix and every later extension.
                    yield break;
                }
                // The default list is zariel and habeas, and --pantheon-net-all-heroes replaces it
                // with the prefab keys in sorted order. An explicit filter overrides both, and the
                // only-modes below empty the list.
                string[] heroes = Environment.GetCommandLineArgs().Contains("--pantheon-net-all-heroes")
                    ? prefabs.Keys.OrderBy(k => k).ToArray()
                    : new[] { "zariel", "habeas" };
                string heroFilter = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--pantheon-net-heroes=", StringComparison.Ordinal));
                // The text after the first '=' is split on commas, trimmed, stripped of empty
                // entries and de-duplicated. For example, "--pantheon-net-heroes= habeas,
                // ,zariel,habeas" gives ["habeas","zariel"].
                if (heroFilter != null) heroes = heroFilter.Substring(heroFilter.IndexOf('=') + 1).Split(',').Select(h => h.Trim()).Where(h => h.Length > 0).Distinct().ToArray();
                if (Environment.GetCommandLineArgs().Contains("--pantheon-net-extended-only") || Environment.GetCommandLineArgs().Contains("--pantheon-net-tiamat-only") || SkillsOnlyRequested) heroes = new string[0];
                foreach (string key in heroes)
                {
                    // An unknown key counts as a failure, and the loop moves on to the remaining
                    // heroes.
                    if (!prefabs.ContainsKey(key)) { Check(false, "missing hero " + key); continue; }
                    // Each hero runs the full phase list twice, first host-owned and then owned by
                    // the client.
                    foreach (bool clientOwner in new[] { false, true })
                    {
                        CharacterMaster master = Spawn(prefabs[key], new Vector3(0f, 1002f, 0f));
                        CharacterBody body = master ? master.GetBody() : null;
                        Check(body, "spawned " + key + " owner=" + (clientOwner ? "client" : "host"));
                        if (!body) continue;
                        // HiddenInvincibility keeps the body from dying while the phases run.
                        body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                        NetworkIdentity id = body.GetComponent<NetworkIdentity>();
                        if (clientOwner)
                        {
                            NetworkConnection remote = AuthenticatedRemote();
                            // If assigning authority fails, the failure is recorded, but the
                            // phases still run.
                            Check(remote != null && id.AssignClientAuthority(remote), "native AssignClientAuthority " + key);
                        }
                        // A body with WingedGlide gets three extra glide phases.
                        List<string> phases = new List<string> { "idle", "run", "stop", "strafe", "jump", "teleport", "stop" };
                        if (body.GetComponent<WingedGlide>()) { phases.Add("glide"); phases.Add("glide-release"); phases.Add("stop"); }
                        if (Animation072Requested)
                        {
                            phases.AddRange(new[] { "walk", "turn", "attack-stationary", "attack-moving", "interrupt", "stop" });
                        }
                        if (Animation072SkillsRequested)
                        {
                            phases.AddRange(new[] { "attack-fast-prepare", "attack-fast", "stop" });
                            phases.AddRange(new[] { "anim-secondary", "anim-special" });
                            if (key == "sjorn") phases.Add("anim-primary-alt");
                            if (key == "asterius")
                            {
                                phases.AddRange(new[]{"asterius-qol-reset","asterius-qol-rush","asterius-qol-reset","asterius-qol-leap","asterius-qol-reset","asterius-qol-anchor"});
                            }
                            if (key == "habeas") phases.AddRange(new[] { "anim-secondary-light", "anim-blink-prepare", "anim-blink" });
                            if (key == "zariel" || key == "tiamat") phases.AddRange(new[] { "anim-flight", "anim-flight-land" });
                            phases.Add("stop");
                        }
                        // Each of these replaces the whole list, so later flags win: 0711 over
                        // 076, 076 over 075, and Asteria0713 over all of them.
                        // ExtendAsteriaRhythmPhases then works on whichever list remains.
                        if (Release075PeersRequested) phases = Release075Phases(key);
                        if (Release076PeersRequested) phases = Release076Phases(key);
                        if (Release0711PeersRequested) phases = Phases0711(key);
                        if (Asteria0713Requested) phases = new List<string>(Asteria0713Phases());
                        ExtendAsteriaRhythmPhases(phases);
                        foreach (string phase in phases)
                        {
                            // The preparation steps run in a fixed order before each command is
                            // sent. The hook and rhythm preparations run for every phase; the
                            // others run only when their flag is set.
                            if (Release0711PeersRequested)
                            {
                                IEnumerator setup0711 = Prepare0711Host(body, phase);
                                while (setup0711.MoveNext()) yield return setup0711.Current;
                            }
                            if (Release076PeersRequested)
                            {
                                IEnumerator setup076 = Release076HostPrepare(body, phase);
                                while (setup076.MoveNext()) yield return setup076.Current;
                            }
                            if (Release075EdgesRequested)
                            {
                                IEnumerator setup075 = Release075EdgeHostPrepare(body, phase);
                                while (setup075.MoveNext()) yield return setup075.Current;
                            }
                            IEnumerator hookSetup = AsteriaHookHostPrepare(body, phase); while (hookSetup.MoveNext()) yield return hookSetup.Current;
                            IEnumerator rhythmSetup = AsteriaRhythmHostPrepare(body, phase);
                            while (rhythmSetup.MoveNext()) yield return rhythmSetup.Current;
                            // The sequence counter is never reset between heroes or owners, so
                            // every command has a unique number. The ack record and the host's own
                            // current state are matched on this first field.
                            sequence++;
                            // The command record has the form sequence|netId|phase|key|owner. An
                            // example is "12|345|jump|zariel|client".
                            string value = sequence + "|" + id.netId.Value + "|" + phase + "|" + key + "|" + (clientOwner ? "client" : "host");
                            WritePeerRecord(command, value);
                            // The timeout is the phase duration plus six seconds, but never below
                            // nine. For example, a duration of 1 gives 9 seconds and a duration of
                            // 5 gives 11 seconds.
                            float until = Time.realtimeSinceStartup + Mathf.Max(9f, (Animation072PhaseDuration(phase) + 6f));
                            while ((!PeerRecordExists(ack) || ReadPeerRecord(ack).Split('|')[0] != sequence.ToString() || current == null || current[0] != sequence.ToString() || !acknowledged) && Time.realtimeSinceStartup < until) yield return null;
                            // Host and remote results are checked separately, so a timeout shows
                            // which side failed to complete.
                            Check(current != null && current[0] == sequence.ToString() && acknowledged, "host independently completed phase assertions " + value);
                            Check(PeerRecordExists(ack) && ReadPeerRecord(ack).Split('|')[0] == sequence.ToString(), "remote command acknowledgement " + value);
                            if (PeerRecordExists(ack))
                            {
                                string result = ReadPeerRecord(ack);
                                Write("REMOTE " + result);
                                // The remote result must begin with "<sequence>|PASS|". A pass
                                // from an earlier sequence does not match.
                                Check(result.StartsWith(sequence + "|PASS|", StringComparison.Ordinal), "remote observer/owner phase passes " + value);
                            }
                            // A short real-time gap separates one phase command from the next.
                            yield return new WaitForSecondsRealtime(0.2f);
                        }
                        // Fixtures are removed once per spawned body, after all its phases. The
                        // 075 and 076 cleanups are called every time, but 0711 cleanup only when
                        // that flag is set.
                        CleanupRelease075EdgeFixtures();
                        CleanupRelease076Fixtures();
                        if (Release0711PeersRequested) Cleanup0711();
                        CleanupAsteriaHookFixtures(); CleanupAsteriaRhythmFixture(); master.DestroyBody();
                        // The body is destroyed first, then the master is destroyed through
                        // NetworkServer so it is removed on clients too.
                        NetworkServer.Destroy(master.gameObject);
                        // A half-second pause comes after the destroy, before the cleanup witness
                        // runs.
                        yield return new WaitForSecondsRealtime(.5f);
                        IEnumerator asteriaClient = Asteria0713CleanupWitness(); while (asteriaClient.MoveNext()) yield return asteriaClient.Current;
                        // After destruction, no character body with a MeltatixSoldier component
                        // may remain.
                        if (Release075PeersRequested && key == "meltatix") Check(!CharacterBody.readOnlyInstancesList.Any(b => b && b.GetComponent<Zenlelin.Meltatix.MeltatixSoldier>()), "RELEASE075 owned legion retires after tested actor destruction");
                    }
                }
                if (ExtendedRequested)
                {
                    IEnumerator extended = ExtendedHost(); while (extended.MoveNext()) yield return extended.Current;
                }
                if (TiamatPeersRequested)
                {
                    // The Tiamat extension needs a live stage, an active server and an
                    // authenticated peer. If any of these is missing, it is logged as a skip and
                    // the coroutine ends.
                    if (!Run.instance || !Stage.instance || !NetworkServer.active || AuthenticatedRemote() == null)
                    {
                        Write("SKIP Tiamat native extension: no live stage and authenticated peer remain after earlier lifecycle test; run TiamatOnly separately");
                        yield break;
                    }
                    IEnumerator tiamat = TiamatPeersHost(); while (tiamat.MoveNext()) yield return tiamat.Current;
                }
                // host-done carries the failure count, and its appearance is what stops the
                // client's wait loop.
                WritePeerRecord(System.IO.Path.Combine(folder, "host-done.txt"), "failures=" + failures);
            }
        }
        /// <summary>
        /// Returns the first connection that is non-null, non-local, ready, authenticated, and
        /// bound to a live NetworkUser; otherwise it returns null. It is evaluated again on every
        /// call, because a remote user can move between connection slots.
        /// </summary>
        static NetworkConnection AuthenticatedRemote() => NetworkServer.connections.FirstOrDefault(c => c != null && !Util.ConnectionIsLocal(c) && c.isReady && ServerAuthManager.FindAuthData(c) != null && NetworkUser.readOnlyInstancesList.Any(u => u && u.connectionToClient == c));
        /// <summary>
        /// Summons the CommandoMonsterMaster prefab on the player team with the given body prefab
        /// swapped in. It ignores the team member limit and does not use the ambient level.
        /// </summary>
        static CharacterMaster Spawn(GameObject prefab, Vector3 position) => new MasterSummon
        {
            masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"), position = position, rotation = Quaternion.identity,
            teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true, useAmbientLevel = false,
            preSpawnSetupCallback = master =>
            {
                // preventGameOver stops this master's death from ending the run.
                master.bodyPrefab = prefab; master.preventGameOver = true;
                // The AI components and skill drivers are removed before spawn, and the master's
                // aiComponents field is cleared by reflection so it holds no destroyed AI.
                foreach (BaseAI ai in master.GetComponents<BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                typeof(CharacterMaster).GetField("aiComponents", flags).SetValue(master, Array.Empty<BaseAI>());
                foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
            }
        }.Perform();
    }
}
