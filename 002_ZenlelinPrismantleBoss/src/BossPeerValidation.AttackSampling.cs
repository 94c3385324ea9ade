/*
 * Samples the boss's Weapon state machine on each call to check one natural attack from start to
 * finish. NaturalAttackTrial adopts the first fresh attack state whose id matches and records its
 * start position, its direction and the projectiles the boss already owns. It then measures drift,
 * forward rush distance, hit counts, impact cues and newly fired crystal projectiles until that
 * state is replaced. EncounterAttackWitness is fed alongside it and completes once the same state
 * instance has shown all three phases with non-decreasing ages and finite data, plus, when beast
 * assets exist, moving non-root bones after each clip's crossfade.
 */
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace Zenlelin.PrismantleBoss;

internal sealed partial class BossPeerValidation : MonoBehaviour {
    private sealed partial class NaturalAttackTrial {
        /// <summary>
        /// Reads the presentation's non-public impactPulses counter by reflection; if the field is
        /// not found this is null and the cue count is never updated.
        /// </summary>
        private static readonly FieldInfo CueField = typeof(PrismantleCombatPresentation)
            .GetField("impactPulses", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Handling of the previous candidate's exit runs before a new candidate is adopted, so a
        /// single state change can close one attempt and open the next in the same call.
        /// </summary>
        internal void Sample(CharacterBody boss) {
            if (!boss) return;
            var machine = boss.GetComponents<EntityStateMachine>().FirstOrDefault(stateMachine =>
            string.Equals(stateMachine.customName, "Weapon", StringComparison.Ordinal));
            var state = machine ? machine.state as PrismantleAttackState : null;
            // && binds tighter than ||, so sampling stops once complete, or while the excluded
            // setup state is current; a null state never matches this second test.
            if (Complete || ReferenceEquals(state, excludedSetupState) && state != null) return;
            // Runs once per candidate: the first sample with a different current state finalises
            // hit counts and the rush distance at the exit position, then lets the witness see the
            // change so it can complete.
            if (candidate != null && !ReferenceEquals(candidate, state) && !candidateExited) {
                candidateExited = true;
                if (candidate is Shatterclaw claw) hitCount = Math.Max(hitCount, claw.DamageHitCount);
                if (candidate is BasaltRush transition) {
                    hitCount = Math.Max(hitCount, transition.DamageHitCount);
                    // Only forward travel counts: displacement projected onto the flattened start
                    // direction, clamped at zero, so moving 3 m backward records 0.
                    rushDistance = Mathf.Max(rushDistance, Mathf.Max(0f,
                        Vector3.Dot(boss.transform.position - start,
                            Vector3.ProjectOnPlane(direction, Vector3.up).normalized)));
                }
                witness.Sample(boss);
                if (Complete) return;
            }
            // A completed witness ignores every later sample, so a fresh one bound to this id is
            // started for the new state.
            if (state != null && state.AttackId == id && !ReferenceEquals(candidate, state) && witness.Complete) {
                witness = new EncounterAttackWitness(id);
            }
            if (state != null && state.AttackId == id && !ReferenceEquals(candidate, state) && !witness.Complete) {
                candidate = state; start = boss.transform.position; direction = state.Direction;
                candidateExited = false; rushDistance = nonRushDrift = 0f;
                serverBolts = hitCount = cues = 0; bolts.Clear(); excluded.Clear();
                finite = stableDirection = true;
                // Boss-owned projectiles that already exist are excluded by network id, so only
                // projectiles fired during this attempt can count as bolts.
                var controllers = UnityEngine.Object.FindObjectsOfType<ProjectileController>();
                for (int i = 0; i < controllers.Length; i++) {
                    var projectile = controllers[i];
                    if (projectile && ReferenceEquals(projectile.owner, boss.gameObject)) {
                        var network = projectile.GetComponent<UnityEngine.Networking.NetworkIdentity>();
                        if (network) excluded.Add(network.netId.Value);
                    }
                }
            }
            // This block runs to the closing brace after the status string, despite the
            // indentation below, so the cue, hit and bolt reads happen only while the adopted
            // state is still current.
            if (candidate != null && ReferenceEquals(candidate, state) && !candidateExited && !witness.Complete) {
                Vector3 position = boss.transform.position;
                // Drift is the largest horizontal distance from the start; moving by (0.8, 2, 0.6)
                // gives 1.0 m, which does not exceed the limit because vertical motion is ignored.
                nonRushDrift = Mathf.Max(nonRushDrift,
                    Vector3.ProjectOnPlane(position - start, Vector3.up).magnitude);
                // Attack id 2 is exempt from the 1 m limit; the flag is not cleared when a new
                // candidate is adopted, so one violation persists.
                if (id != 2 && nonRushDrift > 1f) nonRushMotionViolation = true;
                finite &= CombatGeometry.Finite(position) && CombatGeometry.Finite(candidate.Direction);
                // Direction stays stable only if every sample is within about 2.6 degrees of the
                // start direction (cosine above 0.999).
                stableDirection &= Vector3.Dot(candidate.Direction.normalized, direction.normalized) > 0.999f;
                rushDistance = Mathf.Max(rushDistance, Mathf.Max(0f,
                    Vector3.Dot(position - start,
                        Vector3.ProjectOnPlane(direction, Vector3.up).normalized)));
            var cueOwner = boss.GetComponent<PrismantleCombatPresentation>();
            // Each counter keeps the largest value seen, so a source that later drops back does
            // not lower the recorded value.
            if (cueOwner && CueField != null) cues = Math.Max(cues, (int)CueField.GetValue(cueOwner));
                if (candidate is PrismVolley volley) serverBolts = Math.Max(serverBolts, volley.ReleasedBolts);
                if (candidate is Shatterclaw bossClaw) hitCount = Math.Max(hitCount, bossClaw.DamageHitCount);
                if (candidate is BasaltRush bossRush) hitCount = Math.Max(hitCount, bossRush.DamageHitCount);
                // Only attack 0 collects crystal projectiles; net ids of zero and ids excluded at
                // adoption are skipped.
                if (id == 0) foreach (var projectile in UnityEngine.Object.FindObjectsOfType<ProjectileController>())
                    if (projectile && ReferenceEquals(projectile.owner, boss.gameObject) &&
                        projectile.name.Contains("ZenlelinPrismantleCrystal")) {
                        var network = projectile.GetComponent<UnityEngine.Networking.NetworkIdentity>();
                        if (network && network.netId.Value != 0 && !excluded.Contains(network.netId.Value))
                            bolts.Add(network.netId.Value);
                    }
                last = "candidateAge=" + candidate.PresentationAge + " phase=" + candidate.Phase;
            }
            witness.Sample(boss);
        }
        internal string Summary => "id=" + id + " " + witness.Summary
            + " nativeOwnedProjectileIDs=" + string.Join(",", bolts.Select(n => n.ToString()).ToArray())
            + " serverReleasedBolts=" + serverBolts
            + " reconstructedLocalImpactCueCount=" + cues
            + " observedCommittedHorizontalDisplacement=" + rushDistance
            + " maxFullStateHorizontalDrift=" + nonRushDrift
            + " nonrushDriftLimit=1m sameStateSamplesOnly=True"
            + " exitConsumedOnce=" + candidateExited
            + " nonrushMotionViolation=" + nonRushMotionViolation
            + " serverOnlyVictimCount=" + hitCount
            + " directionStable=" + stableDirection
            + " finite=" + finite + " " + last
            + " native transport only; local cues reconstructed from replicated state clock, NOT separate network VFX messages";
    }

