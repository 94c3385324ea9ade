/*
 * Repeatedly spawns a Prismantle body on a stripped-down monster master and checks that its combat
 * presentation and native rig survive attack poses, and that generated resources do not pile up.
 * Each cycle waits for the PrismantleModel to report Ready, takes a NativeSnapshot, drives three
 * attack poses plus a disable/re-enable through PrismantleCombatPresentation, compares the body
 * against the snapshot, then destroys it. The first cycle is a warm-up; a few seconds after its
 * teardown a Counts capture becomes the baseline. Once the loop ends, a final capture must not
 * exceed that baseline. Every outcome goes to the check callback as a pass flag and a label, and
 * Run must be stepped as a Unity coroutine on an active server.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.CharacterAI;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss
{
    internal static class BossQualityValidation
    {
        internal static IEnumerator Run(Action<bool, string> check, Vector3 origin)
        {
            // Without an active server, one failure is reported and nothing is spawned.
            if (!NetworkServer.active) { check(false, "quality requires active native server"); yield break; }
            // The whole run gets 57 real-time seconds, and new cycles stop 3 seconds before that,
            // leaving time for the resource drain at the end.
            float deadline = Time.realtimeSinceStartup + 57f;
            Counts baseline = new Counts();
            bool baselineReady = false;
            int completed = 0;
            // Cycle 0 is the warm-up and is never counted, so cycles 1 to 20 can bring completed
            // up to the 20 that the final check requires.
            for (int cycle = 0; cycle <= 20 && Time.realtimeSinceStartup < deadline - 3f; cycle++)
            {
                CharacterMaster master = null;
                try
                {
                    master = Spawn(origin + Vector3.up * .5f);
                    // The readiness wait ends after 8 seconds or at the run's cutoff, whichever
                    // comes first.
                    float readyDeadline = Mathf.Min(deadline - 3f, Time.realtimeSinceStartup + 8f);
                    CharacterBody body = null;
                    while (Time.realtimeSinceStartup < readyDeadline)
                    {
                        body = master ? master.GetBody() : null;
                        if (body && body.GetComponent<PrismantleModel>() && body.GetComponent<PrismantleModel>().Ready) break;
                        yield return null;
                    }
                    bool ready = body && body.GetComponent<PrismantleModel>() && body.GetComponent<PrismantleModel>().Ready;
                    check(ready, "quality cycle=" + cycle + " native model ready");
                    if (ready)
                    {
                        // The snapshot is taken before any attack runs, so Matches compares
                        // against the state the model was in when it became ready.
                        NativeSnapshot snapshot = new NativeSnapshot(body);
                        PrismantleCombatPresentation presentation = body.GetComponent<PrismantleCombatPresentation>();
                        bool clean = true, posed = true;
                        for (int attack = 0; attack < 3; attack++)
                        {
                            // Attack indices 0, 1 and 2 each get their own duration and requested
                            // value. Every attack is begun, pulsed, then ended after two frames.
                            float duration = attack == 0 ? 2.03f : (attack == 1 ? 2.1f : 2.918182f);
                            float requested = attack == 0 ? .95f : (attack == 1 ? 1.12f : 1.2f);
                            presentation.BeginAttack(attack, duration, Vector3.forward, requested);
                            presentation.PulseImpact(attack, body.corePosition, Vector3.forward);
                            yield return null;
                            yield return null;
                            // Two yielded frames let the presentation apply its pose before
                            // PoseWeight is read. A weight of 0.1 or less on any attack fails the
                            // posed flag.
                            posed &= presentation.PoseWeight > .1f;
                            presentation.EndAttack();
                            // After EndAttack, the pose must be restored within 0.001, movement
                            // unlocked, and no effects left active.
                            clean &= presentation.RestoredPoseError < .001f && !presentation.MovementLocked && presentation.ActiveEffectCount == 0;
                        }
                        // Attack 1 is started and left running, so disabling the component has to
                        // do the restoring itself.
                        presentation.BeginAttack(1, 2.1f, Vector3.forward, .8f);
                        yield return null;
                        yield return null;
                        presentation.enabled = false;
                        clean &= presentation.RestoredPoseError < .001f && !presentation.MovementLocked && presentation.ActiveEffectCount == 0;
                        // After re-enabling and one frame, no attack may be active (AttackId -1),
                        // and the pose must still be restored.
                        presentation.enabled = true;
                        yield return null;
                        clean &= presentation.RestoredPoseError < .001f && presentation.AttackId == -1;
                        check(posed && clean, "quality cycle=" + cycle + " three poses/end/disable/re-enable restore");
                        string detail;
                        check(snapshot.Matches(body, out detail), "quality cycle=" + cycle + " native rig/controller/motor/collider/bindposes invariant " + detail);
                        // Only non-warm-up cycles whose model became ready add to completed.
                        if (cycle > 0) completed++;
                    }
                }
                finally
                {
                    // The finally block runs even if the coroutine is stopped early, so every
                    // spawned master is torn down. The body is destroyed first, then the master's
                    // networked object.
                    if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
                }
                // Two frames let the destruction take effect before any counting.
                yield return null; yield return null;
                if (cycle == 0)
                {
                    // The baseline is captured 3 seconds after the first teardown, so resources
                    // created once and kept afterwards are already included in it.
                    yield return new WaitForSecondsRealtime(3f);
                    baseline = Counts.Capture();
                    baselineReady = true;
                    check(true, "quality warmed resource baseline " + baseline);
                }
                master = null;
            }
            check(completed == 20, "quality completed twenty sequential native spawn/pose/destroy cycles count=" + completed);
            float drainDeadline = Time.realtimeSinceStartup + 3f;
            Counts final = Counts.Capture();
            // Counts are polled for up to 3 seconds until they fall to the baseline. If no
            // baseline was ever taken, the loop is skipped and the final check fails.
            while (baselineReady && !final.AtMost(baseline) && Time.realtimeSinceStartup < drainDeadline) { yield return null; final = Counts.Capture(); }
            check(baselineReady && final.AtMost(baseline), "quality scoped Prismantle generated resources baseline=" + baseline + " final=" + final);
        }

        /// <summary>
        /// The monster master prefab found under "CommandoMonsterMaster" is spawned with its body
        /// swapped for the Prismantle body before spawning. Its AI and skill drivers are stripped,
        /// so only Run drives the presentation.
        /// </summary>
        private static CharacterMaster Spawn(Vector3 position)
        {
            MasterSummon summon = new MasterSummon();
            summon.masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
            summon.position = position;
            summon.rotation = Quaternion.identity;
            summon.teamIndexOverride = TeamIndex.Monster;
            summon.ignoreTeamMemberLimit = true;
            summon.useAmbientLevel = false;
            summon.preSpawnSetupCallback = m =>
            {
                m.bodyPrefab = PrismantleContent.Body;
                m.preventGameOver = true;
                foreach (BaseAI ai in m.GetComponents<BaseAI>()) UnityEngine.Object.DestroyImmediate(ai);
                // BaseAI components were just destroyed, so the master's private aiComponents
                // field is replaced with an empty array instead of keeping references to them.
                typeof(CharacterMaster).GetField("aiComponents", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(m, Array.Empty<BaseAI>());
                foreach (AISkillDriver driver in m.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(driver);
                foreach (EntityStateMachine state in m.GetComponents<EntityStateMachine>())
                {
                    // Every state machine starts in, returns to and is switched to Idle, so the
                    // body never acts on its own.
                    state.initialStateType = state.mainStateType = new SerializableEntityStateType(typeof(Idle));
                    state.SetNextState(new Idle());
                }
            };
            return summon.Perform();
        }

        /// <summary>
        /// Resource counts scoped to Prismantle-generated objects, compared field by field against
        /// the warmed baseline.
        /// </summary>
        private struct Counts
        {
            internal int meshes;
            internal int materials;
            internal int effects;
            internal int waves;
            internal int registeredBursts;
            internal static Counts Capture()
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets. The Unity bool
                // test in each Count skips destroyed objects, and effects are matched only by the
                // three exact object names.
                return new Counts {
                    waves = Resources.FindObjectsOfTypeAll<PrismantleClawWave>().Count(x => x),
                    registeredBursts = PrismantleCrystalBurst.ActiveInstanceCount,
                    meshes = Resources.FindObjectsOfTypeAll<Mesh>().Count(x => x && x.name.StartsWith("Prismantle", StringComparison.Ordinal)),
                    materials = Resources.FindObjectsOfTypeAll<Material>().Count(x => x && x.name.StartsWith("Prismantle", StringComparison.Ordinal)),
                    effects = Resources.FindObjectsOfTypeAll<GameObject>().Count(x => x && (x.name == "PrismantleCosmetic" || x.name == "PrismantleCrystalBurst" || x.name == "PrismantleAttackTelegraph")) };
            }
            /// <summary>
            /// Every field must be at or below the other's. For example, meshes 12 against a
            /// baseline of 12 passes, but one extra material fails even if all other counts
            /// dropped.
            /// </summary>
            internal bool AtMost(Counts other)
            { return meshes <= other.meshes && materials <= other.materials && effects <= other.effects && waves <= other.waves && registeredBursts <= other.registeredBursts; }
            public override string ToString()
            { return "meshes:" + meshes + ",materials:" + materials + ",effects:" + effects + ",waves:" + waves + ",registeredBursts:" + registeredBursts; }
        }

        /// <summary>
        /// Holds references and values from the model rig, animator, motor and capsule, so that
        /// Matches can later detect replaced objects or changed settings.
        /// </summary>
        private sealed class NativeSnapshot
        {
            private readonly Transform[] bones, parents;
            private readonly Vector3[] scales;
            private readonly Animator animator;
            private readonly RuntimeAnimatorController controller;
            private readonly CharacterMotor motor;
            private readonly bool motorEnabled;
            private readonly Transform motorParent;
            private readonly Vector3 motorScale;
            private readonly CapsuleCollider capsule;
            private readonly Transform colliderParent;
            private readonly Vector3 colliderScale, center;
            private readonly float radius, height;
            private readonly int direction;
            private readonly bool trigger, colliderEnabled;
            private readonly SkinnedMeshRenderer[] skins;
            private readonly Mesh[] meshes;
            private readonly Matrix4x4[][] bindposes;
            internal NativeSnapshot(CharacterBody body)
            {
                Transform rig = body.modelLocator.modelTransform;
                skins = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                meshes = skins.Select(x => x.sharedMesh).ToArray();
                bindposes = meshes.Select(x => x ? x.bindposes : new Matrix4x4[0]).ToArray();
                // Bones from all skins are merged, with destroyed entries dropped and duplicates
                // removed. The parents and scales arrays are indexed in step with bones.
                bones = skins.SelectMany(x => x.bones).Where(x => x).Distinct().ToArray();
                parents = bones.Select(x => x.parent).ToArray();
                scales = bones.Select(x => x.localScale).ToArray();
                animator = rig.GetComponent<Animator>();
                controller = animator.runtimeAnimatorController;
                motor = body.characterMotor;
                motorEnabled = motor.enabled;
                motorParent = motor.transform.parent;
                motorScale = motor.transform.localScale;
                capsule = body.GetComponent<CapsuleCollider>();
                // Without a capsule the collider fields keep their defaults, and Matches then
                // reports the collider as failed.
                if (capsule)
                {
                    colliderParent = capsule.transform.parent;
                    colliderScale = capsule.transform.localScale;
                    center = capsule.center;
                    radius = capsule.radius;
                    height = capsule.height;
                    direction = capsule.direction;
                    trigger = capsule.isTrigger;
                    colliderEnabled = capsule.enabled;
                }
            }
            internal bool Matches(CharacterBody body, out string detail)
            {
                // An empty bone list fails the rig check. Each bone must keep its parent and stay
                // within a squared scale difference of 1e-6.
                bool rig = bones.Length > 0 && bones.Select((x,i)=>x && x.parent == parents[i] && (x.localScale-scales[i]).sqrMagnitude < 1e-6f).All(x=>x);
                bool ai = animator && animator.runtimeAnimatorController == controller;
                // The motor must be the same object as before, with unchanged enabled state,
                // parent and scale.
                bool phys = body.characterMotor == motor && motor && motor.enabled == motorEnabled && motor.transform.parent == motorParent && (motor.transform.localScale-motorScale).sqrMagnitude < 1e-6f;
                bool collider = capsule && capsule.transform.parent == colliderParent && (capsule.transform.localScale-colliderScale).sqrMagnitude < 1e-6f && (capsule.center-center).sqrMagnitude < 1e-6f && capsule.radius == radius && capsule.height == height && capsule.direction == direction && capsule.isTrigger == trigger && capsule.enabled == colliderEnabled;
                bool bindings = true;
                for (int i = 0; i < skins.Length; i++)
                {
                    // A destroyed skin or a swapped shared mesh fails the bindings check outright.
                    // Otherwise, the bindpose counts must match and every one of the 16 matrix
                    // entries must lie within 1e-6.
                    if (!skins[i] || skins[i].sharedMesh != meshes[i]) bindings = false;
                    else
                    {
                        Matrix4x4[] current = skins[i].sharedMesh ? skins[i].sharedMesh.bindposes : new Matrix4x4[0];
                        if (current.Length != bindposes[i].Length) bindings = false;
                        else for (int b = 0; b < current.Length; b++)
                            for (int e = 0; e < 16; e++) if (Mathf.Abs(current[b][e] - bindposes[i][b][e]) > 1e-6f) bindings = false;
                    }
                }
                // Detail lists each sub-check, so a failure label shows which part changed.
                detail = "bones=" + bones.Length + " rig=" + rig + " controller=" + ai + " motor=" + phys + " collider=" + collider + " bindings=" + bindings;
                return rig && ai && phys && collider && bindings;
            }
        }
    }
}
