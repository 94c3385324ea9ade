/*
 * Watches one target character during test phases named by current[2] and folds each observation
 * into sticky flags that only ever turn on. ObserveAsteria0713 runs repeatedly: it reads skill
 * states, animation clips, motion, bone positions and chain visuals, and calls
 * ObserveAsteriaNativeImpacts and RecordAsteria0713VisualInvalid along the way. CheckAsteria0713
 * then turns the flags into a per-phase verdict. The peer with authority writes one record file
 * per swing, and other peers read those files back in the check to confirm they saw the same
 * swings. Asteria0713CleanupWitness runs after the fixture is destroyed and confirms that every
 * visual and resource collected by the observers is gone.
 */
using EntityStates;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Facepunch.Steamworks;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using CharacterCamera = RoR2.CameraRigController;

namespace Zenlelin.Pantheon {
    internal sealed partial class ValidationMin2Peers : MonoBehaviour {
        private void ObserveAsteria0713() {
            // Assumes current holds at least three entries, with current[2] as the phase name; any
            // other phase, a missing target or no request makes the call do nothing.
            if (!Asteria0713Requested || target == null || current == null || !Asteria0713Phase(current[2])) return;
            Transform model = target.modelLocator != null ? target.modelLocator.modelTransform : null;
            ModelMotion motion = model != null ? model.GetComponent<ModelMotion>() : null; var rendererModel = model != null ? model.GetComponent<CharacterModel>() : null;
            // A frame counts as visible only on a non-host peer, only when the animation callback
            // has produced a frame newer than the last observed one, and only while the camera is
            // clear and the model is visible with fade at least 0.95. Host frames never count,
            // which matches the host exemptions in CheckAsteria0713.
            var visibleFrame = !host && animationBody == target && animationCallback && animationFrames > asteriaObservedCaptureFrames && animationCamera != null && animationCamera.clear && rendererModel != null && rendererModel.visibility == VisibilityLevel.Visible && rendererModel.oldFade >= 0.95f;
            // The frame count is stored on every call, visible or not, so the next visible frame
            // must be newer than this one.
            asteriaObservedCaptureFrames = animationFrames;
            ModelIdentity identity = model != null ? model.GetComponent<ModelIdentity>() : null;
            // A negative index means the phase is not tied to one skill. Skill ids are 48 plus the
            // index, so index 3 checks skill 51.
            int index = Asteria0713Index(current[2]);
            PantheonSkillState[] states = target.GetComponents<EntityStateMachine>().Select(
                delegate(EntityStateMachine m) { return m.state; }).OfType<PantheonSkillState>().Where(delegate(PantheonSkillState s) { return s.Spec != null; }).ToArray();
            bool typed = index >= 0 && states.Any(delegate(PantheonSkillState s) { return s.Spec.Id == 48 + index; });
            // asteriaExited is set only when the skill state was seen earlier and is now gone, so
            // a passing phase must both enter and leave the state.
            asteriaTyped |= typed; if (asteriaTyped && !typed) asteriaExited = true;
            if (motion != null && index >= 0) {
                // The expected clip is "skill-" plus a two-digit index, so index 7 expects
                // "skill-07". Index 0 also accepts its backhand clip, "skill-00-back".
                var activePose = motion.ActiveSkill == 48 + index && motion.RetargetActive && (motion.ActiveRetargetClip == "skill-" + index.ToString("D2") || (index == 0 && motion.ActiveRetargetClip == "skill-00-back"));
                asteriaPose |= activePose; if (visibleFrame) asteriaVisiblePose |= activePose;
            }
            // Forehand and backhand variants are tracked only for skill 48, the index 0 primary.
            foreach (PantheonSkillState s in states.Where(delegate(PantheonSkillState state) { return state.Spec.Id == 48; })) {
                bool backhand = s.PresentationBackhand; asteriaBackhand |= backhand; asteriaForehand |= !backhand;
                if (motion != null && motion.ActiveSkill == 48 && motion.RetargetActive) {
                    asteriaBackhandPose |= backhand && motion.ActiveRetargetClip == "skill-00-back"; asteriaForehandPose |= !backhand && motion.ActiveRetargetClip == "skill-00";
                    if (visibleFrame) { asteriaVisibleBackhand |= backhand && motion.ActiveRetargetClip == "skill-00-back"; asteriaVisibleForehand |= !backhand && motion.ActiveRetargetClip == "skill-00"; }
                }
                // HashSet.Add returns false for a state seen before, so each swing state instance
                // is checked, recorded and logged only once.
                if (!asteriaObservedSwings.Add(s)) continue;
                // The live state is serialized and read into a fresh Skill48 that shares its outer
                // machine, as a round trip through the network codec.
                NetworkWriter writer = new NetworkWriter(); s.OnSerialize(writer); Skill48 observed = new Skill48 { outer = s.outer }; observed.OnDeserialize(new NetworkReader(writer.ToArray()));
                // The squared-distance tolerance of 0.000001 allows a direction error of about
                // 0.001 per swing.
                bool valid = observed.PresentationBackhand == backhand && (observed.PresentationDirection - s.PresentationDirection).sqrMagnitude < 0.000001f; asteriaInvalid |= !valid;
                asteriaSwingVariants.Add(backhand);
                // The authority peer writes "back" or "fore" to a file named from current[0], the
                // net id and the swing ordinal. CheckAsteria0713 rebuilds the same name on other
                // peers, so the ordinals must line up in order.
                if (Util.HasEffectiveAuthority(target.gameObject)) WritePeerRecord(Path.Combine(folder, "asteria-swing-" + current[0] + "-" + target.netId.Value + "-" + asteriaSwingVariants.Count + ".txt"), backhand ? "back" : "fore");
                Write("ASTERIA0713 actual swing codec pass=" + valid + " phase=" + current[2] + " ordinal=" + asteriaObservedSwings.Count + " backhand=" + backhand + " direction=" + s.PresentationDirection.ToString("F5") + " authority=" + Util.HasEffectiveAuthority(target.gameObject) + " fixedTime=" + Time.fixedTime);
            }
            // Rising and falling ignore any frame where the sampler reports a reset, so a reset
            // does not count as vertical motion.
            CharacterMotor motor = target.characterMotor; Vector3 observedVelocity = asteriaObservedMotion.Sample(target);
            // The vertical thresholds are ±0.2. Landing needs airborne to have been seen first, so
            // a body that was always grounded never lands.
            if (motor != null) { asteriaAir |= !motor.isGrounded; asteriaRising |= !asteriaObservedMotion.ResetThisFrame && !motor.isGrounded && observedVelocity.y > 0.2f;
                asteriaFalling |= !asteriaObservedMotion.ResetThisFrame && !motor.isGrounded && observedVelocity.y < -0.2f; asteriaLanded |= asteriaAir && motor.isGrounded;
                asteriaAirPrimarySeen |= !motor.isGrounded && states.Any(delegate(PantheonSkillState s) { return s.Spec.Id == 48; });
                var airPoseActive = !motor.isGrounded && motion != null && motion.ActiveSkill == 48 && motion.RetargetActive && (motion.ActiveRetargetClip == "skill-00" || motion.ActiveRetargetClip == "skill-00-back");
                asteriaAirPose |= airPoseActive; if (visibleFrame) asteriaVisibleAirPrimary |= airPoseActive; }
            // Running needs the run locomotion, a move blend above 0.1 and a distance above 1, all
            // on the same call.
            asteriaRun |= motion != null && motion.Locomotion == "run" && motion.MoveBlend > 0.1f && distance > 1f;
            // A single bone with a NaN or infinite position fails the whole phase.
            if (identity != null && identity.Bones != null) foreach (Transform bone in identity.Bones) if (bone != null && !AsteriaFinite(bone.position)) asteriaInvalid = true;
            PantheonCombatController controller = target.GetComponent<PantheonCombatController>();
            ObserveAsteriaNativeImpacts(controller);
            // Chains come from two places: the controller's owned visuals for the current skill,
            // and state visual components on the body. Distinct below removes a chain that appears
            // in both.
            IEnumerable<AsteriaChainVisual> chains = controller != null && index >= 0 ? controller.OwnedVisuals.Where(delegate(CombatVisual v) { return v != null && v.SkillId == 48 + index; }).Select(delegate(CombatVisual v) { return v.AsteriaVisual; }) : Enumerable.Empty<AsteriaChainVisual>();
            if (index >= 0) chains = chains.Concat(target.GetComponents<AsteriaStateVisual>().Where(delegate(AsteriaStateVisual v) { return v != null && v.Visual != null && v.Visual.SkillId == 48 + index; }).Select(delegate(AsteriaStateVisual v) { return v.Visual; }));
            foreach (AsteriaChainVisual chain in chains.Where(delegate(AsteriaChainVisual v) { return v != null && v.Initialized; }).Distinct()) {
                // Every chain seen, and every resource it reports, is kept for the cleanup
                // witness, whether or not it passes.
                if (!asteriaVisualOwners.Contains(chain)) asteriaVisualOwners.Add(chain); var ownedResources = new List<UnityEngine.Object>(); chain.CollectOwnedResources(ownedResources);
                foreach (var owned in ownedResources) if (owned != null && !asteriaOwnedResources.Contains(owned)) asteriaOwnedResources.Add(owned);
                asteriaLastVisual = chain;
                // Only chains that render something, or that have a completed pose and are not
                // retired, are judged.
                if (chain.RendererCount != 0 || (chain.LastPoseFrame >= 0 && !chain.Retired)) {
                    bool sameFramePose = chain.LastPoseFrame == Time.frameCount;
                    // Drift is the larger of the grip and tip movements between geometry sampling
                    // and now. If either moves by more than 0.001, the chain fails.
                    float sampleDrift = Mathf.Max(Vector3.Distance(chain.GripWorld, chain.SampledGripWorld), Vector3.Distance(chain.NativeTipWorld, chain.SampledNativeTipWorld));
                    // The chain must belong to this target and be posed this very frame. It may
                    // have at most 48 supplemental links, and every anchor and rendered point must
                    // be finite.
                    bool pass = chain.Owner == target && chain.AnchorsValid && !chain.Retired && sameFramePose && chain.RendererCount > 0 &&
                       chain.SupplementalLinks <= 48 && AsteriaFinite(chain.GripWorld) && AsteriaFinite(chain.NativeTipWorld) && AsteriaFinite(chain.SampledGripWorld) &&
                       AsteriaFinite(chain.SampledNativeTipWorld) && AsteriaFinite(chain.RenderedStart) && AsteriaFinite(chain.RenderedTip) && sampleDrift <= 0.001f;
                    var actionMode = KitCatalog.Get(chain.SkillId).Mode;
                    // For pull or pierce skills on chain kind 0 or 4, the rendered start must sit
                    // on the sampled tip.
                    bool pullOrPierce = (chain.Kind == 0 || chain.Kind == 4) && (actionMode == ActionMode.Pull || actionMode == ActionMode.Pierce);
                    // Tail-anchored chains are exempt from the anchor check, with their error
                    // fixed at 0. Every other chain must start at the sampled grip.
                    bool tailAnchored = chain.Kind == 7 || actionMode == ActionMode.Zone || actionMode == ActionMode.Empower || actionMode == ActionMode.Meteor ||
                        (chain.Kind == 1 && (actionMode == ActionMode.Guard || actionMode == ActionMode.Leap));
                    float anchorError = pullOrPierce ? Vector3.Distance(chain.RenderedStart, chain.SampledNativeTipWorld) : (tailAnchored ? 0f : Vector3.Distance(chain.RenderedStart, chain.SampledGripWorld));
                    pass = pass && anchorError <= 0.001f;
                    // The failure reason is chosen in this order: pose not from the same frame,
                    // retired, drift, then anchor error, with the general contract as the
                    // fallback.
                    asteriaVisual |= pass; if (!pass) RecordAsteria0713VisualInvalid(chain, !sameFramePose ? "visible geometry lacks same-frame completed pose" : chain.Retired ? "retired geometry remains visible" : sampleDrift > 0.001f ? "current native anchors moved after geometry sampling" : anchorError > 0.001f ? "rendered attachment differs from sampled native anchor" : "owner/anchor/finite/renderer/link contract", anchorError, sampleDrift);
                }
            }
            // Log samples are throttled to one per 0.1 s of real time. CheckAsteria0713 needs at
            // least three samples, so a phase needs roughly 0.2 s or more of observation.
            if (Time.realtimeSinceStartup < asteriaNextSample) return; asteriaNextSample = Time.realtimeSinceStartup + 0.1f; asteriaSamples++;
            Write("ASTERIA0713 observed body=" + target.netId + " authority=" + Util.HasEffectiveAuthority(target.gameObject) + " phase=" + current[2] + " state=" + typed +
                " pos=" + target.transform.position.ToString("F4") + " observedVelocity=" + observedVelocity.ToString("F4") + " motion=" + (motion != null ? motion.Locomotion : "none") + " active=" + (motion != null ? motion.ActiveSkill : -1) + " clip=" + (motion != null ? motion.ActiveRetargetClip : "none") + " progress=" + (motion != null ? motion.ActiveProgress : 0f) +
                " vfx=" + asteriaVisual + " gravity=" + (motor != null ? motor.gravityParameters.channeledAntiGravityGranterCount : -1) + " grip=" + (asteriaLastVisual ? asteriaLastVisual.GripWorld.ToString("F5") : "none") +
                " nativeTip=" + (asteriaLastVisual ? asteriaLastVisual.NativeTipWorld.ToString("F5") : "none") + " renderedStart=" + (asteriaLastVisual ? asteriaLastVisual.RenderedStart.ToString("F5") : "none") +
                " renderedTip=" + (asteriaLastVisual ? asteriaLastVisual.RenderedTip.ToString("F5") : "none") + " links=" + (asteriaLastVisual ? asteriaLastVisual.SupplementalLinks : -1));
        }