    /// <summary>
    /// Follows a single PrismantleAttackState instance, optionally limited to one attack id, and
    /// completes when that instance is replaced after showing phases 0, 1 and 2 with non-decreasing
    /// presentation age and finite direction, and, when beast assets exist, a verified moving bone
    /// animation.
    /// </summary>
    private sealed class EncounterAttackWitness {
        private PrismantleAttackState current;
        /// <summary>
        /// phases is a bit mask: phases 0, 1 and 2 set bits 1, 2 and 4, so 7 means all three were
        /// seen; completedId stays -1 until completion.
        /// </summary>
        private int phases, completedId = -1;
        private float lastAge = -1f, windupAge = -1f, impactAge = -1f, recoveryAge = -1f, currentPose;
        private bool monotonic = true, finite = true;
        internal bool Complete;
        internal float MaxPose;
        private int beastPhases, beastSamples, beastPairs, lastBeastPhase = -1;
        private string lastClip;
        private float clipBegan;
        private float maxLocalDelta, maxMatrixDelta;
        /// <summary>
        /// Baseline taken from the first post-crossfade sample of the current clip and phase; later
        /// samples are compared with it, not with the sample just before.
        /// </summary>
        private Vector3[] previousPositions;
        private Quaternion[] previousRotations;
        private Matrix4x4[] previousMatrices;
        private readonly int requiredId;
        /// <summary>
        /// The default of -1 accepts any attack id.
        /// </summary>
        internal EncounterAttackWitness(int attackId = -1) { requiredId = attackId; }
        internal int AttackId => completedId;
        internal void Sample(CharacterBody body) {
            if (!body) return;
            var machine = body.GetComponents<EntityStateMachine>().FirstOrDefault(stateMachine =>
                string.Equals(stateMachine.customName, "Weapon", StringComparison.Ordinal));
            var state = machine ? machine.state as PrismantleAttackState : null;
            if (Complete) return;
            bool beastAssets = PrismantleBeastAssets.Available(null);
            // Completion is decided at the first sample after the tracked instance leaves the
            // Weapon machine, before the new state is examined.
            if (current != null && !ReferenceEquals(current, state) &&
                phases == 7 && monotonic && finite &&
                (!beastAssets || beastPhases == 7 && beastPairs >= 1 &&
                    maxLocalDelta > 0.0001f && maxMatrixDelta > 0.001f)) {
                Complete = true; completedId = current.AttackId; MaxPose = currentPose; return;
            }
            // && binds tighter than ||: a null state or, when an id is required, a different id is
            // ignored without resetting what has been tracked.
            if (state == null || requiredId >= 0 && state.AttackId != requiredId) return;
            if (!ReferenceEquals(current, state)) {
                current = state; phases = 0; lastAge = -1f;
                windupAge = impactAge = recoveryAge = -1f; currentPose = 0f;
                monotonic = finite = true;
                beastPhases = beastSamples = beastPairs = 0;
                maxLocalDelta = maxMatrixDelta = 0f;
                lastClip = null;
                lastBeastPhase = -1;
                previousPositions = null; previousRotations = null; previousMatrices = null;
            }
            // Ages must never decrease across samples; the first sample compares against -1.
            monotonic &= state.PresentationAge >= lastAge; lastAge = state.PresentationAge;
            finite &= CombatGeometry.Finite(state.Direction);
            phases |= 1 << state.Phase;
            // Each of these records only the first age seen in its phase.
            if (state.Phase == 0 && windupAge < 0f) windupAge = lastAge;
            if (state.Phase == 1 && impactAge < 0f) impactAge = lastAge;
            if (state.Phase == 2 && recoveryAge < 0f) recoveryAge = lastAge;
            var presentation = body.GetComponent<PrismantleCombatPresentation>();
            if (presentation) currentPose = Mathf.Max(currentPose, presentation.PoseWeight);
            if (beastAssets) SampleBeast(body, state);
        }
        private void SampleBeast(CharacterBody body, PrismantleAttackState state) {
            if (!EncounterModelReady(body)) return;
            var assets = EncounterAssets(body);
            var motion = assets.Definition.motion;
            var beastMotion = assets.Motion;
            // The expected clip is this attack's entry in motion.attacks, or null if the id is out
            // of range; attack 2 uses rushTravel during phase 1 when it is set.
            string expected = motion.attacks != null && state.AttackId >= 0 &&
                state.AttackId < motion.attacks.Length ? motion.attacks[state.AttackId] : null;
            if (state.AttackId == 2 && state.Phase == 1 && !string.IsNullOrEmpty(motion.rushTravel))
                expected = motion.rushTravel;
            if (string.IsNullOrEmpty(expected) || beastMotion.ActiveClip != expected) return;
            beastPhases |= 1 << state.Phase;
            // A change of clip or phase restarts the crossfade timer and drops the baseline.
            if (lastClip != expected || lastBeastPhase != state.Phase) {
                lastClip = expected; lastBeastPhase = state.Phase;
                clipBegan = Time.realtimeSinceStartup;
                previousPositions = null; previousRotations = null; previousMatrices = null;
            }
            // Samples within crossfade plus 0.08 s of real time are skipped so blended poses are
            // not measured.
            if (Time.realtimeSinceStartup - clipBegan < motion.crossfade + 0.08f) return;
            var positions = new Vector3[71];
            var rotations = new Quaternion[71];
            var matrices = new Matrix4x4[71];
            var primary = assets.Renderers.FirstOrDefault(r =>
                r && r.sharedMesh && r.bones.Length == 71);
            // The rig must have exactly 71 bones; no such renderer, or a bindpose count other than
            // 71, marks the data non-finite.
            if (!primary) { finite = false; return; }
            var bind = primary.sharedMesh.bindposes;
            if (bind.Length != 71) { finite = false; return; }
            var inverse = primary.transform.worldToLocalMatrix;
            for (int i = 0; i < 71; i++) {
                var bone = assets.Bones[i];
                positions[i] = bone.localPosition;
                rotations[i] = bone.localRotation;
                var localScale = bone.localScale;
                finite &= PrismantleBeastAssets.Finite(positions[i]) &&
                    PrismantleBeastAssets.Finite(localScale) &&
                    PrismantleBeastAssets.Finite(rotations[i].x) &&
                    PrismantleBeastAssets.Finite(rotations[i].y) &&
                    PrismantleBeastAssets.Finite(rotations[i].z) &&
                    PrismantleBeastAssets.Finite(rotations[i].w);
                // Skin matrix in the renderer's local space: its world-to-local matrix times the
                // bone's world matrix times its bind pose.
                matrices[i] = inverse * primary.bones[i].localToWorldMatrix * bind[i];
            }
            // Multiplying by the inverse of bone 0's matrix makes bone 0 the identity and
            // expresses every other bone relative to it.
            var normalizer = matrices[0].inverse;
            for (int i = 0; i < 71; i++) {
                matrices[i] = normalizer * matrices[i];
                for (int m = 0; m < 16; m++) finite &= PrismantleBeastAssets.Finite(matrices[i][m]);
            }
            if (previousPositions != null) {
                beastPairs++;
                for (int i = 0; i < 71; i++) {
                    // Root bones, whose parent index is below zero, are not compared.
                    if (assets.Parents[i] < 0) continue;
                    // Distance and rotation angle in radians share one maximum: 0.002 m with 1
                    // degree (about 0.0175 rad) gives 0.0175.
                    maxLocalDelta = Mathf.Max(maxLocalDelta,
                        Vector3.Distance(previousPositions[i], positions[i]),
                        Quaternion.Angle(previousRotations[i], rotations[i]) * Mathf.Deg2Rad);
                    for (int m = 0; m < 16; m++)
                        maxMatrixDelta = Mathf.Max(maxMatrixDelta,
                            Mathf.Abs(previousMatrices[i][m] - matrices[i][m]));
                }
            }
            // The baseline is stored only once per clip and phase.
            if (previousPositions == null) {
                previousPositions = positions; previousRotations = rotations; previousMatrices = matrices;
            }
            beastSamples++;
        }
        internal string Summary => "attackId=" + completedId + " phases=" + phases +
            " windupAge=" + windupAge + " impactAge=" + impactAge + " recoveryAge=" + recoveryAge +
            " monotonic=" + monotonic + " actualPoseAndMatrixFinite=" + finite +
            " sameStateExited=" + Complete +
            " beastPhaseMask=" + beastPhases + " beastPostBlendSamples=" + beastSamples +
            " beastSameClipPairs=" + beastPairs + " nonrootLocalDelta=" + maxLocalDelta +
            " nonrootSkinMatrixDelta=" + maxMatrixDelta +
            " sourceContactProvisional; GPU visibility not tested";
    }
}
