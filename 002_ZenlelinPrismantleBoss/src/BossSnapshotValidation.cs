/*
 * Checks offline that the boss's attack states survive a network snapshot round trip. It spawns a
 * copy of the boss body with its model, state machines, network machine and motor disabled. For
 * each of three attack states it writes states with a forced clock and aim, reads them into fresh
 * states, enters them and applies the presentation pose by hand. At every sampled age it checks
 * phase, pose, cue counts and that exit clears presentation state, then feeds malformed and
 * oversized payloads. Private members are reached through reflection, and every result goes to the
 * check callback as a pass flag and a label.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Zenlelin.PrismantleBoss;

namespace Zenlelin.PrismantleBoss {
    internal static class BossSnapshotValidation {
        /// <summary>
        /// Instance members both public and non-public, so the lookups below reach private fields
        /// and methods; a lookup that finds nothing yields null, which Run tests before any use.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Backing field of EntityState's auto-property fixedAge, written directly to place a state
        /// at a chosen point in its timeline.
        /// </summary>
        private static readonly FieldInfo FixedClock = typeof(EntityState)
            .GetField("<fixedAge>k__BackingField", Flags);
        private static readonly FieldInfo Aim = typeof(PrismantleAttackState)
            .GetField("committedDirection", Flags);
        private static readonly FieldInfo Presented = typeof(PrismantleAttackState)
            .GetField("presentedImpacts", Flags);
        private static readonly MethodInfo CountAt = typeof(PrismantleAttackState)
            .GetMethod("ImpactCountAt", Flags);
        private static readonly FieldInfo AudioPulses = typeof(PrismantleCombatPresentation)
            .GetField("impactPulses", Flags);
        /// <summary>
        /// LateUpdate is invoked by reflection so the pose is applied right after OnEnter, within
        /// the same coroutine step.
        /// </summary>
        private static readonly MethodInfo ApplyPose = typeof(PrismantleCombatPresentation)
            .GetMethod("LateUpdate", Flags);

        /// <summary>
        /// Coroutine: each yield return null lets one frame pass between samples, and a failed
        /// precondition is reported as false before the run ends early.
        /// </summary>
        internal static IEnumerator Run(Action<bool, string> check) {
            check(!NetworkServer.active && !NetworkClient.active,
                "snapshot fixture is offline reconstruction only; no remote-join claim");
            // With a server or client active nothing else runs, since the clone and the reflected
            // writes are meant only for a local reconstruction.
            if (NetworkServer.active || NetworkClient.active) yield break;
            check(FixedClock != null && Aim != null && Presented != null
                  && CountAt != null && ApplyPose != null,
                "snapshot fixture finds declared clock/cue fields");
            if (FixedClock == null || Aim == null || Presented == null
                || CountAt == null || ApplyPose == null) yield break;

            GameObject clone = null;
            PrismantleAttackState entered = null;
            try {
                // Spawned at a height of 1200 units above the world origin.
                clone = UnityEngine.Object.Instantiate(PrismantleContent.Body,
                    new Vector3(0f, 1200f, 0f), Quaternion.identity);
                clone.name = "PrismantleOfflineSnapshotFixture";
                var body = clone.GetComponent<CharacterBody>();
                var model = clone.GetComponent<PrismantleModel>();
                // Disabling the model, every state machine, the network state machine and the
                // motor leaves the test as the only driver of state changes.
                if (model) model.enabled = false;
                foreach (var machine in clone.GetComponents<EntityStateMachine>()) {
                    machine.enabled = false;
                }
                var network = clone.GetComponent<NetworkStateMachine>();
                if (network) network.enabled = false;
                if (body.characterMotor) body.characterMotor.enabled = false;
                body.RecalculateStats();
                // Mathf.Max keeps health at 1 or more even if maxHealth comes out as zero.
                body.healthComponent.health = Mathf.Max(1f, body.maxHealth);
                var modelTransform = body.modelLocator
                    ? body.modelLocator.modelTransform : null;
                check(modelTransform != null,
                    "offline snapshot fixture has native body model transform; no assembled-rig/gait claim");
                if (modelTransform == null) yield break;
                // An empty child under the model transform stands in for the cosmetic shell the
                // presentation expects.
                var shell = new GameObject("PrismantleOriginalShell");
                shell.transform.SetParent(modelTransform, false);
                check(shell.transform.childCount == 0,
                    "offline presentation uses explicitly empty cosmetic shell stub");
                // First throws if no state machine is named "Weapon"; restored states take it as
                // their outer machine.
                var weapon = clone.GetComponents<EntityStateMachine>()
                    .First(s => s.customName == "Weapon");
                var presentation = clone.GetComponent<PrismantleCombatPresentation>();
                var direction = new Vector3(0.6f, 0f, 0.8f).normalized;
                // Baseline count of projectiles, compared after all attacks to show the ticks
                // spawned none.
                var projectilesBefore = UnityEngine.Object
                    .FindObjectsOfType<RoR2.Projectile.ProjectileController>().Length;
                for (int attack = 0; attack < 3; attack++) {
                    PrismantleAttackState specification = Create(attack);
                    // Five sample ages: mid windup, end of windup, mid impact, end of impact and
                    // mid recovery.
                    var ages = new[] {
                        specification.Windup * 0.5f,
                        specification.Windup,
                        specification.Windup + specification.ImpactDuration * 0.5f,
                        specification.Windup + specification.ImpactDuration,
                        specification.Windup + specification.ImpactDuration
                            + specification.Recovery * 0.5f
                    };
                    // Attack 0 also samples each release time Windup + i * 0.12 for i from 0 to 4;
                    // Distinct drops the i = 0 entry, which equals the existing Windup sample.
                    if (attack == 0) {
                        ages = ages.Concat(Enumerable.Range(0, 5)
                            .Select(i => specification.Windup + i * 0.12f))
                            .Distinct().ToArray();
                    }
                    foreach (float age in ages) {
                        // A fresh state per age, so no clock or aim from an earlier sample carries
                        // over.
                        var writable = Create(attack);
                        FixedClock.SetValue(writable, age);
                        Aim.SetValue(writable, direction);
                        var writer = new NetworkWriter();
                        writable.OnSerialize(writer);
                        byte[] payload = writer.ToArray();
                        // The payload must be exactly 16 bytes; the malformed and oversized
                        // payloads below are likewise a Vector3 followed by a float.
                        check(payload.Length == 16, "offline attack=" + attack
                            + " compact native writer payload bytes=" + payload.Length);
                        PrismantleAttackState restored = Create(attack);
                        restored.outer = weapon;
                        restored.OnDeserialize(new NetworkReader(payload));
                        // Phase is 0 before Windup, 1 until Windup + ImpactDuration, and 2 after
                        // that.
                        int expectedPhase = age < restored.Windup ? 0
                            : age < restored.Windup + restored.ImpactDuration ? 1 : 2;
                        check(Mathf.Abs(restored.PresentationAge - age) < 0.00001f
                              && restored.Phase == expectedPhase
                              && Vector3.Dot(restored.Direction, direction) > 0.99999f,
                            "offline native reader restores attack=" + attack
                            + " age=" + age.ToString("F4")
                            + " phase=" + expectedPhase + " committed direction");

                        // Recorded before OnEnter so the finally block can still call OnExit if
                        // the run stops while this state is entered.
                        entered = restored;
                        restored.OnEnter();
                        ApplyPose.Invoke(presentation, null);
                        check(Mathf.Abs(presentation.AttackAge - age) < 0.01f
                              && presentation.PoseWeight > 0.2f,
                            "offline snapshot corrects actual presentation clock/pose attack=" + attack
                            + " age=" + age.ToString("F4")
                            + " weight=" + presentation.PoseWeight.ToString("F3"));
                        // The same due count must come from the state's ImpactCountAt, the
                        // presentation's pulse counter and the state's presentedImpacts.
                        int expectedCues = ExpectedCueCount(restored, age);
                        var counted = (int)CountAt.Invoke(restored, new object[] { age });
                        check(counted == expectedCues,
                            "offline historical cue count matches authored release schedule attack=" + attack
                            + " age=" + age.ToString("F4"));
                        check(AudioPulses != null
                              && (int)AudioPulses.GetValue(presentation) == expectedCues,
                            "offline sound cue clock skips historical pulses attack=" + attack
                            + " age=" + age.ToString("F4"));
                        // Right after OnEnter, presentedImpacts must already equal the due count,
                        // so releases in the past are marked as shown instead of being replayed.
                        int initialized = (int)Presented.GetValue(restored);
                        check(initialized == expectedCues,
                            "offline snapshot seeds historical cues without replay attack=" + attack
                            + " age=" + age.ToString("F4")
                            + " initialized=" + initialized + " due=" + expectedCues);
                        int effectsBefore = presentation.ActiveEffectCount;
                        restored.FixedUpdate();
                        // FixedUpdate advances the clock, so the cues newly due are those due at
                        // the new age minus those due at the sampled age.
                        int dueAfterTick = ExpectedCueCount(restored, restored.PresentationAge);
                        int expectedNew = dueAfterTick - expectedCues;
                        int newCues = (int)Presented.GetValue(restored) - initialized;
                        check(newCues == expectedNew,
                            "offline first physics tick emits only newly crossed cues attack=" + attack
                            + " age=" + age.ToString("F4") + " cues=" + newCues);
                        // The effect count is compared only when no cue became due, because a
                        // newly crossed cue may add effects.
                        if (expectedNew == 0) {
                            check(presentation.ActiveEffectCount == effectsBefore,
                                "offline first tick adds no historical release VFX attack=" + attack
                                + " age=" + age.ToString("F4"));
                        }
                        // entered is cleared after OnExit so the finally block does not exit the
                        // state a second time.
                        restored.OnExit();
                        entered = null;
                        check(!presentation.MovementLocked && presentation.AttackId == -1
                              && presentation.ActiveEffectCount == 0
                              && presentation.OwnedPlayingIdCount == 0,
                            "offline reconstructed state exit clears pose/lock/effects attack=" + attack);
                        yield return null;
                    }

                    // A NaN direction and an infinite age must be replaced by Vector3.forward and
                    // 0.
                    var malformed = new NetworkWriter();
                    malformed.Write(new Vector3(float.NaN, 0f, 0f));
                    malformed.Write(float.PositiveInfinity);
                    var malformedState = Create(attack);
                    malformedState.OnDeserialize(new NetworkReader(malformed.ToArray()));
                    check(malformedState.Direction == Vector3.forward
                          && malformedState.PresentationAge == 0f,
                        "offline malformed direction/age sanitized attack=" + attack);

                    // An age 100 past Duration must be clamped to exactly Duration.
                    var oversized = new NetworkWriter();
                    oversized.Write(direction);
                    oversized.Write(specification.Duration + 100f);
                    var capped = Create(attack);
                    capped.OnDeserialize(new NetworkReader(oversized.ToArray()));
                    check(Mathf.Abs(capped.PresentationAge - capped.Duration) < 0.00001f,
                        "offline snapshot age capped to attack duration attack=" + attack);
                }
                check(UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Length
                      == projectilesBefore,
                    "offline reconstructed attack ticks create no gameplay projectiles");
            } finally {
                // Runs on completion or early exit: leaves any entered state, then destroys the
                // clone.
                if (entered != null) entered.OnExit();
                if (clone) UnityEngine.Object.Destroy(clone);
            }
            yield return null;
        }

        /// <summary>
        /// Attack 0 maps to PrismVolley, 1 to Shatterclaw, and every other value to BasaltRush.
        /// </summary>
        private static PrismantleAttackState Create(int attack) {
            switch (attack) {
                case 0: return new PrismVolley();
                case 1: return new Shatterclaw();
                default: return new BasaltRush();
            }
        }

        /// <summary>
        /// For AttackId 0 this counts five releases spaced 0.12 apart from Windup, so an age of
        /// Windup + 0.25 gives 3. Other attacks have 0 before Windup and 1 after it, and AttackId 2
        /// has 2 from Windup + ImpactDuration on.
        /// </summary>
        private static int ExpectedCueCount(PrismantleAttackState state, float age) {
            if (state.AttackId == 0) {
                int due = 0;
                for (int i = 0; i < 5; i++) {
                    if (age >= state.Windup + i * 0.12f) due++;
                }
                return due;
            }
            if (age < state.Windup) return 0;
            return state.AttackId == 2
                && age >= state.Windup + state.ImpactDuration ? 2 : 1;
        }
    }
}
