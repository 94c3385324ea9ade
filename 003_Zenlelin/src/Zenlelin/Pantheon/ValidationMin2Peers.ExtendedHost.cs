/*
 * Runs the extended two-peer check of native Habeas skills and latejoin. ExtendedHost spawns a
 * Habeas owner and a Commando enemy. It then walks a fixed list of skill phases, first with the
 * host as owner and then with a fresh client-owned body. ExtendedCommand sends each phase as a
 * sequenced peer record and waits for the matching ack. While a habeas- phase is current,
 * ObserveExtendedEvidence gathers projectile, network-id and pose evidence, and
 * CheckExtendedEvidence turns it into a verdict. Unless SkillsOnly is set, the host then runs a
 * disconnect and latejoin exchange through named record files in folder, which
 * ExtendedReconnectClient and ExtendedFreshClient answer on the client side.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using RightNetworkManagerSystem = RoR2.Networking.NetworkManagerSystem;

namespace Zenlelin.Pantheon
{
    internal sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Gathers evidence for the current habeas- phase. The flags here are only ever ORed true,
        /// the error is kept as a maximum and ids go into a set, so every call adds to what
        /// CheckExtendedEvidence later reads.
        /// </summary>
        private void ObserveExtendedEvidence()
        {
            // current[2] holds the phase and current[1] the owner label. Without a current command
            // or a live target there is nothing to sample.
            if (!ExtendedRequested || current == null || !target || !current[2].StartsWith("habeas-", StringComparison.Ordinal)) return;
            string phase = current[2];
            if (phase == "habeas-blink-prepare")
            {
                // In the prepare phase the blink is resolved again if it was never prepared or the
                // body has drifted more than 0.25 units from the stored start. This keeps the
                // expected endpoint tied to the real start. No projectile or pose sampling happens
                // in this phase.
                if (!blinkPrepared || Vector3.Distance(target.footPosition, blinkBeforeFoot) > .25f) bodyPrepareBlink(target);
                return;
            }
            if (phase == "habeas-blink" && blinkPrepared)
            {
                // Age is real time since commandAt, so it is not affected by the fixed timestep.
                float age = Time.realtimeSinceStartup - commandAt;
                float endpointError = Vector3.Distance(target.footPosition, blinkExpectedFoot);
                // Early window: a sample taken 0.1–0.5 s after the command and within 0.45 units
                // of the expected foot sets the flag. For example, a sample at 0.3 s with error
                // 0.2 counts, while one at 0.3 s with error 0.6 does not.
                if (age >= .1f && age <= .5f) blinkEarlyArrival |= endpointError < .45f;
                // Retention window: from 0.5 s to 1 s, each sample is counted and the worst error
                // is kept. A body that arrives and then slides away shows up as a large maximum
                // error.
                if (age >= .5f && age <= 1f)
                {
                    ++blinkRetainedSamples;
                    blinkRetainedError = Mathf.Max(blinkRetainedError, endpointError);
                }
            }
            // Only projectiles owned by the target count. The expected component depends on the
            // phase: OrbSeeking for orb, CorruptGroundZone for blink, and SingularityField for any
            // other habeas- phase such as habeas-r.
            foreach (var projectile in UnityEngine.Object.FindObjectsOfType<ProjectileController>())
            {
                if (!projectile || projectile.owner != target.gameObject) continue;
                bool expectedComponent = phase == "habeas-orb" ? projectile.GetComponent<Zenlelin.Habeas.OrbSeeking>() != null :
                    phase == "habeas-blink" ? projectile.GetComponent<Zenlelin.Habeas.CorruptGroundZone>() != null : projectile.GetComponent<Zenlelin.Habeas.SingularityField>() != null;
                if (!expectedComponent) continue;
                var identity = projectile.GetComponent<NetworkIdentity>();
                // A netId of 0 means no network id has been assigned yet, so only networked spawns
                // count as native objects.
                if (!identity || identity.netId.Value == 0) continue;
                extendedSkillObject = true;
                // The zone is fired 0.05 units above the foot (see the ground-zone fire below).
                // Removing that offset before comparing lets a zone within 0.35 units of the
                // expected foot count as landing at the destination.
                if (phase == "habeas-blink" && blinkPrepared) blinkZoneAtDestination |= Vector3.Distance(projectile.transform.position - Vector3.up * .05f, blinkExpectedFoot) < .35f;
                // HashSet.Add returns true only for a new id, so each object is logged once. The
                // same set later has to hold exactly one id.
                if (extendedObjectIds.Add(identity.netId.Value))
                    Write("SKILL-NATIVE-OBJECT phase=" + phase + " netId=" + identity.netId + " owner=" + current[1] + " position=" + projectile.transform.position.ToString("F3") + " role=" + (host ? "dedicated" : "client"));
            }
            Transform model = target.modelLocator ? target.modelLocator.modelTransform : null;
            if (model)
                foreach (var component in model.GetComponents<MonoBehaviour>())
                {
                    if (!component) continue;
                    // The clip name is read by reflection from any MonoBehaviour on the model that
                    // has an ActiveRetargetClip string property. Components without that property
                    // give null and add nothing.
                    var property = component.GetType().GetProperty("ActiveRetargetClip", flags);
                    string active = property != null ? property.GetValue(component, null) as string : null;
                    // The pose flag maps orb to "orb", blink to "blink", and any other habeas-
                    // phase to "singularity".
                    extendedSkillPose |= phase == "habeas-orb" ? active == "orb" : phase == "habeas-blink" ? active == "blink" : active == "singularity";
                }
        }

        /// <summary>
        /// Non-extended runs and non-habeas phases pass without checks. The prepare phase passes
        /// only if a destination was resolved. Every other habeas phase needs a networked skill
        /// object, the matching pose, and exactly one distinct object id.
        /// </summary>
        private bool CheckExtendedEvidence(string phase)
        {
            if (!ExtendedRequested || !phase.StartsWith("habeas-", StringComparison.Ordinal)) return true;
            if (phase == "habeas-blink-prepare") return blinkPrepared;
            Write("SKILL-EVIDENCE " + phase + " nativeObject=" + extendedSkillObject + " authoredPose=" + extendedSkillPose + " ids=" + string.Join(",", extendedObjectIds.Select(i => i.ToString()).ToArray()));
            // Requiring exactly one id means that a phase which spawned two qualifying objects, or
            // none, fails.
            bool ok = extendedSkillObject && extendedSkillPose && extendedObjectIds.Count == 1;
            if (phase == "habeas-blink")
            {
                float finalError = Vector3.Distance(target.footPosition, blinkExpectedFoot);
                float traveled = Vector3.Distance(target.footPosition, blinkBeforeFoot);
                // Blink passes only if all of these hold: it was prepared, arrived early, has at
                // least one retained sample, its worst retained error is under 0.45, its final
                // error is under 0.45, it travelled more than 3 units, and the zone landed at the
                // destination. A body that ends 0.3 units off but was never close before 0.5 s
                // still fails.
                bool replacementMode = blinkPrepared && blinkEarlyArrival && blinkRetainedSamples > 0 && blinkRetainedError < .45f &&
                    finalError < .45f && traveled > 3 && blinkZoneAtDestination;
                Write("BLINK-NATIVE-ARRIVAL before=" + blinkBeforeFoot.ToString("F3") + " expected=" + blinkExpectedFoot.ToString("F3") +
                    " actual=" + target.footPosition.ToString("F3") + " earlyBy.5=" + blinkEarlyArrival + " retainedSamples=" + blinkRetainedSamples +
                    " retainedMaxError=" + blinkRetainedError.ToString("F3") + " finalError=" + finalError.ToString("F3") + " traveled=" + traveled.ToString("F3") + " zoneAtAcceptedPoint=" + blinkZoneAtDestination +
                    " authority=" + RoR2.Util.HasEffectiveAuthority(target.gameObject));
                ok &= replacementMode;
            }
            return ok;
        }

        /// <summary>
        /// Stores the start foot and aim origin, then aims at a point 6 units along +X from the
        /// foot. BlinkDestination.TryResolve then decides where that ray lands. Its return value
        /// becomes blinkPrepared and the resolved point becomes blinkExpectedFoot.
        /// </summary>
        private void bodyPrepareBlink(CharacterBody body)
        {
            blinkBeforeFoot = body.footPosition;
            blinkAimOrigin = body.inputBank.aimOrigin;
            blinkAimDirection = (blinkBeforeFoot + Vector3.right * 6 - blinkAimOrigin).normalized;
            blinkPrepared = Zenlelin.Habeas.BlinkDestination.TryResolve(body, new Ray(blinkAimOrigin, blinkAimDirection), out blinkExpectedFoot);
            // Only the peer with effective authority writes the aim into its input bank, so the
            // blink is aimed along the same ray that produced the expected point. Other peers only
            // store the expectation.
            if (RoR2.Util.HasEffectiveAuthority(body.gameObject)) body.inputBank.aimDirection = blinkAimDirection;
            Check(blinkPrepared, "read-only native blink prepare foot=" + blinkBeforeFoot.ToString("F3") + " acceptedAimDestination=" + blinkExpectedFoot.ToString("F3") + " authority=" + RoR2.Util.HasEffectiveAuthority(body.gameObject));
        }

        /// <summary>
        /// Issues one sequenced command as sequence|netId|phase|hero|owner. It waits until the ack
        /// record's first field and current[0] both equal the new sequence and acknowledged is set,
        /// or until the timeout ends: 16 s for tiamat-storm, otherwise 12 s.
        /// </summary>
        private IEnumerator ExtendedCommand(CharacterBody body, string phase, string owner, string hero = "habeas")
        {
            // The sequence number goes up before each send, so an ack left over from the previous
            // command can never match this one.
            ++sequence;
            string value = sequence + "|" + body.GetComponent<NetworkIdentity>().netId.Value + "|" + phase + "|" + hero + "|" + owner;
            WritePeerRecord(command, value);
            float until = Time.realtimeSinceStartup + (phase == "tiamat-storm" ? 16f : 12f);
            while ((!PeerRecordExists(ack) || ReadPeerRecord(ack).Split('|')[0] != sequence.ToString(CultureInfo.InvariantCulture) || current == null ||
                current[0] != sequence.ToString(CultureInfo.InvariantCulture) || !acknowledged) && Time.realtimeSinceStartup < until)
                yield return null;
            Check(current != null && current[0] == sequence.ToString(CultureInfo.InvariantCulture) && acknowledged, "extended host assertions complete " + value);
            string result = PeerRecordExists(ack) ? ReadPeerRecord(ack) : "missing";
            // The remote side passes only if its ack begins with this sequence followed by
            // "|PASS|". For sequence 7 the ack must start "7|PASS|". A missing ack is reported as
            // "missing".
            Check(result.StartsWith(sequence.ToString(CultureInfo.InvariantCulture) + "|PASS|", StringComparison.Ordinal), "extended remote assertions " + value + " result=" + result);
            // Gives a short real-time gap before the next command is written.
            yield return new WaitForSecondsRealtime(.2f);
        }

        private IEnumerator ExtendedHost()
        {
            latejoinResult = SkillsOnlyRequested ? "not-selected: SkillsOnly keeps native peer connected" : "pending";
            Write(SkillsOnlyRequested ? "SKILLS-ONLY actual native owner/observer skill dispatch; no latejoin claim" : "EXTENDED actual native skill dispatch + actual disconnect/reconnect latejoin begin; production lifetimes unchanged");
            CharacterMaster ownerMaster = Spawn(prefabs["habeas"], new Vector3(-20, 1002, -20));
            CharacterBody owner = ownerMaster ? ownerMaster.GetBody() : null;
            CharacterMaster enemyMaster = Spawn(BodyCatalog.FindBodyPrefab("CommandoBody"), new Vector3(-20, 1002, -10));
            CharacterBody enemy = enemyMaster ? enemyMaster.GetBody() : null;
            Check(owner && enemy, "extended native owner and enemy spawn");
            if (!owner || !enemy) yield break;
            // The enemy is put on the Monster team, and both bodies get HiddenInvincibility so
            // skill hits cannot remove either fixture during the phases.
            enemy.teamComponent.teamIndex = TeamIndex.Monster;
            owner.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            enemy.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            string target = Path.Combine(folder, "habeas-target.txt");
            uint enemyStableId = enemy.GetComponent<NetworkIdentity>().netId.Value;
            // Publishes the enemy's netId so the peer can find the same body, then waits a second
            // of real time before the first phase.
            WritePeerRecord(target, enemyStableId.ToString());
            yield return new WaitForSecondsRealtime(1f);
            // Runs two passes: the first with the host owning the body, the second with the
            // authenticated remote client owning a freshly spawned body.
            foreach (bool clientOwner in new[] { false, true })
            {
                if (clientOwner)
                {
                    // The client pass destroys the host-pass body and master and spawns a new one
                    // at the same point, so the client owns a body that has no host-pass state.
                    ownerMaster.DestroyBody();
                    NetworkServer.Destroy(ownerMaster.gameObject);
                    ownerMaster = Spawn(prefabs["habeas"], new Vector3(-20, 1002, -20));
                    owner = ownerMaster ? ownerMaster.GetBody() : null;
                    Check(owner != null, "fresh native client-owned Habeas fixture spawn");
                    if (!owner) yield break;
                    owner.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                }
                var identity = owner.GetComponent<NetworkIdentity>();
                if (clientOwner)
                {
                    // Authority goes to the connection returned by AuthenticatedRemote, and the
                    // call's result is asserted. The one-second wait below gives the change time
                    // before commands start.
                    Check(identity.AssignClientAuthority(AuthenticatedRemote()), "extended actual client authority assignment");
                }
                if (clientOwner) yield return new WaitForSecondsRealtime(1f);
                // blinkPrepared is reset on each pass so a destination resolved in the host pass
                // cannot satisfy the client-pass blink.
                blinkPrepared = false;
                // Phase order matters: habeas-blink-prepare must come right before habeas-blink,
                // because the blink checks use the start point and endpoint stored during prepare.
                foreach (string phase in new[] { "idle", "habeas-orb", "habeas-blink-prepare", "habeas-blink", "habeas-r", "stop" })
                {
                    // The nested coroutine is stepped by hand, and each value it yields is passed
                    // upward so its waits still apply inside this coroutine.
                    var step = ExtendedCommand(owner, phase, clientOwner ? "client" : "host");
                    while (step.MoveNext()) yield return step.Current;
                }
                // Client authority is removed after the client pass so the later host-owned
                // commands run on a server-owned body.
                if (clientOwner && identity.clientAuthorityOwner != null) identity.RemoveClientAuthority(identity.clientAuthorityOwner);
            }
            // SkillsOnly ends here with both fixtures destroyed and no disconnect, leaving the
            // native peer connected.
            if (SkillsOnlyRequested)
            {
                ownerMaster.DestroyBody(); NetworkServer.Destroy(ownerMaster.gameObject);
                enemyMaster.DestroyBody(); NetworkServer.Destroy(enemyMaster.gameObject);
                yield break;
            }
            // An idle command settles the owner before the disconnect is requested.
            var idle = ExtendedCommand(owner, "idle", "host");
            while (idle.MoveNext()) yield return idle.Current;
            var serverRun = RoR2.Run.instance;
            // The run's instance id is kept so a replaced run can be told apart from the original.
            // The value is 0 when no run exists.
            int originalRunId = serverRun ? ((UnityEngine.Object)serverRun).GetInstanceID() : 0;
            WritePeerRecord(Path.Combine(folder, "latejoin-request.txt"), "disconnect-native-client");
            // Waits up to 50 s for the client to report that it has disconnected and for
            // AuthenticatedRemote to return null.
            float deadline = Time.realtimeSinceStartup + 50;
            while ((!PeerRecordExists(Path.Combine(folder, "latejoin-disconnected.txt")) || AuthenticatedRemote() != null) && Time.realtimeSinceStartup < deadline) yield return null;
            bool lifetimePreserved = RoR2.Run.instance && serverRun && RoR2.Stage.instance && ((UnityEngine.Object)RoR2.Run.instance).GetInstanceID() == originalRunId;
            Check(PeerRecordExists(Path.Combine(folder, "latejoin-disconnected.txt")) && AuthenticatedRemote() == null && lifetimePreserved, "native client disconnected while original non-null server run persists");
            // If the original run did not survive the last player leaving, the result is recorded
            // as not exercised and the coroutine stops.
            if (!lifetimePreserved)
            {
                latejoinResult = "not-exercised: native stage ends run when its last connected player leaves";
                Write("LATEJOIN-LIMITATION real empty-server lifecycle ended original run; no fake user, game-over bypass or replacement pass");
                yield break;
            }
            // When a fresh replacement process is requested, the host waits up to 240 s for its
            // ready record. It then checks again that the original run still exists and that no
            // client is connected.
            if (FreshLatejoinRequested)
            {
                deadline = Time.realtimeSinceStartup + 240;
                while (!PeerRecordExists(Path.Combine(folder, "latejoin-replacement-ready.txt")) && Time.realtimeSinceStartup < deadline) yield return null;
                lifetimePreserved = RoR2.Run.instance && serverRun && RoR2.Stage.instance && ((UnityEngine.Object)RoR2.Run.instance).GetInstanceID() == originalRunId;
                Check(PeerRecordExists(Path.Combine(folder, "latejoin-replacement-ready.txt")) && lifetimePreserved && AuthenticatedRemote() == null, "fresh replacement process catalog ready before original-lifetime projectile creation");
                if (!PeerRecordExists(Path.Combine(folder, "latejoin-replacement-ready.txt")) || !lifetimePreserved || AuthenticatedRemote() != null) yield break;
            }
            // Creates an orb that seeks the enemy's main hurtbox and a ground zone 0.05 units
            // above the owner's foot, both with zero damage and force. These objects exist before
            // the client rejoins.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = Zenlelin.Habeas.Content.OrbProjectile, owner = owner.gameObject, position = enemy.corePosition - Vector3.forward * .25f, rotation = Quaternion.identity, target = enemy.mainHurtBox.gameObject, damage = 0, force = 0 });
            ProjectileManager.instance.FireProjectile(Zenlelin.Habeas.Content.GroundZoneProjectile, owner.footPosition + Vector3.up * .05f, Quaternion.identity, owner.gameObject, 0, 0, false);
            // Waits one fixed step so the new projectiles can be found by the search below.
            yield return new WaitForFixedUpdate();
            // Sorting puts orb projectiles before zone projectiles, so the id list sent to the
            // client follows that order.
            var projectiles = UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                .Where(p => p.owner == owner.gameObject && (p.GetComponent<Zenlelin.Habeas.OrbSeeking>() || p.GetComponent<Zenlelin.Habeas.CorruptGroundZone>()))
                .OrderBy(p => p.GetComponent<Zenlelin.Habeas.OrbSeeking>() ? 0 : 1).ToArray();
            string projectileIds = string.Join(",", projectiles.Select(p => p.GetComponent<NetworkIdentity>().netId.Value.ToString()).ToArray());
            Check(projectiles.Any(p => p.GetComponent<Zenlelin.Habeas.OrbSeeking>()) && projectiles.Any(p => p.GetComponent<Zenlelin.Habeas.CorruptGroundZone>()), "production orb and zone created before native latejoin");
            Write("LATEJOIN-EXISTING body=" + owner.GetComponent<NetworkIdentity>().netId + " projectileIds=" + projectileIds + " serverFixedTime=" + Time.fixedTime);
            // The creation time and projectile ids are stored in latejoinCreatedFixed and
            // latejoinClockIds before TickExtendedClock is called.
            latejoinCreatedFixed = Time.fixedTime;
            latejoinClockIds = projectiles.Select(p => p.GetComponent<NetworkIdentity>().netId.Value).ToArray();
            TickExtendedClock();
            // The connect record is bodyNetId|projectileIds|createdFixedTime, with the time
            // written in invariant culture so the peer can parse it.
            WritePeerRecord(Path.Combine(folder, "latejoin-connect.txt"), owner.GetComponent<NetworkIdentity>().netId.Value + "|" + projectileIds + "|" + latejoinCreatedFixed.ToString(CultureInfo.InvariantCulture));
            deadline = Time.realtimeSinceStartup + 90;
            while (!PeerRecordExists(Path.Combine(folder, "latejoin-client-complete.txt")) && Time.realtimeSinceStartup < deadline) yield return null;
            string complete = PeerRecordExists(Path.Combine(folder, "latejoin-client-complete.txt")) ? ReadPeerRecord(Path.Combine(folder, "latejoin-client-complete.txt")) : "missing";
            latejoinResult = complete.StartsWith("PASS|", StringComparison.Ordinal) ? "completed; see native ownership/expiry assertions and live coverage" : "failed: " + complete;
            // "|coverage=" is 10 characters long, so the coverage text starts 10 characters after
            // the marker. If there is no marker, latejoinCoverage is left unchanged.
            int marker = complete.IndexOf("|coverage=", StringComparison.Ordinal);
            if (marker >= 0) latejoinCoverage = complete.Substring(marker + 10);
            Check(complete.StartsWith("PASS|", StringComparison.Ordinal), "latejoin remote body/projectile evidence " + complete);
            Check(AuthenticatedRemote() != null && RoR2.Run.instance && serverRun && RoR2.Stage.instance && ((UnityEngine.Object)RoR2.Run.instance).GetInstanceID() == originalRunId, "latejoin native auth-ready connection in original live run");
            // The extra run and stop commands are sent only if a client is connected again.
            if (AuthenticatedRemote() != null)
            {
                var run = ExtendedCommand(owner, "run", "host");
                while (run.MoveNext()) yield return run.Current;
                var stop = ExtendedCommand(owner, "stop", "host");
                while (stop.MoveNext()) yield return stop.Current;
            }
            // Cleans up both fixtures after the latejoin checks.
            ownerMaster.DestroyBody(); NetworkServer.Destroy(ownerMaster.gameObject);
            enemyMaster.DestroyBody(); NetworkServer.Destroy(enemyMaster.gameObject);
        }

        /// <summary>
        /// Client side of the latejoin: it disconnects natively, waits for the offline scene to
        /// settle, reports the disconnect, and then either hands off to a fresh process or joins
        /// again from this one.
        /// </summary>
        private IEnumerator ExtendedReconnectClient()
        {
            var manager = RightNetworkManagerSystem.singleton;
            Write("LATEJOIN native Disconnect begin");
            // Disconnect on NetworkManagerSystem is called through reflection, using the same
            // binding flags as the other lookups.
            typeof(RightNetworkManagerSystem).GetMethod("Disconnect", flags).Invoke(manager, null);
            float deadline = Time.realtimeSinceStartup + 40;
            while ((NetworkClient.active || RoR2.Run.instance) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(!NetworkClient.active && !RoR2.Run.instance, "native client fully left previous run before latejoin");
            if (NetworkClient.active || RoR2.Run.instance)
            {
                // A failure record ends the host's 90 s wait for completion early.
                WritePeerRecord(Path.Combine(folder, "latejoin-client-complete.txt"), "FAIL|disconnect-timeout");
                yield break;
            }
            deadline = Time.realtimeSinceStartup + 35;
            // Waits until the offline scene is loaded and active and no run, stage or live body
            // remains, all within 35 s.
            while ((!UnityEngine.SceneManagement.SceneManager.GetActiveScene().isLoaded ||
                    UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != manager.offlineScene || RoR2.Run.instance || RoR2.Stage.instance ||
                    RoR2.CharacterBody.readOnlyInstancesList.Any(b => b)) && Time.realtimeSinceStartup < deadline)
                yield return null;
            // After that it needs 4.25 s of fixed time under the same deadline, so teardown that
            // finishes late still leaves the settle time counted.
            float settledFixed = Time.fixedTime;
            while (Time.fixedTime - settledFixed < 4.25f && Time.realtimeSinceStartup < deadline) yield return null;
            bool offlineSettled = UnityEngine.SceneManagement.SceneManager.GetActiveScene().isLoaded &&
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == manager.offlineScene &&
                !RoR2.Run.instance && !RoR2.Stage.instance && !RoR2.CharacterBody.readOnlyInstancesList.Any(b => b) &&
                Time.fixedTime - settledFixed >= 4.25f;
            Check(offlineSettled, "native offline scene teardown settled before reconnect scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            if (!offlineSettled)
            {
                WritePeerRecord(Path.Combine(folder, "latejoin-client-complete.txt"), "FAIL|offline-teardown-timeout");
                yield break;
            }
            // Clearing current and target makes ObserveExtendedEvidence return at once until a new
            // command arrives.
            current = null; target = null; floorMade = false;
            // This is the record the host waits for before checking that its run has survived.
            WritePeerRecord(Path.Combine(folder, "latejoin-disconnected.txt"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            // In fresh mode this process only requests a replacement, records a pending handoff
            // result, and finishes without joining again.
            if (FreshLatejoinRequested)
            {
                WritePeerRecord(Path.Combine(folder, "latejoin-replacement-request.txt"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                Write("LATEJOIN original client exits; replacement must use distinct OS process/profile and normal native authentication");
                latejoinResult = "handoff-pending-replacement; this process does not claim latejoin verification";
                Finish();
                yield break;
            }
            // Otherwise the same process joins again through ExtendedJoinClient.
            var join = ExtendedJoinClient();
            while (join.MoveNext()) yield return join.Current;
        }

        /// <summary>
        /// Runs in the replacement process. It must start with no client, server or run.
        /// </summary>
        private IEnumerator ExtendedFreshClient()
        {
            latejoinResult = "pending-fresh-native-join";
            Check(!NetworkClient.active && !NetworkServer.active && !RoR2.Run.instance, "fresh replacement has no previous native session");
            // The ready record ends the host's 240 s wait and lets it create the projectiles for
            // the latejoin.
            WritePeerRecord(Path.Combine(folder, "latejoin-replacement-ready.txt"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            var join = ExtendedJoinClient();
            while (join.MoveNext()) yield return join.Current;
            // Waits up to 240 s for the host's done record, then allows 2 s of real time before
            // returning.
            float completionDeadline = Time.realtimeSinceStartup + 240;
            while (!PeerRecordExists(Path.Combine(folder, "host-done.txt")) && Time.realtimeSinceStartup < completionDeadline) yield return null;
            Check(PeerRecordExists(Path.Combine(folder, "host-done.txt")), "fresh client observed bounded host completion");
            yield return new WaitForSecondsRealtime(2f);
        }
    }
}