        /// <summary>
        /// Ids 48 to 59 are the twelve skills, indices 0 to 11, that the cleanup coverage count
        /// expects.
        /// </summary>
        private void ObserveAsteriaNativeImpacts(PantheonCombatController controller) {
            if (controller == null) return;
            foreach (var visual in controller.OwnedVisuals.Where(delegate(CombatVisual v) { return v != null && v.Hero == HeroId.Asteria && v.SkillId >= 48 && v.SkillId <= 59; })) {
                var skill = KitCatalog.Get(visual.SkillId);
                var recordDurationField = typeof(CombatVisual).GetField("recordDuration", flags);
                // If the private recordDuration field cannot be found by reflection, the phase is
                // marked invalid, the problem is logged once, and that visual is skipped.
                if (recordDurationField == null) { asteriaInvalid = true; if (!asteriaNativeInvalidLogged) { asteriaNativeInvalidLogged = true; Write("ASTERIA0713 NATIVE INVALID missing actual recordDuration reflection contract"); } continue; }
                float recordDuration = (float)recordDurationField.GetValue(visual);
                // Kind 7 on slot 0 counts as a forehand impact and kind 7 on slot 1 as a backhand
                // impact. Kind 1 counts as a meteor impact only in Meteor mode with a duration
                // strictly between 0 and 0.9.
                bool forehandNative = visual.Kind == 7 && skill.Slot == 0, backhandNative = visual.Kind == 7 && skill.Slot == 1, meteorNative = visual.Kind == 1 && skill.Mode == ActionMode.Meteor && recordDuration > 0f && recordDuration < 0.9f;
                string expectedNative = forehandNative ? "RoR2/Base/Merc/MercSwordSlash.prefab" : backhandNative || meteorNative ? "RoR2/Base/Loader/LoaderGroundSlam.prefab" : null;
                var instances = visual.NativeInstances;
                // Exactly one native instance is required when an address is expected, and none
                // otherwise.
                bool native = instances.Length == (expectedNative != null ? 1 : 0);
                foreach (var instance in instances) {
                    bool instanceAlreadyOwned = asteriaOwnedResources.Contains(instance);
                    if (!instanceAlreadyOwned) asteriaOwnedResources.Add(instance); if (!asteriaOwnedResources.Contains(instance.gameObject)) asteriaOwnedResources.Add(instance.gameObject);
                    // Each instance must expose its ownedMaterials field, match the expected
                    // address and report zero unsafe components.
                    var materialField = typeof(NativeVfxInstance).GetField("ownedMaterials", flags); var materials = materialField == null ? null : materialField.GetValue(instance) as IEnumerable<Material>; native &= materials != null && instance.Address == expectedNative && instance.UnsafeComponentCount == 0;
                    if (materials != null) foreach (var material in materials) if (material != null && !asteriaOwnedResources.Contains(material)) asteriaOwnedResources.Add(material);
                    bool aliveParticles = instance.AliveParticleCount > 0 && instance.RendererCount > 0;
                    // Skill 51 is index 3. The set collects distinct instance ids that have live
                    // particles, and CheckAsteria0713 requires at least two of them.
                    if (visual.SkillId == 51 && backhandNative && aliveParticles) asteriaNativeHookParticleInstances.Add(instance.GetInstanceID());
                    if (visual.SkillId == 59 && meteorNative && aliveParticles) asteriaNativeStarfallParticles = true;
                    // An instance is logged when first seen, and once more the first time it shows
                    // live particles.
                    if (!instanceAlreadyOwned || (aliveParticles && asteriaNativeAliveLogged.Add(instance.GetInstanceID())))
                        Write("ASTERIA0713 actual native impact skill=" + visual.SkillId + " kind=" + visual.Kind + " recordDuration=" + recordDuration + " address=" + instance.Address + " instance=" + instance.GetInstanceID() + " unsafe=" + instance.UnsafeComponentCount +
                            " aliveParticles=" + instance.AliveParticleCount + " rendererCount=" + instance.RendererCount + " reduced=" + instance.Reduced + " realGameplayRecord=True");
                }
                // The invalid log flag is shared with the reflection failure above, so only the
                // first native problem of either kind is written.
                if (!native) { asteriaInvalid = true; if (!asteriaNativeInvalidLogged) { asteriaNativeInvalidLogged = true; Write("ASTERIA0713 NATIVE INVALID skill=" + visual.SkillId + " kind=" + visual.Kind + " duration=" + recordDuration + " expectedAddress=" + (expectedNative ?? "none") + " actualInstances=" + instances.Length + " frame=" + Time.frameCount); } }
            }
        }

