/*
 * Runs in-game checks for a two-peer session, with phases selected by the step name in current[2].
 * The Asteria rhythm phase loads a record written by a peer, makes the owning peer cast its
 * primary skill, and then watches rhythm stacks, buffs and accent visuals rise to five and fall
 * back to zero. The Asterius quality-of-life phase starts one movement state and measures how far
 * the body travels forward. The Tiamat grab-pair evidence is read by reflection. Each phase stores
 * its findings in instance fields every frame, and a later Check method turns those fields into
 * one pass result and a log line through Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EntityStates;
using RoR2;
using RoR2.Networking;
using AsteriusContent = Zenlelin.Asterius.Content;
using BullRush = Zenlelin.Asterius.BullRush;
using PantheonCombatController = Zenlelin.Pantheon.PantheonCombatController;

namespace Zenlelin.Pantheon
{
    internal sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Returns false only while the fixture is still unresolved, which happens when the record
        /// is missing, not ready, written for another actor, or when its victim is not yet found.
        /// Once asteriaRhythmReady is set, the record is never read again.
        /// </summary>
        private bool PrepareAsteriaRhythmLocal()
        {
            // Outside the rhythm phase there is nothing to prepare, so true lets the caller
            // continue.
            if (current == null || !AsteriaRhythmPhase(current[2])) return true;
            if (!asteriaRhythmReady)
            {
                // The record path depends on the numeric step index in current[0] and on this
                // body's network id.
                string path = AsteriaRhythmRecordPath(int.Parse(current[0]), target.netId.Value);
                if (!PeerRecordExists(path)) return false;
                asteriaRhythmRecord = JsonUtility.FromJson<AsteriaHookRecord>(ReadPeerRecord(path));
                // A record that names a different actor than the target's netId is rejected, so
                // the phase can only bind to its own body.
                if (asteriaRhythmRecord == null || !asteriaRhythmRecord.ready ||
                    asteriaRhythmRecord.actor != target.netId.Value) return false;
                // The host resolves the victim through the server's object table and a client
                // through ClientScene, because each peer holds its own copy of networked objects.
                GameObject victimObject = host
                    ? NetworkServer.FindLocalObject(new NetworkInstanceId(asteriaRhythmRecord.victim))
                    : ClientScene.FindLocalObject(new NetworkInstanceId(asteriaRhythmRecord.victim));
                asteriaRhythmVictim = victimObject ? victimObject.GetComponent<CharacterBody>() : null;
                if (!asteriaRhythmVictim) return false;
                asteriaRhythmReady = true;
            }
            return true;
        }

        /// <summary>
        /// Acts only on the peer with effective authority over the target. It freezes movement,
        /// sprint and jump, aims at the victim, and marks the phase invalid if the primary slot
        /// holds a skill other than Content.Skills[48].
        /// </summary>
        private void AsteriaRhythmOwnerInput()
        {
            if (current == null || !AsteriaRhythmPhase(current[2]) || !target ||
                !asteriaRhythmReady || !asteriaRhythmVictim ||
                !Util.HasEffectiveAuthority(target.gameObject)) return;
            target.inputBank.moveVector = Vector3.zero;
            target.isSprinting = false;
            target.inputBank.sprint.PushState(false);
            target.inputBank.jump.PushState(false);
            // The aim vector runs from the aim origin to the victim's core position and is
            // normalized, so every cast is aimed at the victim.
            target.inputBank.aimDirection =
                (asteriaRhythmVictim.corePosition - target.inputBank.aimOrigin).normalized;
            // No new cast is tried while any state machine is still running Skill48, so each cast
            // begins after the previous one has finished.
            if (asteriaRhythmCasts >= 5 || target.GetComponents<RoR2.EntityStateMachine>()
                .Any(value => value.state is Skill48))
            {
                return;
            }

            GenericSkill primary = target.skillLocator.primary;
            if (!primary || primary.skillDef != Content.Skills[48])
            {
                asteriaRhythmInvalid = true;
                return;
            }
            // Cast the owner's native primary skill; at most five casts are
            // counted.
            if (primary.ExecuteIfReady())
            {
                // The counter goes up only when ExecuteIfReady returns true, so attempts made
                // while the skill is not ready are not counted.
                asteriaRhythmCasts++;
                Write("ASTERIA RHYTHM actual native primary activation=" +
                    asteriaRhythmCasts + " authority=" +
                    Util.HasEffectiveAuthority(target.gameObject) +
                    " realTime=" + Time.realtimeSinceStartup);
            }
        }

        /// <summary>
        /// Runs every frame on each peer. It needs the visual, the combat controller, the character
        /// model and the model identity, and marks the phase invalid if any of them is missing. It
        /// records the visual's resources, checks the visuals once all counts reach five, and
        /// detects when everything has expired back to zero.
        /// </summary>
        private void ObserveAsteriaRhythm()
        {
            if (current == null || !AsteriaRhythmPhase(current[2]) ||
                !target || !asteriaRhythmReady) return;
            var modelTransform = target.modelLocator ? target.modelLocator.modelTransform : null;
            var identity = modelTransform ? modelTransform.GetComponent<ModelIdentity>() : null;
            var visual = modelTransform ? modelTransform.GetComponent<AsteriaRhythmVisual>() : null;
            var model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            var controller = target.GetComponent<PantheonCombatController>();
            if (!visual || !controller || !model || !identity)
            {
                asteriaRhythmInvalid = true;
                return;
            }
            // The visual and every live resource it reports are added to asteriaOwnedResources
            // only once; null or destroyed entries are skipped.
            if (!asteriaOwnedResources.Contains(visual)) asteriaOwnedResources.Add(visual);
            var resources = new List<UnityEngine.Object>(); visual.CollectOwnedResources(resources);
            foreach (var value in resources) if (value && !asteriaOwnedResources.Contains(value)) asteriaOwnedResources.Add(value);

            // The five-stack check runs only when the controller, the native buff count and both
            // visual level counters all read exactly 5.
            if (controller.RhythmStacks == 5 && target.GetBuffCount(Combat.Rhythm) == 5 &&
                visual.Levels == 5 && visual.ObservedBuffLevels == 5)
            {
                // Accents are expected only when reduced effects are off and the model is not
                // invisible. For example, with ReducedEffects true the expected accent count is 0
                // rather than 5.
                bool visible = !Plugin.ReducedEffects.Value &&
                    model.visibility != VisibilityLevel.Invisible;
                bool ok = visual.Owner == target && visual.VisibleAccentCount == (visible ? 5 : 0);
                // A remote client may have native buff 5 and internal 5 levels
                // but no cosmetic array when reduced-effects is true.
                if (!host && !Plugin.ReducedEffects.Value)
                    ok &= visible && visual.VisibleAccentCount == 5;
                // Each slot must sit within 1 mm of bone "chain." + (slot*2+1), so slot 0 uses
                // chain.1 and slot 4 uses chain.9. There must also be exactly one mesh with 30
                // vertices and 120 triangle indices (40 triangles), plus exactly one material.
                if (visible)
                {
                    ok &= visual.Initialized;
                    for (int slot = 0; slot < 5; slot++)
                    {
                        int bone = Array.IndexOf(identity.Names, "chain." + (slot * 2 + 1));
                        ok &= bone >= 0 && identity.Bones[bone] &&
                              Vector3.Distance(visual.AnchorWorld(slot), identity.Bones[bone].position) < 0.001f;
                    }
                    ok = ok && resources.OfType<Mesh>().Count() == 1 &&
                        resources.OfType<Mesh>().All(mesh => mesh.vertexCount == 30 && mesh.triangles.Length == 120) &&
                        resources.OfType<Material>().Count() == 1;
                }
                if (ok)
                {
                    asteriaRhythmFive = true;
                    // The time of the first successful five-stack frame is kept, and later passing
                    // frames do not move it.
                    if (asteriaRhythmFiveAt < 0f) asteriaRhythmFiveAt = Time.realtimeSinceStartup;
                }
                else asteriaRhythmInvalid = true;
            }
            // The rhythm counts as restored only when stacks, buff count, both visual levels and
            // visible accents are all zero in the same frame.
            bool restored = controller.RhythmStacks == 0 && target.GetBuffCount(Combat.Rhythm) == 0 &&
                visual.Levels == 0 && visual.ObservedBuffLevels == 0 &&
                visual.VisibleAccentCount == 0;
            // Expiry is accepted only after five stacks were seen, more than 4.05 s of real time
            // have passed since, and everything reads zero.
            if (asteriaRhythmFive && asteriaRhythmFiveAt >= 0f &&
                Time.realtimeSinceStartup - asteriaRhythmFiveAt > 4.05f && restored)
                asteriaRhythmExpired = true;
            // The log line is limited to about one every 0.1 s of real time.
            if (Time.realtimeSinceStartup >= asteriaRhythmNextLog)
            {
                asteriaRhythmNextLog = Time.realtimeSinceStartup + 0.1f;
                Write("ASTERIA RHYTHM actual body=" + target.netId +
                    " authority=" + Util.HasEffectiveAuthority(target.gameObject) +
                    " controller=" + controller.RhythmStacks + " nativeBuff=" +
                    target.GetBuffCount(Combat.Rhythm) + " visualLevels=" +
                    visual.Levels + " accents=" + visual.VisibleAccentCount +
                    " modelVisibility=" + model.visibility +
                    " reduced=" + Plugin.ReducedEffects.Value +
                    " five=" + asteriaRhythmFive + " expired=" + asteriaRhythmExpired +
                    " activeFixtureCasts=" + asteriaRhythmCasts);
            }
        }

        /// <summary>
        /// Returns true outside the phase. Inside it, a pass needs readiness, a confirmed
        /// five-stack, a confirmed expiry, no invalid mark and a victim that is still alive. The
        /// authoritative peer must also have counted exactly five accepted casts.
        /// </summary>
        private bool CheckAsteriaRhythm()
        {
            if (current == null || !AsteriaRhythmPhase(current[2])) return true;
            bool ok = asteriaRhythmReady && asteriaRhythmFive && asteriaRhythmExpired &&
                !asteriaRhythmInvalid && asteriaRhythmVictim && asteriaRhythmVictim.healthComponent.alive;
            if (target && Util.HasEffectiveAuthority(target.gameObject)) ok &= asteriaRhythmCasts == 5;
            // The host must count exactly five hits, the last one more than
            // four seconds ago.
            if (host)
                ok &= asteriaRhythmHits == 5 && Time.fixedTime - asteriaRhythmLastHit > 4.05f;
            // The result is logged on every peer whether it passed or failed.
            Write("ASTERIA RHYTHM terminal pass=" + ok + " actualFive=" +
                asteriaRhythmFive + " naturalExpiryAfter4s=" + asteriaRhythmExpired +
                " nativeServerHits=" + asteriaRhythmHits + " acceptedOwnerCasts=" + asteriaRhythmCasts +
                " reduced=" + Plugin.ReducedEffects.Value +
                " noBuffOrStockWrites=True");
            return ok;
        }

        /// <summary>
        /// Removes the hit observer so it stops counting, destroys the victim's body and then its
        /// master across the network, and clears the victim, the record and the hit tracking. Flags
        /// such as the ready, five and expired marks are not touched here.
        /// </summary>
        private void CleanupAsteriaRhythmFixture()
        {
            if (asteriaRhythmHitObserver != null)
            {
                CombatEvents.Hit -= asteriaRhythmHitObserver;
                asteriaRhythmHitObserver = null;
            }
            if (asteriaRhythmMaster)
            {
                asteriaRhythmMaster.DestroyBody();
                NetworkServer.Destroy(asteriaRhythmMaster.gameObject);
                asteriaRhythmMaster = null;
            }
            asteriaRhythmVictim = null; asteriaRhythmRecord = null;
            asteriaRhythmHits = 0; asteriaRhythmLastHit = 0f;
        }

        /// <summary>
        /// True only when Animation072SkillsRequested is set, current[3] is "asterius" and the step
        /// name starts with "asterius-qol-" under ordinal comparison.
        /// </summary>
        private bool AsteriusQoLPhase => Animation072SkillsRequested && current != null &&
            current[3] == "asterius" && current[2].StartsWith("asterius-qol-", StringComparison.Ordinal);
        /// <summary>
        /// Clears the issued and seen flags and destroys the wall at once with DestroyImmediate, so
        /// nothing is left for the next step.
        /// </summary>
        private void ResetAsteriusQoL()
        {
            asteriusQoLIssued = asteriusQoLSeen = false;
            if (asteriusQoLWall) UnityEngine.Object.DestroyImmediate(asteriusQoLWall);
            asteriusQoLWall = null;
        }
        /// <summary>
        /// Runs every frame. On the anchor step it first builds a world-layer wall 8×10×0.25 at (0,
        /// 1004, 19), and Physics.SyncTransforms makes it collide at once. After 0.3 s from
        /// commandAt it records the start position and layer a single time, and the authoritative
        /// peer then starts the step.
        /// </summary>
        private void TickAsteriusQoLOwner()
        {
            if (!AsteriusQoLPhase || !target) return;
            string step = current[2];
            float elapsed = Time.realtimeSinceStartup - commandAt;
            // Create the disposable wall on both peers before the anchor step
            // is issued.
            if (step == "asterius-qol-anchor" && !asteriusQoLWall)
            {
                asteriusQoLWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                asteriusQoLWall.name = "AsteriusPeerQoLWorldWall";
                asteriusQoLWall.layer = LayerIndex.world.intVal;
                asteriusQoLWall.transform.position = new Vector3(0f, 1004f, 19f);
                asteriusQoLWall.transform.localScale = new Vector3(8f, 10f, 0.25f);
                Physics.SyncTransforms();
            }
            // asteriusQoLIssued, the start foot position and the initial layer are set before the
            // authority test, so peers without authority also record the baseline that
            // CheckAsteriusQoL compares against.
            if (asteriusQoLIssued || elapsed < 0.3f) return;
            asteriusQoLIssued = true;
            asteriusQoLStart = target.footPosition;
            asteriusQoLInitialLayer = target.gameObject.layer;
            if (!Util.HasEffectiveAuthority(target.gameObject)) return;
            target.inputBank.moveVector = Vector3.zero;
            target.inputBank.aimDirection = Vector3.forward;
            target.isSprinting = false;
            // First throws if the body has no state machine named "Body".
            var machine = target.GetComponents<RoR2.EntityStateMachine>().First(value => value.customName == "Body");
            // The reset step teleports to (0, 1000, 0) and zeroes velocity. The rush step enters
            // BullRush, the leap step enters Earthbreaker, and any other step, such as anchor,
            // enters IronAnchor.
            if (step == "asterius-qol-reset")
            {
                TeleportHelper.TeleportBody(target, new Vector3(0f, 1000f, 0f));
                target.characterMotor.velocity = Vector3.zero;
            }
            else machine.SetNextState(step == "asterius-qol-rush"
                ? (EntityState)new Zenlelin.Asterius.BullRush()
                : step == "asterius-qol-leap"
                    ? new Zenlelin.Asterius.Earthbreaker() : new Zenlelin.Asterius.IronAnchor());
        }
        /// <summary>
        /// The flag is combined with |=, so a single frame in any of the three states keeps
        /// asteriusQoLSeen true for the rest of the step.
        /// </summary>
        private void ObserveAsteriusQoL()
        {
            if (!AsteriusQoLPhase || !target || !asteriusQoLIssued) return;
            var machine = target.GetComponents<RoR2.EntityStateMachine>().First(value => value.customName == "Body");
            asteriusQoLSeen |= machine.state is BullRush ||
                machine.state is Zenlelin.Asterius.Earthbreaker ||
                machine.state is Zenlelin.Asterius.IronAnchor;
        }
        /// <summary>
        /// Travel is the foot displacement projected on world forward. For example, a start z of 2
        /// and an end z of 18 give a travel of 16. That passes the rush band (15.3–16.7), fails the
        /// leap band (11.3–12.7) and fails the anchor band (16.8–18.4). The reset step only needs
        /// the foot within 0.3 of (0, 1000, 0).
        /// </summary>
        private bool CheckAsteriusQoL()
        {
            if (!AsteriusQoLPhase) return true;
            string step = current[2];
            float travel = Vector3.Dot(target.footPosition - asteriusQoLStart, Vector3.forward);
            bool restored = step == "asterius-qol-reset"
                ? Vector3.Distance(target.footPosition, new Vector3(0f, 1000f, 0f)) < .3f
                : asteriusQoLSeen && target.gameObject.layer == asteriusQoLInitialLayer &&
                    (step == "asterius-qol-rush" ? travel > 15.3f && travel < 16.7f :
                    step == "asterius-qol-leap" ? travel > 11.3f && travel < 12.7f :
                    travel > 16.8f && travel < 18.4f);
            // The prefab layer is logged next to the initial and final layers, so a layer change
            // left in place by a state can be traced.
            Write("ASTERIUS QOL peer phase=" + step + " nativeTravel=" + travel +
                " stateSeen=" + asteriusQoLSeen + " authority=" +
                Util.HasEffectiveAuthority(target.gameObject) + " originalLayer=" +
                asteriusQoLInitialLayer + " prefabLayer=" + AsteriusContent.Body.layer +
                " layer=" + target.gameObject.layer + " finalFoot=" + target.footPosition);
            return restored;
        }

        /// <summary>
        /// The validity flags start true and are only narrowed with &amp;= later. A NaN release
        /// snapshot time means no snapshot time has been recorded yet.
        /// </summary>
        private void ResetAttachmentEvidence()
        {
            ResetReleaseEvidence();
            pairOriginalIgnored = null;
            pairBaselineCaptured = pairSeen = pairReleased = pairSnapshotResumed = false;
            pairIdentityValid = pairFilterValid = true;
            pairPredictionSamples = pairPostAssociationHits = 0;
            pairPredictionMax = 0f; pairReleaseSnapshotTime = float.NaN;
            pairGeneration = 0u;
        }
        // The pair diagnostic of TiamatGrabPair is read reflectively.
        private static object ReadPairDiagnostic(CharacterBody owner)
        {
            var type = typeof(ValidationMin2Peers).Assembly.GetType("Zenlelin.Pantheon.TiamatGrabPair");
            var method = type == null ? null : type.GetMethod("TryGetDiagnostic", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return null;
            // The second slot receives the out value, which is returned only when TryGetDiagnostic
            // returns true. A missing type or method also gives null.
            object[] args = { owner, null };
            return (bool)method.Invoke(null, args) ? args[1] : null;
        }
        /// <summary>
        /// Reads a named instance field by reflection. It throws MissingFieldException when the
        /// field is absent, and the cast throws if the field holds another type.
        /// </summary>
        private static T PairValue<T>(object value, string name)
        {
            var field = value.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(value.GetType().FullName, name);
            return (T)field.GetValue(value);
        }
        /// <summary>
        /// Runs every frame during the grab. It takes one baseline of the owner's ignored
        /// rigidbodies before any association, checks pair identity and prediction while the pair
        /// is active, and after release watches for the victim's network snapshots to advance
        /// again.
        /// </summary>
        private void ObserveAttachmentEvidence(TiamatFlameChokeState state)
        {
            if (!target || !tiamatVictim || !target.characterMotor) return;
            object diagnostic = ReadPairDiagnostic(target);
            ObserveReleaseEvidence(diagnostic);
            bool active = diagnostic != null && PairValue<bool>(diagnostic, "active");
            if (!pairBaselineCaptured && !active && !pairSeen)
            {
                // The baseline is a copy, and a null collection becomes an empty array, matching
                // how CheckAttachmentEvidence treats null.
                pairOriginalIgnored = target.characterMotor.ignoredRigidbodies == null
                    ? new Rigidbody[0] : target.characterMotor.ignoredRigidbodies.ToArray();
                pairBaselineCaptured = true;
            }
            if (active)
            {
                bool first = !pairSeen;
                // Cache pruning is checked once per association, on its first active frame.
                if (first) CheckActualPairCachePruning();
                uint generation = PairValue<uint>(diagnostic, "generation");
                // Owner and victim ids must match, and the generation must be nonzero and stay the
                // same across frames. For example, generation 7 followed by generation 8 in one
                // association clears pairIdentityValid.
                pairIdentityValid &= PairValue<uint>(diagnostic, "ownerId") == target.netId.Value &&
                    PairValue<uint>(diagnostic, "victimId") == tiamatVictim.netId.Value && generation != 0u &&
                    (!pairSeen || pairGeneration == generation);
                pairGeneration = generation;
                pairSeen = true;
                var capsule = tiamatVictim.GetComponent<CapsuleCollider>();
                if (first)
                {
                    Write("TIAMAT-EXACT-PAIR-RIGIDBODY capsule=" +
                        (capsule ? capsule.GetInstanceID().ToString() : "missing") +
                        " attachedRigidbody=" +
                        (capsule && capsule.attachedRigidbody ? capsule.attachedRigidbody.GetInstanceID().ToString() : "null"));
                }
                // On clients the victim's capsule must be excluded from the owner motor's
                // collisions for every active frame.
                if (capsule && !NetworkServer.active)
                    pairFilterValid &= !target.characterMotor.IsColliderValidForCollisions(capsule);
                if (PairValue<bool>(diagnostic, "predictionActive"))
                {
                    var network = tiamatVictim.GetComponent<CharacterNetworkTransform>();
                    // While prediction is active, this client must hold no authority over the
                    // victim, and the victim's inner motor must be disabled.
                    pairIdentityValid &= !NetworkServer.active && !Util.HasEffectiveAuthority(tiamatVictim.gameObject) &&
                        !tiamatVictim.characterMotor.hasEffectiveAuthority &&
                        network && !network.hasEffectiveAuthority && !tiamatVictim.characterMotor.Motor.enabled;
                    var modelTransform = target.modelLocator ? target.modelLocator.modelTransform : null;
                    var identity = modelTransform ? modelTransform.GetComponent<ModelIdentity>() : null;
                    int handBone = identity ? Array.IndexOf(identity.Names, "hand.r") : -1;
                    // Palm distance is sampled only during the Hold phase, between 20% and 80% of
                    // its progress.
                    if (handBone >= 0 && state != null && state.GrabPhase == TiamatGrabPhase.Hold &&
                        state.PhaseProgress >= .2f && state.PhaseProgress <= .8f)
                    {
                        // Measure the victim's core against the palm of the
                        // right hand.
                        var palm = identity.Bones[handBone].TransformPoint(new Vector3(.025f, -.12f, .065f));
                        float distance = Vector3.Distance(palm, tiamatVictim.corePosition);
                        pairPredictionSamples++;
                        pairPredictionMax = Mathf.Max(pairPredictionMax, distance);
                        pairIdentityValid &= !float.IsNaN(distance) && !float.IsInfinity(distance);
                    }
                }
            }
            else if (pairSeen)
            {
                // The first released frame stores the newest snapshot server time. A NaN read
                // stays NaN and is tried again on the next frame, and any later greater time marks
                // the snapshots as resumed.
                pairReleased = true;
                var network = tiamatVictim.GetComponent<CharacterNetworkTransform>();
                var field = typeof(CharacterNetworkTransform).GetField("newestNetSnapshot", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object snapshot = network && field != null ? field.GetValue(network) : null;
                float serverTime = snapshot == null ? float.NaN : PairValue<float>(snapshot, "serverTime");
                if (float.IsNaN(pairReleaseSnapshotTime)) pairReleaseSnapshotTime = serverTime;
                else if (!float.IsNaN(serverTime) && serverTime > pairReleaseSnapshotTime) pairSnapshotResumed = true;
            }
        }
        /// <summary>
        /// Counts a call only while the pair is active, and CheckAttachmentEvidence fails if any
        /// such call was counted.
        /// </summary>
        private void CountPostAssociationCollision()
        {
            object diagnostic = ReadPairDiagnostic(target);
            if (diagnostic != null && PairValue<bool>(diagnostic, "active")) pairPostAssociationHits++;
        }

        /// <summary>
        /// Runs on clients only. When the previously cached victim id differs from the current one
        /// and its object no longer exists locally, it prunes the cache through reflection and
        /// checks that the old id is gone and the current id is kept. The current id is then
        /// remembered for the next association.
        /// </summary>
        private void CheckActualPairCachePruning()
        {
            if (NetworkServer.active || !tiamatVictim) return;
            uint currentId = tiamatVictim.netId.Value;
            var type = typeof(ValidationMin2Peers).Assembly.GetType("Zenlelin.Pantheon.TiamatGrabPair");
            var prune = type == null ? null : type.GetMethod("PruneMissingVictims", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var has = type == null ? null : type.GetMethod("HasCachedVictim", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (previousActualCachedVictim != 0u && previousActualCachedVictim != currentId &&
                !ClientScene.FindLocalObject(new NetworkInstanceId(previousActualCachedVictim)))
            {
                bool reflected = prune != null && has != null;
                // oldCached is read before pruning and is used only for the log line.
                bool oldCached = reflected && (bool)has.Invoke(null, new object[] { previousActualCachedVictim });
                int removed = reflected ? (int)prune.Invoke(null, null) : 0;
                bool oldRemoved = reflected && !(bool)has.Invoke(null, new object[] { previousActualCachedVictim });
                bool currentRetained = reflected && (bool)has.Invoke(null, new object[] { currentId });
                Check(reflected && oldRemoved && currentRetained,
                    "actual native destroyed victim cache pruned; current live episode retained");
                Write("TIAMAT-ACTUAL-CACHE-PRUNE destroyedId=" + previousActualCachedVictim +
                    " destroyedObjectAbsent=True oldCachedBefore=" + oldCached + " removed=" +
                    removed + " oldAbsentAfter=" + oldRemoved + " actualLiveId=" + currentId +
                    " liveRetained=" + currentRetained + " syntheticIds=False");
            }
            previousActualCachedVictim = currentId;
        }

        /// <summary>
        /// On the host, prediction and snapshot checks are skipped. On a client the pass also needs
        /// resumed snapshots and at least three palm samples, with the largest at or below 0.08.
        /// For example, 5 samples with a maximum of 0.05 pass, while a maximum of 0.09 fails.
        /// </summary>
        private bool CheckAttachmentEvidence()
        {
            bool ignoredCollectionRestored = pairBaselineCaptured && target && target.characterMotor &&
                (target.characterMotor.ignoredRigidbodies ?? new Rigidbody[0]).SequenceEqual(pairOriginalIgnored);
            bool clientSnapshot = !NetworkServer.active;
            bool ok = pairSeen && pairIdentityValid && pairFilterValid && pairReleased &&
                ignoredCollectionRestored && pairPostAssociationHits == 0 &&
                (!clientSnapshot || pairSnapshotResumed) &&
                (!clientSnapshot || pairPredictionSamples >= 3 && pairPredictionMax <= .08f);
            Write("TIAMAT-ATTACHMENT-EVIDENCE exactPair=" + pairIdentityValid +
                " generation=" + pairGeneration + " associationSeen=" + pairSeen +
                " collisionFilter=" + pairFilterValid +
                " postAssociationCapsuleHits=" + pairPostAssociationHits +
                " predictionSamples=" + pairPredictionSamples +
                " actualNativeCorePalmMax=" + pairPredictionMax.ToString("F4") +
                " released=" + pairReleased + " exactIgnoredBodyArrayRestored=" + ignoredCollectionRestored +
                " nativeSnapshotResumed=" + pairSnapshotResumed +
                " scope=normal-release-only interruptTeleportDeathWorldCases=not-exercised");
            // Because of short-circuit evaluation, CheckReleaseEvidence runs only when ok is
            // already true.
            return ok && CheckReleaseEvidence();
        }

        /// <summary>
        /// Requires the motor, the network transform and a readable hasEffectiveAuthority property.
        /// Both of their cached authority flags must equal Util.HasEffectiveAuthority.
        /// </summary>
        private bool CheckNativePeerAuthority(CharacterBody body, string point)
        {
            var motor = body ? body.characterMotor : null;
            var network = body ? body.GetComponent<CharacterNetworkTransform>() : null;
            bool util = body && Util.HasEffectiveAuthority(body.gameObject);
            var property = typeof(CharacterNetworkTransform).GetProperty("hasEffectiveAuthority", flags);
            object networkAuthority = network && property != null
                ? property.GetValue(network, null) : null;
            // If the property cannot be read through reflection the value is not a bool, and the
            // check fails.
            bool readable = networkAuthority is bool;
            bool ok = motor && network && readable && motor.hasEffectiveAuthority == util &&
                (bool)networkAuthority == util;
            string line = "NATIVE-AUTHORITY " + point + " body=" +
                (body ? body.netId.ToString() : "none") + " Util=" + util +
                " motorCached=" + (motor ? motor.hasEffectiveAuthority.ToString() : "missing") +
                " networkCached=" + (readable ? networkAuthority.ToString() : "unknown") +
                " motorComponentEnabled=" + (motor && motor.enabled) +
                " innerMotorEnabled=" + (motor && motor.Motor && motor.Motor.enabled) +
                " " + NativePeerMotionDiagnostics(body);
            // A success is only written; only a mismatch is reported through
            // Check.
            if (ok) Write(line);
            else Check(false, line);
            return ok;
        }

        /// <summary>
        /// Builds a text summary of the root, motor tick and transient positions and the newest
        /// snapshot, all formatted with four decimals. Any value that cannot be found is shown as
        /// "unknown" or "none".
        /// </summary>
        private static string NativePeerMotionDiagnostics(CharacterBody body)
        {
            if (!body) return "body=missing";
            var motor = body.characterMotor;
            var network = body.GetComponent<CharacterNetworkTransform>();
            var field = typeof(CharacterNetworkTransform).GetField("newestNetSnapshot", flags);
            object snapshot = network && field != null ? field.GetValue(network) : null;
            string position = "unknown", serverTime = "unknown";
            if (snapshot != null)
            {
                var snapshotType = snapshot.GetType();
                var positionField = snapshotType.GetField("position", flags);
                var timeField = snapshotType.GetField("serverTime", flags);
                if (positionField != null) position = ((Vector3)positionField.GetValue(snapshot)).ToString("F4");
                if (timeField != null) serverTime = ((float)timeField.GetValue(snapshot)).ToString("F4");
            }
            return "root=" + body.transform.position.ToString("F4") +
                " initialTick=" + (motor && motor.Motor ? motor.Motor.InitialTickPosition.ToString("F4") : "none") +
                " transient=" + (motor && motor.Motor ? motor.Motor.TransientPosition.ToString("F4") : "none") +
                " newestSnapshot=" + position +
                " snapshotServerTime=" + serverTime;
        }

        /// <summary>
        /// The command line is searched again each time the property is read.
        /// </summary>
        private static bool TiamatCleanupRequested => Environment.GetCommandLineArgs()
            .Contains("--pantheon-net-tiamat-cleanup");
        /// <summary>
        /// Unlike the QoL wall, the probe and the wall are removed with Destroy, which takes effect
        /// after the current frame. cleanupNoDrag and cleanupExactPair start true, and every other
        /// flag starts false.
        /// </summary>
        private void ResetCleanupEvidence()
        {
            cleanupOwner = cleanupVictim = null; cleanupIgnored = null;
            if (cleanupTeleportProbe) UnityEngine.Object.Destroy(cleanupTeleportProbe);
            cleanupTeleportProbe = null;
            cleanupCast = cleanupAction = cleanupAssociated = cleanupClear =
                cleanupRestored = cleanupTeleported = cleanupSnapshotAdvanced = false;
            cleanupNoDrag = true; cleanupLastSnapshot = float.NaN;
            cleanupExactPair = true; cleanupOwnerId = cleanupVictimId = cleanupGeneration = 0u;
            cleanupNextTrace = 0f; cleanupTraceCount = 0;
            if (cleanupWall) UnityEngine.Object.Destroy(cleanupWall);
            cleanupWall = null;
        }
    }
}
