/*
 * Runs a scripted two-process multiplayer check of the Prismantle boss over the game's own
 * networking. One process starts a listening server and the others join it over loopback. Both
 * sides wait in bounded real-time loops until loading finishes and a gameplay stage exists, then
 * take the encounter path or the fixture path. In the fixture path the host spawns the boss and
 * forces each behaviour, and the client watches what replicates. The two sides coordinate only
 * through files in folder: Send writes a numbered command, the client answers with a "ready" ack,
 * the host acts, and the client then sends a "done" ack with PASS or FAIL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss
{
    internal sealed partial class BossPeerValidation : MonoBehaviour
    {
        /// <summary>
        /// Each stage waits with its own real-time deadline. When a stage's Check fails, yield
        /// break ends the whole scenario instead of running later stages on a half-started session.
        /// </summary>
        IEnumerator Scenario()
        {
            // Time.realtimeSinceStartup ignores Time.timeScale, so this 90 second deadline holds
            // even if the game is paused or slowed.
            float until = Time.realtimeSinceStartup + 90;
            while ((SurvivorCatalog.survivorCount == 0
                || !NetworkManagerSystem.singleton
                || !RoR2Application.loadFinished
                || RoR2Application.isLoading
                || NetworkManager.IsSceneLoadingAsynchronously) && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }

            // The condition is re-evaluated because the loop also exits when the deadline passes.
            // It is the loop's wait condition negated, without the deadline.
            bool mainMenuReady = SurvivorCatalog.survivorCount > 0
                && NetworkManagerSystem.singleton
                && RoR2Application.loadFinished
                && !RoR2Application.isLoading
                && !NetworkManager.IsSceneLoadingAsynchronously;
            Check(mainMenuReady, "native catalogs and application loading complete; no asynchronous scene transition before network boot");
            if (!mainMenuReady) yield break;
            // Yielding the nested coroutine makes the scenario wait until
            // PreparePeerLobbyBackground has finished.
            yield return PreparePeerLobbyBackground();

            // Clears canSave on the profile of each local user that has one; users with a null
            // profile are skipped.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.userProfile != null) user.userProfile.canSave = false;
            }
            yield return new WaitForSecondsRealtime(3f);

            // Encounter configuration happens before either role touches the network manager.
            if (encounter) ConfigureEncounter();

            NetworkManagerSystem manager = NetworkManagerSystem.singleton;
            manager.networkPort = 7777;
            if (host)
            {
                // The host listens with four player slots. StartServer brings up a server only, so
                // NetworkClient must remain inactive for the role check to pass.
                manager.desiredHost = new HostDescription(
                    new HostDescription.HostingParameters { listen = true, maxPlayers = 4 });
                manager.maxConnections = 4;
                NetworkServer.dontListen = false;
                bool started = manager.StartServer(manager.connectionConfig, 4);
                Check(started && !NetworkClient.active, "native dedicated server started without local client");
                if (!started || NetworkClient.active) yield break;
                // host-listening.txt is written only after the server has started. The joining
                // process polls for it before it sets its own desiredHost.
                Record("host-listening.txt", "ready");

                // Encounter runs allow 180 seconds for the remote player to arrive; fixture runs
                // allow 90.
                until = Time.realtimeSinceStartup + (encounter ? 180 : 90);
                // Remote() returns null until a non-local connection is ready, authenticated and
                // owns a NetworkUser, so the run cannot start with only a half-joined peer.
                while ((!PreGameController.instance || Remote() == null) && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
                Check(PreGameController.instance && Remote() != null, "authenticated ready remote NetworkUser connected");
                if (!PreGameController.instance || Remote() == null) yield break;
                // StartRun is looked up with public and non-public instance flags and invoked with
                // no arguments on the current pregame controller.
                typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Invoke(PreGameController.instance, null);
            }
            else
            {
                // The joining process waits up to 100 seconds for the host's marker file.
                until = Time.realtimeSinceStartup + 100;
                while (!File.Exists(Path.Combine(folder, "host-listening.txt")) && Time.realtimeSinceStartup < until) yield return null;
                Check(File.Exists(Path.Combine(folder, "host-listening.txt")), "server invitation received");
                if (!File.Exists(Path.Combine(folder, "host-listening.txt"))) yield break;
                // Assigning a loopback address/port pair to desiredHost is the only step here that
                // directs this process to the host; no separate connect call follows.
                manager.desiredHost = new HostDescription(new AddressPortPair { address = "127.0.0.1", port = 7777 });
            }

            // The wait also requires the scene type to be Stage, so a Run existing while still in
            // a lobby or menu scene does not end it early.
            until = Time.realtimeSinceStartup + 100;
            while ((!RoR2.Run.instance || !Stage.instance || !SceneInfo.instance || SceneInfo.instance.sceneDef.sceneType != SceneType.Stage)
                && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            // Only Run and Stage are checked here; the scene type condition only affects how long
            // the loop waits.
            Check(RoR2.Run.instance && Stage.instance, "replicated gameplay stage loaded");
            if (!RoR2.Run.instance || !Stage.instance) yield break;
            // The host must be a pure server and the peer a pure client; a listen-server setup
            // where one process is both would fail.
            Check(host ? NetworkServer.active && !NetworkClient.active : NetworkClient.active && !NetworkServer.active,
                "expected native server/client role");

            // The encounter path ends the scenario after its routine and skips the floor, map-zone
            // removal and fixture steps below.
            if (encounter)
            {
                if (host) yield return HostEncounter();
                else
                {
                    Record("client-stage.txt", "ready");
                    yield return ClientEncounter();
                }
                yield break;
            }

            // Destroy is given the MapZone components, not their GameObjects, so only those
            // components are removed.
            CreateFloor();
            foreach (MapZone zone in UnityEngine.Object.FindObjectsOfType<MapZone>()) UnityEngine.Object.Destroy(zone);

            // Three roles: the host drives the fixture, an anchor only stays in the run, and any
            // other peer is the primary observing client.
            if (host) yield return Host();
            else if (anchor)
            {
                Record("anchor-stage.txt", "ready");
                while (!File.Exists(Path.Combine(folder, "host-done.txt")) && !finished) yield return null;
                Check(Read("host-done.txt").StartsWith("PASS", StringComparison.Ordinal), "anchor preserved native run through primary reconnect");
            }
            else
            {
                Record("client-stage.txt", "ready");
                yield return Client();
            }
        }

        /// <summary>
        /// Fixed order: clear the arena, spawn the boss, three attacks, damage, interrupt,
        /// fracture, optional reconnect, then death and finish. Each step is Send, then WaitAck
        /// "ready", then the server action, then WaitAck "done". A failed ack is recorded but does
        /// not stop later steps.
        /// </summary>
        IEnumerator Host()
        {
            // Turning off every combat director stops new spawns during the fixture.
            foreach (CombatDirector director in UnityEngine.Object.FindObjectsOfType<CombatDirector>())
            {
                director.enabled = false;
            }

            // The loop walks a copy of the instance list, so it is unaffected if the list changes
            // while bodies are destroyed.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                // Bodies without a master are neither destroyed nor moved.
                if (!body || !body.master)
                {
                    continue;
                }

                // Bodies of any team other than Player are destroyed through their master. A body
                // with no teamComponent falls through and is treated like a player.
                if (body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player)
                {
                    body.master.DestroyBody();
                    continue;
                }

                // Players are made invincible and moved 65 units left of Origin, away from the
                // boss spawn at Origin plus 2 up.
                body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                TeleportHelper.TeleportBody(body, Origin + (Vector3.left * 65f) + (Vector3.up));
            }

            // Waits up to 40 seconds for the client's stage marker and, when extended, the
            // anchor's marker too. A timeout is recorded but the fixture continues.
            float until = Time.realtimeSinceStartup + 40;
            while ((!File.Exists(Path.Combine(folder, "client-stage.txt"))
                    || (extended && !File.Exists(Path.Combine(folder, "anchor-stage.txt")))) && Time.realtimeSinceStartup < until) yield return null;
            Check(File.Exists(Path.Combine(folder, "client-stage.txt")) && (!extended || File.Exists(Path.Combine(folder, "anchor-stage.txt"))), "remote fixture and optional native anchor ready");

            // A second pass covers player bodies that appeared after the first pass. It needs no
            // master, only a Player team.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player) continue;
                body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                TeleportHelper.TeleportBody(body, Origin + (Vector3.left * 65f) + (Vector3.up));
            }

            // The boss is summoned on the Monster team at fixed level. The callback runs before
            // the body spawns: it sets preventGameOver and disables every BaseAI, so the boss
            // changes state only when the fixture sets it.
            ownedMaster = new MasterSummon
            {
                masterPrefab = PrismantleContent.Master,
                position = Origin + (Vector3.up * 2f),
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                preSpawnSetupCallback = master =>
                {
                    master.preventGameOver = true;
                    foreach (BaseAI ai in master.GetComponents<BaseAI>()) ai.enabled = false;
                }
            }.Perform();
            // Perform may return null, so the wait also stops when ownedMaster is missing.
            until = Time.realtimeSinceStartup + 10;
            while (ownedMaster && !ownedMaster.GetBody() && Time.realtimeSinceStartup < until) yield return null;
            CharacterBody boss = ownedMaster ? ownedMaster.GetBody() : null;
            Check(boss, "networked boss body spawned");
            if (!boss) yield break;
            boss.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            // Aim is fixed forward because the client requires each attack's Direction to have a
            // dot product above .999 with Vector3.forward.
            boss.inputBank.aimDirection = Vector3.forward;
            // First throws InvalidOperationException if no state machine is named "Weapon", which
            // ends this coroutine.
            EntityStateMachine weapon = boss.GetComponents<EntityStateMachine>().First(s => s.customName == "Weapon");
            // The raw netId is sent with each command so the client can resolve the same networked
            // object with ClientScene.FindLocalObject.
            uint bodyId = boss.GetComponent<NetworkIdentity>().netId.Value;

            until = Time.realtimeSinceStartup + 12;
            while (boss && !ModelReady(boss) && Time.realtimeSinceStartup < until) yield return null;
            Check(boss && ModelReady(boss), "server model ready within bounded12s");
            if (!boss || !ModelReady(boss)) yield break;

            // Index 0, 1 and 2 start PrismVolley, Shatterclaw and BasaltRush. The client compares
            // each state's AttackId with the index parsed from "attackN", so this order must match
            // those ids.
            for (int attack = 0; attack < 3; attack++)
            {
                int step = Send("attack" + attack, bodyId);
                // "ready" waits are stretched to at least 25 seconds inside WaitAck, even though
                // 10 is passed.
                yield return WaitAck(step, "ready", 10);
                // Aim is reset before every attack, so each state starts facing forward, as the
                // client's direction check expects.
                boss.inputBank.aimDirection = Vector3.forward;
                weapon.SetNextState(attack == 0 ? (EntityState)new PrismVolley()
                    : attack == 1 ? (EntityState)new Shatterclaw() : (EntityState)new BasaltRush());
                yield return WaitAck(step, "done", 10);
                yield return new WaitForSecondsRealtime(0.5f);
            }

            yield return HostDamage(boss, weapon, bodyId);

            int interrupt = Send("interrupt", bodyId);
            yield return WaitAck(interrupt, "ready", 10);
            // The state instance is kept so ReleasedBolts can be read after the stun.
            PrismVolley interrupted = new PrismVolley();
            weapon.SetNextState(interrupted);
            // The stun comes 0.3 seconds of scaled time into the volley, which the client expects
            // to be during windup.
            yield return new WaitForSeconds(0.3f);
            boss.GetComponent<SetStateOnHurt>().SetStun(1f);
            yield return WaitAck(interrupt, "done", 8);
            Check(interrupted.ReleasedBolts == 0, "server stun prevents release");
            yield return new WaitForSeconds(1.2f);

            int fracture = Send("fracture", bodyId);
            yield return WaitAck(fracture, "ready", 10);
            // Health is written directly to 45% of fullHealth. For example, 1000 full health
            // becomes 450, below the half-health point the client waits to see as Fractured.
            boss.healthComponent.Networkhealth = boss.healthComponent.fullHealth * 0.45f;
            yield return WaitAck(fracture, "done", 8);

            // The reconnect stage runs only in extended mode, between fracture and death.
            if (extended) yield return HostReconnect(boss, weapon, bodyId);

            int death = Send("death", bodyId);
            yield return WaitAck(death, "ready", 10);
            PrismVolley dying = new PrismVolley();
            weapon.SetNextState(dying);
            yield return new WaitForSeconds(0.25f);
            // The invincibility buff added at spawn is removed before Suicide is called, 0.25
            // seconds into a fresh volley.
            boss.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            boss.healthComponent.Suicide();
            yield return WaitAck(death, "done", 12);
            // Passes when the master is gone or no longer has a body.
            Check(!ownedMaster || !ownedMaster.GetBody(), "server death removes body");
            Check(dying.ReleasedBolts == 0, "server death cancels pending release");
            // finish carries id 0 only so the client's three-field parse succeeds before it leaves
            // its loop.
            Send("finish", 0);
            // The client is given 5 seconds to write client-done.txt.
            until = Time.realtimeSinceStartup + 5;
            while (!File.Exists(Path.Combine(folder, "client-done.txt")) && Time.realtimeSinceStartup < until) yield return null;
            Check(File.Exists(Path.Combine(folder, "client-done.txt")) && Read("client-done.txt").StartsWith("PASS"), "remote final result PASS");
        }

        /// <summary>
        /// Polls command.txt every frame. Commands that are malformed or whose step is not greater
        /// than the last handled one are skipped, so a file that has not changed is not run twice.
        /// For example, with previous 3, "3|attack2|57" is ignored until "4|interrupt|57" appears.
        /// </summary>
        IEnumerator Client()
        {
            int previous = 0;
            while (!finished)
            {
                string[] command = Read("command.txt").Split('|');
                // The id field must parse as uint for every command, finish included.
                if (command.Length != 3 || !int.TryParse(command[0], out int step) || !uint.TryParse(command[2], out uint id) || step <= previous)
                {
                    yield return null;
                    continue;
                }
                previous = step;
                string operation = command[1];
                if (operation == "finish") break;

                // Gives replication up to 10 seconds to create the object for this netId.
                float until = Time.realtimeSinceStartup + 10;
                GameObject bodyObject = null;
                while (!(bodyObject = ClientScene.FindLocalObject(new NetworkInstanceId(id))) && Time.realtimeSinceStartup < until) yield return null;
                CharacterBody boss = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
                // observedBoss keeps the last body this loop resolved.
                if (boss) observedBoss = boss;
                Check(boss, "remote resolves native body netId=" + id + " command=" + operation);
                // An unresolved body gets only a failing "done" ack and no "ready" ack for that
                // step.
                if (!boss) { Ack(step, "done", false); continue; }
                until = Time.realtimeSinceStartup + 12;
                while (boss && !ModelReady(boss) && Time.realtimeSinceStartup < until) yield return null;
                Check(boss && ModelReady(boss), "remote model ready within bounded12s");
                // Damage commands carry an amount after the 7-character "damage-" prefix, so
                // "damage-250" passes 250. ClientDamage handles that step's acks itself, so the
                // shared ready/done acks below are skipped.
                if (operation.StartsWith("damage-", StringComparison.Ordinal))
                {
                    yield return ClientDamage(step, boss, uint.Parse(operation.Substring(7)));
                    continue;
                }
                // The "done" ack at the end passes only if failures is unchanged since this point,
                // so any Check that fails during this step fails the ack.
                int failuresBefore = failures;
                // "ready" is sent before observing, so the host starts the action only once this
                // side is watching.
                Ack(step, "ready", true);

                if (operation == "reconnect")
                {
                    yield return ClientReconnect(step, boss, id);
                }
                else if (operation == "latejoin-finalize")
                {
                    Check(lateJoinCovered,
                        "native reconnect exercised existing midattack snapshot and persistent fracture");
                }
                else if (operation.StartsWith("attack", StringComparison.Ordinal))
                {
                    // The text after "attack" is the index, so "attack2" gives 2.
                    int attack = int.Parse(operation.Substring(6));
                    EntityStateMachine weapon = boss.GetComponents<EntityStateMachine>().First(s => s.customName == "Weapon");
                    PrismantleCombatPresentation pose = boss.GetComponent<PrismantleCombatPresentation>();
                    // Flags build up over frames while the weapon state is the matching attack.
                    // The loop stops on the first frame after that state ends, or after 8 seconds.
                    bool seen = false, windup = false, impact = false, recovery = false, validDirection = true, monotonicAge = true;
                    float lastAge = -1, maxPose = 0;
                    int armor = 0;
                    Vector3 initialPosition = boss.transform.position;
                    float maxDisplacement = 0;
                    HashSet<uint> projectileIds = new HashSet<uint>();
                    until = Time.realtimeSinceStartup + 8;
                    while (boss && Time.realtimeSinceStartup < until)
                    {
                        PrismantleAttackState state = weapon.state as PrismantleAttackState;
                        // Only horizontal movement counts; the vertical part is projected out. The
                        // maximum is tracked from the first frame, before the attack is seen.
                        Vector3 displacement = Vector3.ProjectOnPlane(boss.transform.position - initialPosition, Vector3.up);
                        maxDisplacement = Mathf.Max(maxDisplacement, displacement.magnitude);
                        if (state != null && state.AttackId == attack)
                        {
                            seen = true;
                            float age = state.PresentationAge;
                            windup |= state.Phase == 0;
                            impact |= state.Phase == 1;
                            recovery |= state.Phase == 2;
                            // lastAge starts at -1, so the first age sampled always passes; after
                            // that, age must never go down.
                            monotonicAge &= age >= lastAge;
                            lastAge = age;
                            // A dot product above .999 allows about 2.6 degrees away from forward.
                            validDirection &= Vector3.Dot(state.Direction, Vector3.forward) > .999f;
                            if (pose) maxPose = Mathf.Max(maxPose, pose.PoseWeight);
                            if (boss.modelLocator && boss.modelLocator.modelTransform)
                            {
                                // Counts mesh filters whose names start with "PrismantleLegArmor "
                                // (with the trailing space) and keeps the highest count seen; the
                                // check expects 16.
                                armor = Mathf.Max(armor, boss.modelLocator.modelTransform.GetComponentsInChildren<MeshFilter>()
                                    .Count(m => m.name.StartsWith("PrismantleLegArmor ", StringComparison.Ordinal)));
                            }
                        }
                        else if (seen) break;

                        // Crystal projectiles are collected by netId in a set, so the same
                        // projectile seen over many frames counts once. Ids of 0 are skipped.
                        foreach (ProjectileController projectile in UnityEngine.Object.FindObjectsOfType<ProjectileController>())
                        {
                            if (projectile.name.StartsWith("ZenlelinPrismantleCrystal", StringComparison.Ordinal))
                            {
                                NetworkIdentity identity = projectile.GetComponent<NetworkIdentity>();
                                if (identity && identity.netId.Value != 0) projectileIds.Add(identity.netId.Value);
                            }
                        }

                        yield return null;
                    }
                    Check(seen && windup && impact && recovery, "remote attack=" + attack + " observes native windup/impact/recovery");
                    // lastAge above 1 requires the attack state to have lasted past a presentation
                    // age of 1.
                    Check(validDirection && monotonicAge && lastAge > 1f, "remote serialized direction and monotonic age attack=" + attack + " lastAge=" + lastAge.ToString("F2"));
                    Check(armor == 16 && maxPose > .25f, "remote 16 armor pieces and authored pose attack=" + attack + " count=" + armor + " maxPose=" + maxPose.ToString("F2"));
                    if (attack == 0) Check(projectileIds.Count == 5, "remote receives five native crystal projectiles count=" + projectileIds.Count);
                    // Only the rush is checked for movement; its horizontal displacement must fall
                    // between 3 and 18.3 units.
                    if (attack == 2) Check(maxDisplacement > 3f && maxDisplacement <= 18.3f, "remote native rush displacement=" + maxDisplacement.ToString("F2"));
                }
                else if (operation == "interrupt")
                {
                    // monotonicAge here becomes true once the weapon state is PrismVolley; the
                    // loop stops on the first frame after that state ends.
                    EntityStateMachine weapon = boss.GetComponents<EntityStateMachine>().First(s => s.customName == "Weapon");
                    bool monotonicAge = false;
                    until = Time.realtimeSinceStartup + 6;
                    while (boss && Time.realtimeSinceStartup < until)
                    {
                        if (weapon.state is PrismVolley) monotonicAge = true;
                        else if (monotonicAge) break;
                        yield return null;
                    }
                    Check(monotonicAge && !(weapon.state is PrismantleAttackState) && !boss.GetComponent<PrismantleCombatPresentation>().MovementLocked,
                        "remote native stun exits windup and restores pose lock");
                    // Waits 0.8 seconds so any crystals released by the interrupted volley would
                    // have time to replicate before the check.
                    yield return new WaitForSeconds(0.8f);
                    Check(!UnityEngine.Object.FindObjectsOfType<ProjectileController>().Any(p => p.name.StartsWith("ZenlelinPrismantleCrystal")),
                        "remote interrupted volley releases no crystals");
                }
                else if (operation == "fracture")
                {
                    // Waits up to 6 seconds for the fracture flag to replicate after the host
                    // lowers health.
                    until = Time.realtimeSinceStartup + 6;
                    while (boss && !boss.GetComponent<PrismantleFracture>().Fractured && Time.realtimeSinceStartup < until) yield return null;
                    Check(boss && boss.GetComponent<PrismantleFracture>().Fractured, "remote half-health fracture replicated");
                }
                else if (operation == "death")
                {
                    // A destroyed Unity object compares as false, so the wait ends once the
                    // replicated body is removed.
                    until = Time.realtimeSinceStartup + 9;
                    while (boss && Time.realtimeSinceStartup < until) yield return null;
                    Check(!boss && !ClientScene.FindLocalObject(new NetworkInstanceId(id)), "remote native body destroyed after death");
                    Check(!UnityEngine.Object.FindObjectsOfType<PrismantleTelegraph>().Any(), "remote death clears telegraphs");
                    Check(!UnityEngine.Object.FindObjectsOfType<ProjectileController>().Any(p => p.name.Contains("NullifierDeath")),
                        "remote no Reaver death bomb");
                }
                // The "done" ack passes only if no Check failed since failuresBefore was taken.
                Ack(step, "done", failures == failuresBefore);
            }
        }

        /// <summary>
        /// Increments sequence and writes "step|operation|id". For example, sequence 4 with
        /// fracture and id 57 writes "5|fracture|57" and returns 5.
        /// </summary>
        int Send(string operation, uint id)
        {
            sequence++;
            Record("command.txt", sequence + "|" + operation + "|" + id);
            return sequence;
        }

        /// <summary>
        /// Writes "step|phase|PASS" or "step|phase|FAIL" to ack.txt.
        /// </summary>
        void Ack(int step, string phase, bool pass)
        {
            Record("ack.txt", step + "|" + phase + "|" + (pass ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// The loop stops on an ack whose step and phase match; a missing or failing ack only
        /// records a failed Check and never stops the caller. The do-while reads the file at least
        /// once, and on timeout the message shows the last payload read.
        /// </summary>
        IEnumerator WaitAck(int step, string phase, float seconds)
        {
            // For example, WaitAck(step, "ready", 10) waits up to 25 seconds, while "done" waits
            // keep the seconds passed.
            if (phase == "ready") seconds = Mathf.Max(seconds, 25f);
            float until = Time.realtimeSinceStartup + seconds;
            string[] value;
            do
            {
                value = Read("ack.txt").Split('|');
                if (value.Length == 3 && value[0] == step.ToString() && value[1] == phase) break;
                yield return null;
            } while (Time.realtimeSinceStartup < until);
            Check(value.Length == 3 && value[0] == step.ToString() && value[1] == phase && value[2] == "PASS",
                "remote ack sequence=" + step + " phase=" + phase + " payload=" + string.Join("|", value));
        }

        /// <summary>
        /// Returns the first server connection that is non-null, non-local, ready, has auth data
        /// and owns a NetworkUser, or null when none does.
        /// </summary>
        static NetworkConnection Remote() => NetworkServer.connections.FirstOrDefault(c =>
            c != null && !Util.ConnectionIsLocal(c) && c.isReady && ServerAuthManager.FindAuthData(c) != null
            && NetworkUser.readOnlyInstancesList.Any(u => u && u.connectionToClient == c));

        /// <summary>
        /// Four decimals in the invariant culture, so 1.5f becomes "1.5000" whatever the system
        /// locale.
        /// </summary>
        static string Number(float value) => value.ToString("F4", CultureInfo.InvariantCulture);
    }
}