        private void RecordAsteria0713VisualInvalid(AsteriaChainVisual chain, string reason, float anchorError, float drift) {
            // Every call marks the phase invalid, but only the first call writes its details.
            asteriaInvalid = true; if (asteriaInvalidLogged) return; asteriaInvalidLogged = true;
            Write("ASTERIA0713 FIRST INVALID reason=" + reason + " phase=" + current[2] + " skill=" + chain.SkillId + " kind=" + chain.Kind + " frame=" + Time.frameCount + " poseFrame=" + chain.LastPoseFrame + " frameGap=" + (Time.frameCount - chain.LastPoseFrame) + " retired=" + chain.Retired + " rendererCount=" + chain.RendererCount + " sampledAnchorError=" + anchorError + " currentAnchorDrift=" + drift + " sampledGrip=" + chain.SampledGripWorld.ToString("F6") + " currentGrip=" + chain.GripWorld.ToString("F6") + " sampledTail=" + chain.SampledNativeTipWorld.ToString("F6") + " currentTail=" + chain.NativeTipWorld.ToString("F6") + " renderedStart=" + chain.RenderedStart.ToString("F6"));
        }

        /// <summary>
        /// Returns true when no request or qualifying phase is active, so callers can run it every
        /// phase.
        /// </summary>
        private bool CheckAsteria0713() {
            if (!Asteria0713Requested || current == null || !Asteria0713Phase(current[2])) return true;
            int index = Asteria0713Index(current[2]); bool owner = target != null && Util.HasEffectiveAuthority(target.gameObject);
            bool pass = target != null && asteriaSamples >= 3 && !asteriaInvalid;
            // Owners must also have had the cast accepted and its stock consumed. A non-host peer
            // must have seen the pose on a visible frame.
            if (index >= 0) pass &= asteriaTyped && asteriaExited && asteriaPose && asteriaVisual && (host || asteriaVisiblePose) && (!owner || (animationCastAccepted && animationCastStockConsumed));
            // Index 6, skill 54, needs a full air cycle: rising, falling and landing, with the
            // primary seen and posed in the air. The anti-gravity granter count must also return
            // to asteriaGravityBefore.
            if (index == 6) pass &= asteriaAir && asteriaRising && asteriaFalling && asteriaLanded && asteriaAirPrimarySeen && asteriaAirPose &&
                (!owner || asteriaAirPrimaryIssued) && target.characterMotor != null && target.characterMotor.gravityParameters.channeledAntiGravityGranterCount == asteriaGravityBefore && (host || asteriaVisibleAirPrimary);
            if (index == 3 && AsteriaHookRequested) pass &= asteriaNativeHookParticleInstances.Count >= 2;
            if (index == 11) pass &= asteriaNativeStarfallParticles;
            // Phase names are compared directly. The moving chain phase needs at least two
            // observed swings covering both forehand and backhand poses.
            if (current[2] == "asteria-chain-moving") pass &= distance > 0.4f && asteriaObservedSwings.Count >= 2 && asteriaForehand && asteriaBackhand &&
                asteriaForehandPose && asteriaBackhandPose && (host || (asteriaVisibleForehand && asteriaVisibleBackhand));
            if (current[2] == "asteria-run") pass &= asteriaRun;
            if (current[2] == "asteria-stop") pass &= target.characterMotor != null && target.characterMotor.isGrounded;
            // A non-owner checks each recorded variant against the owner's file with the same
            // ordinal, so any swing it missed or reordered fails the phase.
            if (!owner) for (int i = 0; i < asteriaSwingVariants.Count; i++) {
                var path = Path.Combine(folder, "asteria-swing-" + current[0] + "-" + target.netId.Value + "-" + (i + 1) + ".txt");
                var verified = PeerRecordExists(path) && ReadPeerRecord(path) == (asteriaSwingVariants[i] ? "back" : "fore");
                pass &= verified; Write("ASTERIA0713 observer actual swing matches owner witness ordinal=" + (i + 1) + " pass=" + verified + " backhand=" + asteriaSwingVariants[i] + " witnessOnlyNoPoseInjection=True");
            }
            Write("ASTERIA0713 terminal phase=" + current[2] + " pass=" + pass + " typed=" + asteriaTyped + " exited=" + asteriaExited + " pose=" + asteriaPose + " visual=" + asteriaVisual + " invalid=" + asteriaInvalid +
                " air=" + asteriaAir + " rising=" + asteriaRising + " falling=" + asteriaFalling + " landed=" + asteriaLanded + " airPrimary=" + asteriaAirPrimarySeen + " airPose=" + asteriaAirPose +
                " actualClientVisibleSkillFrame=" + asteriaVisiblePose + " visibleForehand=" + asteriaVisibleForehand + " visibleBackhand=" + asteriaVisibleBackhand + " visibleAirPrimary=" + asteriaVisibleAirPrimary +
                " actualNativeHookHitInstances=" + asteriaNativeHookParticleInstances.Count + " actualNativeStarfallImpactParticles=" + asteriaNativeStarfallParticles);
            Write("ASTERIA0713 scope actualActivationPoseVFX=True actualHookDamageIsSeparateOptIn=True otherSkillsDamageNotEstablished=True nativeStarfallImpactParticlesFromActualRecord=True");
            // Only a passing skill phase is added to the completed set.
            // RestoreAnimation072Override and the return run whether or not the phase passed.
            if (pass && index >= 0) asteriaCompletedSkills.Add(index); RestoreAnimation072Override(); return pass;
        }

        /// <summary>
        /// Waits up to 2 s of real time for collected objects to be destroyed, then checks the
        /// result and clears the shared lists. The other flags are not reset here.
        /// </summary>
        private IEnumerator Asteria0713CleanupWitness() {
            if (!Asteria0713Requested) yield break;
            float until = Time.realtimeSinceStartup + 2f;
            while ((asteriaOwnedResources.Any(delegate(UnityEngine.Object o) { return o; }) || asteriaVisualOwners.Any(delegate(AsteriaChainVisual o) { return o != null; })) && Time.realtimeSinceStartup < until) yield return null;
            // At least one resource must have been collected, so a run that observed nothing
            // cannot pass this check.
            Check(asteriaOwnedResources.Count > 0 && asteriaOwnedResources.All(delegate(UnityEngine.Object o) { return o == null; }) &&
                asteriaVisualOwners.All(delegate(AsteriaChainVisual o) { return o == null; }), "ASTERIA0713 all observed actual chain helpers and owned mesh/material references retired after fixture destruction");
            // A benchmark run needs only indices 0 and 6. A full run needs all twelve indices
            // completed.
            Check(Asteria0713Benchmark ? asteriaCompletedSkills.Contains(0) && asteriaCompletedSkills.Contains(6) : asteriaCompletedSkills.Count == 12,
                "ASTERIA0713 actual completed skill coverage=" + asteriaCompletedSkills.Count + " benchmarkSubset=" + Asteria0713Benchmark + " all12Claim=" + !Asteria0713Benchmark);
            asteriaOwnedResources.Clear(); asteriaVisualOwners.Clear(); asteriaCompletedSkills.Clear();
        }

        /// <summary>
        /// Each of the three components must be neither NaN nor infinite for the vector to count as
        /// finite.
        /// </summary>
        private static bool AsteriaFinite(Vector3 p) { return !(float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.y) || float.IsNaN(p.z) || float.IsInfinity(p.z)); }
    }
}
