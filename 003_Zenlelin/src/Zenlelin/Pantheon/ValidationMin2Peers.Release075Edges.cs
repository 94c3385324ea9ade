/*
 * Runs the edge-case phases of a networked skill check for the Meltatix hero and judges them from
 * evidence gathered on each peer. PrepareRelease075EdgeLocal runs once per edge phase: it boosts
 * stats, places the body, can build a wall, and installs three runtime hooks. Those hooks and
 * TickRelease075EdgeInterruption then fill the shared edge075 fields with state transitions,
 * networked projectiles, Rally progress and travel, and they cancel the skill at set points on the
 * owning peer. CheckRelease075Edges turns those fields into a pass or fail.
 * ResetRelease075PeerEvidence later disposes the hooks and restores the body.
 */
using EntityStates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon {
internal sealed partial class ValidationMin2Peers : MonoBehaviour {
    /// <summary>
    /// Undoes everything PrepareRelease075EdgeLocal changed, so the next phase starts clean.
    /// Disposing each hook removes its detour, and the null-conditional calls make this harmless
    /// when no hooks were installed.
    /// </summary>
    private void ResetRelease075EdgeLocal() {
        edge075WindowHook?.Dispose();
        edge075WindowHook = null;
        edge075StateHook?.Dispose();
        edge075StateHook = null;
        edge075ProjectileHook?.Dispose();
        edge075ProjectileHook = null;
        // The wall exists only in the rally-wall phase; Unity's bool check also skips a wall that
        // was already destroyed.
        if (edge075Wall) { UnityEngine.Object.Destroy(edge075Wall); edge075Wall = null; }
        // Restores the base speeds saved before the phase multiplied them, then recalculates so
        // the derived attackSpeed and moveSpeed drop back as well.
        if (edge075StatBody) {
            edge075StatBody.baseAttackSpeed = edge075AttackBase;
            edge075StatBody.baseMoveSpeed = edge075MoveBase;
            edge075StatBody.RecalculateStats();
            edge075StatBody = null;
        }
        // The chained assignment clears all five evidence flags, so stale evidence from an earlier
        // phase cannot pass a later check.
        edge075Prepared = edge075Interrupted = edge075BuffSeen = edge075NativeProjectile = edge075ComboCompletionSeen = false;
        edge075Travel = edge075LastActive = edge075ExpectedTravel = 0f;
    }

    private void PrepareRelease075EdgeLocal() {
        // Does nothing outside an edge phase or when this phase is already prepared, so repeated
        // calls within one phase install the hooks only once.
        if (!target || current == null || !IsRelease075EdgePhase(current[2]) || edge075Prepared) return;
        edge075Prepared = true;
        InstallRelease075EdgeNativeEvents();
        // Saves the body and its base speeds so the reset can restore exactly these values.
        edge075StatBody = target;
        edge075AttackBase = target.baseAttackSpeed;
        edge075MoveBase = target.baseMoveSpeed;
        // In combo20 the base attack speed is multiplied by 20; CheckRelease075Edges later
        // requires the recalculated attackSpeed to be within 0.01 of that product.
        if (current[2] == "anim-075-edge-combo20") target.baseAttackSpeed = edge075AttackBase * 20f;
        if (current[2] == "anim-075-edge-rally-speed") target.baseMoveSpeed = edge075MoveBase * 4f;
        target.RecalculateStats();
        // Only the peer with authority over the body moves it and sets its aim. Every peer still
        // records Edge075Origin as the travel start, so travel is measured from the same point
        // everywhere.
        if (Util.HasEffectiveAuthority(target.gameObject)) {
            TeleportHelper.TeleportBody(target, Edge075Origin);
            if (target.characterMotor) target.characterMotor.velocity = Vector3.zero;
            target.inputBank.aimDirection = Vector3.forward;
        }
        edge075Start = Edge075Origin;
        // The cube is centred 2.5 units ahead of the origin and is 0.5 deep, so its near face sits
        // 2.25 units out; the rally-wall check then expects travel above 0.1 and below 2.5.
        if (current[2] == "anim-075-edge-rally-wall") {
            edge075Wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            edge075Wall.name = "Release075NativePeerWall";
            edge075Wall.layer = LayerIndex.world.intVal;
            edge075Wall.transform.position = Edge075Origin + Vector3.forward * 2.5f + Vector3.up * 2f;
            edge075Wall.transform.localScale = new Vector3(10f, 6f, 0.5f);
            // Pushes the new transform to the physics scene at once, so movement in the following
            // frames already collides with the wall.
            Physics.SyncTransforms();
        }
        Write("RELEASE075 edge local prepared=" + current[2]
            + " owns=" + Util.HasEffectiveAuthority(target.gameObject)
            + " attackSpeed=" + target.attackSpeed
            + " moveSpeed=" + target.moveSpeed
            + " realtime=" + Time.realtimeSinceStartup);
    }

    /// <summary>
    /// Installs three detours: one on EntityStateMachine.SetState, one on
    /// ProjectileController.PreStartClient and one on the static Meltatix melee Window method. Each
    /// hook first filters for the current edge phase and the target body before recording anything.
    /// </summary>
    private void InstallRelease075EdgeNativeEvents() {
        edge075StateHook = new MonoMod.RuntimeDetour.Hook(typeof(EntityStateMachine).GetMethod("SetState",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(EntityState) }, null),
            new Action<Action<EntityStateMachine, EntityState>, EntityStateMachine, EntityState>(
                (orig, machine, next) => {
                    // A transition counts only when it happens on a state machine attached to the
                    // target body during an edge phase. The expected state name comes from
                    // Release075State, for example RallyStep for any rally phase.
                    bool mine = target && current != null && IsRelease075EdgePhase(current[2]) && machine && machine.gameObject == target.gameObject;
                    string state = mine ? Release075State(current[2]) : null;
                    // Entry and exit are matched by the short type name. Exit means leaving the
                    // expected state for a different one, so re-entering the same state counts
                    // only as an entry.
                    bool enter = mine && next != null && next.GetType().Name == state;
                    bool exit = mine && machine.state != null && machine.state.GetType().Name == state && !enter;
                    if (mine && next != null && next.GetType().Name == "MeltatixComboComplete") edge075ComboCompletionSeen = true;
                    // Reads the outgoing RallyStep before orig replaces it, so its final progress
                    // is kept. Progress is scaled by 0.3: a progress of 0.9 gives 0.27, which
                    // passes the later limit of 0.28, while 1.0 gives 0.3 and fails it.
                    if (mine && machine.state is Meltatix.RallyStep preview) {
                        edge075ExpectedTravel = preview.TravelDistance;
                        edge075LastActive = Mathf.Max(edge075LastActive, preview.Progress * 0.3f);
                    }
                    orig(machine, next);
                    // After orig the machine holds the new RallyStep, so its travel distance can
                    // be read right away.
                    if (enter && machine.state is Meltatix.RallyStep ready) edge075ExpectedTravel = ready.TravelDistance;
                    if (enter) {
                        animationCastSeen = true;
                        // The age is measured from commandAt and only ever grows, so it keeps the
                        // latest entry time.
                        animationCastLastActiveAge = Mathf.Max(animationCastLastActiveAge, Time.realtimeSinceStartup - commandAt);
                        Write("RELEASE075 native typed transition ENTER actor=" + target.netId
                            + " machine=" + machine.customName + " state=" + state
                            + " phase=" + current[2] + " realtime=" + Time.realtimeSinceStartup);
                        // In combo-interrupt the owner cancels the combo as soon as it enters,
                        // before any attack window. The edge075Interrupted flag limits this to
                        // once, and SetNextStateToMain only queues the main state.
                        if (current[2] == "anim-075-edge-combo-interrupt"
                            && !edge075Interrupted && Util.HasEffectiveAuthority(target.gameObject)) {
                            edge075Interrupted = true;
                            machine.SetNextStateToMain();
                            Write("RELEASE075 real owner cancelled native combo before first attack window actor=" + target.netId);
                        }
                    }
                    if (exit) {
                        animationCastExited = true;
                        Write("RELEASE075 native typed transition EXIT actor=" + target.netId
                            + " machine=" + machine.customName + " state=" + state
                            + " after=" + (next is null ? "none" : next.GetType().FullName)
                            + " phase=" + current[2] + " realtime=" + Time.realtimeSinceStartup);
                    }
                }));
        // Runs after orig so the projectile is set up before its owner and network identity are
        // inspected.
        edge075ProjectileHook = new MonoMod.RuntimeDetour.Hook(typeof(RoR2.Projectile.ProjectileController).GetMethod("PreStartClient",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static), new Action<Action<RoR2.Projectile.ProjectileController>,
            RoR2.Projectile.ProjectileController>((orig, projectile) => {
                orig(projectile);
                // Client-side prediction copies and projectiles from other bodies are ignored.
                if (!target || current == null || !IsRelease075EdgePhase(current[2]) || !projectile
                    || projectile.owner != target.gameObject || projectile.isPrediction) return;
                NetworkIdentity identity = projectile.GetComponent<NetworkIdentity>();
                // A projectile with a zero netId has not been network-spawned, so it does not
                // count as a networked projectile.
                if (!identity || identity.netId.Value == 0) return;
                edge075NativeProjectile = true;
                Write("RELEASE075 native projectile RECEIVED actor=" + target.netId
                    + " projectile=" + identity.netId + " name=" + projectile.name
                    + " phase=" + current[2] + " realtime=" + Time.realtimeSinceStartup);
            }));
        // Wraps the melee window callback. In combo-after-first the owner cancels the combo only
        // after window index 0 has actually been processed by orig.
        edge075WindowHook = new MonoMod.RuntimeDetour.Hook(typeof(Meltatix.MeltatixMeleeWindows).GetMethod("Window",
            BindingFlags.NonPublic | BindingFlags.Static), new Action<Action<CharacterBody, uint, int, float>,
            CharacterBody, uint, int, float>((orig, owner, token, index, elapsed) => {
                orig(owner, token, index, elapsed);
                // Any other phase, a later window, an earlier cancel or a non-owning peer leaves
                // the combo running.
                if (!target || owner != target || current == null || current[2] != "anim-075-edge-combo-after-first"
                    || index != 0 || edge075Interrupted || !Util.HasEffectiveAuthority(owner.gameObject)) return;
                // The cancel goes to whichever of the body's state machines is currently running
                // LegionCombination.
                EntityStateMachine combo = owner.GetComponents<EntityStateMachine>()
                    .FirstOrDefault(m => m.state is Meltatix.LegionCombination);
                if (!combo) return;
                edge075Interrupted = true;
                combo.SetNextStateToMain();
                Write("RELEASE075 real owner cancelled combo AFTER actual first window receipt token=" + token
                    + " elapsed=" + elapsed + " realtime=" + Time.realtimeSinceStartup);
            }));
        Write("RELEASE075 native lifecycle observers installed only for explicit edge phase");
    }

    /// <summary>
    /// Applies only to the three combo phases. The monster found here is what the host's hit counts
    /// in CheckRelease075Edges are measured against.
    /// </summary>
    private void PrepareRelease075EdgeAim(string phase) {
        if (!IsRelease075EdgePhase(phase) || (phase != "anim-075-edge-combo20"
            && phase != "anim-075-edge-combo-interrupt" && phase != "anim-075-edge-combo-after-first")) return;
        // Takes the first Monster-team body whose feet are within 5 units of Edge075Origin.
        CharacterBody victim = CharacterBody.readOnlyInstancesList.FirstOrDefault(
            b => b && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster
                && Vector3.Distance(b.footPosition, Edge075Origin) < 5f);
        Check(victim, "RELEASE075 owner resolves real nearby native combo dummy before cast");
        if (!victim) return;
        // Aims at the centre of the main hurtbox collider when it exists, otherwise at the body's
        // core position.
        Collider hurt = victim.mainHurtBox ? victim.mainHurtBox.GetComponent<Collider>() : null;
        target.inputBank.aimDirection = ((hurt ? hurt.bounds.center : victim.corePosition) - target.aimOrigin).normalized;
        // Facing is flattened onto the horizontal plane so the body turns toward the target
        // without tilting.
        if (target.characterDirection) {
            target.characterDirection.forward = Vector3.ProjectOnPlane(target.inputBank.aimDirection, Vector3.up).normalized;
        }
        Write("RELEASE075 owner combo aimed origin=" + target.aimOrigin
            + " direction=" + target.inputBank.aimDirection
            + " hurt=" + (hurt ? hurt.bounds.center : victim.corePosition)
            + " victim=" + victim.netId);
    }
    /// <summary>
    /// An edge phase counts as still waiting for its cast during the first 0.4 seconds after
    /// commandAt.
    /// </summary>
    private bool Release075EdgeCastWaiting(string phase) =>
        IsRelease075EdgePhase(phase) && Time.realtimeSinceStartup - commandAt < 0.4f;

    /// <summary>
    /// Polling counterpart to the hooks: each call adds evidence that the hooks cannot see.
    /// </summary>
    private void TickRelease075EdgeInterruption() {
        if (!target || current == null || !IsRelease075EdgePhase(current[2])) return;
        // Nothing is recorded until a cast has been issued and an expected state is set.
        if (!animationCastIssued || animationExpectedState is null) return;
        // Travel is the largest horizontal distance from the start point seen so far, so vertical
        // movement and later returns toward the start do not lower it.
        edge075Travel = Mathf.Max(edge075Travel, Vector3.ProjectOnPlane(target.footPosition - edge075Start, Vector3.up).magnitude);
        BuffIndex rally = BuffCatalog.FindBuffIndex("ZenlelinMeltatixLegionRally");
        CharacterBody[] soldiers = CharacterBody.readOnlyInstancesList.Where(
            b => b && b.GetComponent<Meltatix.MeltatixSoldier>()).ToArray();
        // The buff counts only when there are exactly ten soldier bodies and each has exactly one
        // stack. The |= keeps the flag true once it has been seen.
        edge075BuffSeen |= rally != BuffIndex.None && soldiers.Length == 10
            && soldiers.All(b => b.GetBuffCount(rally) == 1);
        // Scans live projectiles as well, so a networked projectile still counts if the
        // PreStartClient hook did not record it.
        edge075NativeProjectile |= UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>()
            .Any(p => p && p.owner == target.gameObject
                && p.GetComponent<NetworkIdentity>() && p.GetComponent<NetworkIdentity>().netId.Value != 0);
        EntityStateMachine machine = target.GetComponents<EntityStateMachine>()
            .FirstOrDefault(m => m.state is Meltatix.RallyStep);
        if (machine) {
            Meltatix.RallyStep step = (Meltatix.RallyStep)machine.state;
            edge075ExpectedTravel = step.TravelDistance;
            edge075LastActive = Mathf.Max(edge075LastActive, step.Progress * 0.3f);
            // In rally-interrupt the owner cancels the open Rally once progress reaches 0.06. This
            // happens only once, and the check then expects no buff and no completed rally.
            if (current[2] == "anim-075-edge-rally-interrupt" && !edge075Interrupted
                && Util.HasEffectiveAuthority(target.gameObject) && step.Progress >= 0.06f) {
                edge075Interrupted = true;
                machine.SetNextStateToMain();
                Write("RELEASE075 real owner interrupted open Rally progress=" + step.Progress
                    + " travel=" + edge075Travel);
            }
        }
    }

    /// <summary>
    /// Phases that are not edge phases pass without any checks. Owner-only conditions are written
    /// as "!owner || ..." so that peers without authority are not failed for cancels they never
    /// perform.
    /// </summary>
    private bool CheckRelease075Edges(string phase) {
        if (!IsRelease075EdgePhase(phase)) return true;
        bool ok = true;
        bool owner = Util.HasEffectiveAuthority(target.gameObject);
        if (phase == "anim-075-edge-combo-interrupt") {
            // A combo cancelled on entry must show no completion state and no networked
            // projectile, and the host must have recorded no hits.
            ok &= (!owner || edge075Interrupted) && !edge075ComboCompletionSeen && !edge075NativeProjectile;
            if (host) ok &= edge075Hits.Count == 0;
            Write("RELEASE075 cancelled combo interruption=" + edge075Interrupted
                + " completionMarker=" + edge075ComboCompletionSeen
                + " nativeHits=" + edge075Hits.Count
                + " nativeProjectile=" + edge075NativeProjectile);
        } else if (phase == "anim-075-edge-combo-after-first") {
            ok &= (!owner || edge075Interrupted) && !edge075NativeProjectile;
            // Cancelling after the first window should leave exactly one host hit, a melee hit
            // with proc coefficient 0.7 and no projectile.
            if (host) ok &= edge075Hits.Count == 1 && edge075Hits[0].Proc == 0.7f
                && !edge075Hits[0].Projectile;
            Meltatix.MeltatixMeleeWindows windows = target.GetComponent<Meltatix.MeltatixMeleeWindows>();
            Write("RELEASE075 after-first cancelled combo interruption=" + edge075Interrupted
                + " nativeHits=" + edge075Hits.Count + " nativeProjectile=" + edge075NativeProjectile
                + " acceptedWindows=" + (windows ? windows.AcceptedWindows : 0u)
                + " rejectedWindows=" + (windows ? windows.RejectedWindows : 0u));
        } else if (phase == "anim-075-edge-combo20") {
            // Besides the attack speed, the host expects three hits, two melee at proc 0.7 and one
            // projectile at proc 1. Other peers only need to have seen the networked projectile.
            ok &= Mathf.Abs(target.attackSpeed - edge075AttackBase * 20f) < 0.01f;
            if (host) ok &= edge075Hits.Count == 3
                && edge075Hits.Count(h => h.Proc == 0.7f && !h.Projectile) == 2
                && edge075Hits.Count(h => h.Proc == 1f && h.Projectile) == 1;
            else ok &= edge075NativeProjectile;
        } else {
            // Completed rallies can only be compared on the host, so on other peers delta stays 0
            // and the delta conditions are skipped.
            int delta = host ? target.GetComponent<Meltatix.ShieldController>().RalliesCompleted - edge075RalliesBefore : 0;
            if (phase == "anim-075-edge-rally-interrupt") {
                // An interrupted Rally must not grant the buff or complete a rally, and the owning
                // peer must have done the interrupt.
                ok &= !edge075BuffSeen && (!owner || edge075Interrupted) && (!host || delta == 0);
            } else {
                // The wall and speed runs must complete exactly one rally and grant the buff, with
                // the scaled Rally progress kept under 0.28.
                ok &= edge075BuffSeen && (!host || delta == 1) && edge075LastActive < 0.28f;
            }
            // Travel must be real but shorter than 2.5, which is what the wall should stop it at.
            if (phase == "anim-075-edge-rally-wall") ok &= edge075Travel > 0.1f && edge075Travel < 2.5f;
            // With the higher move speed, the measured travel must land within 0.5 of the distance
            // that RallyStep itself reported.
            if (phase == "anim-075-edge-rally-speed") ok &= edge075ExpectedTravel > 0f
                && edge075Travel >= edge075ExpectedTravel - 0.5f && edge075Travel <= edge075ExpectedTravel + 0.5f;
            Write("RELEASE075 edge Rally delta=" + delta + " buff=" + edge075BuffSeen
                + " travel=" + edge075Travel + " activeAge=" + edge075LastActive
                + " interruption=" + edge075Interrupted);
        }
        Write("RELEASE075 edge result phase=" + phase + " host=" + host + " owns=" + owner
            + " nativeHits=" + edge075Hits.Count + " nativeProjectile=" + edge075NativeProjectile + " pass=" + ok);
        return ok;
    }

    /// <summary>
    /// True only when the 072 skill run is requested and the exact argument
    /// "--pantheon-net-release075" is on the command line.
    /// </summary>
    private static bool Release075PeersRequested {
        get {
            return Animation072SkillsRequested &&
                Environment.GetCommandLineArgs().Contains("--pantheon-net-release075");
        }
    }

    /// <summary>
    /// Maps a phase to the short state type name it exercises. The three combo phases map to
    /// LegionCombination and every rally edge phase maps to RallyStep.
    /// </summary>
    private static string Release075State(string phase) {
        if (phase.StartsWith("anim-075-edge-rally-", StringComparison.Ordinal)) return "RallyStep";
        if (phase == "anim-075-edge-combo20" || phase == "anim-075-edge-combo-interrupt"
            || phase == "anim-075-edge-combo-after-first") return "LegionCombination";
        // Any other phase loses its "anim-075-" prefix, so "anim-075-ShieldCounter" becomes
        // "ShieldCounter". The phase must be at least as long as that prefix, or Substring throws.
        return phase.Substring("anim-075-".Length);
    }

    /// <summary>
    /// Time allowed for each phase in seconds. All edge phases get 2.5, and states not listed also
    /// fall back to 2.5.
    /// </summary>
    private static float Release075PhaseDuration(string phase) {
        if (IsRelease075EdgePhase(phase)) return 2.5f;
        switch (Release075State(phase)) {
            case "ShieldCounter": return 7.0f;
            case "Deflection": return 5.0f;
            case "StandardOfResolve": return 9.0f;
            case "LegionCall": return 2.0f;
            case "RallyStep": return 6.5f;
            default: return 2.5f;
        }
    }

    /// <summary>
    /// Every list starts with idle, run and stop.
    /// </summary>
    private List<string> Release075Phases(string hero) {
        List<string> phases = new List<string> { "idle", "run", "stop" };
        if (Release075EdgesRequested) {
            // This check records a failure but does not stop the edge phases from being added.
            if (hero != "meltatix") Check(false, "RELEASE075 edges requires Meltatix");
            phases.AddRange(new[] { "anim-075-LegionCall",
                "anim-075-edge-rally-wall", "anim-075-edge-rally-speed",
                "anim-075-edge-rally-interrupt",
                "anim-075-edge-combo20", "anim-075-edge-combo-interrupt",
                "anim-075-edge-combo-after-first", "stop" });
            // An edge run returns here without any per-hero skill phases, even after the Meltatix
            // check fails.
            return phases;
        }
        if (hero == "meltatix") {
            phases.AddRange(new[] { "LegionCombination", "ShieldCharge", "Breach", "Interpose",
                "ShieldGuard", "ShieldCounter", "Deflection", "StandardOfResolve",
                "JavelinThrow", "PinningPilum", "LegionCall", "RallyStep" }
                .Select(s => "anim-075-" + s));
        } else {
            // Each supported non-Meltatix hero gets one phase, formatted with two digits, for
            // example "anim-075-Skill02" for zariel. An unknown hero records a failure and keeps
            // only the base phases and the final stop.
            int passive = hero == "zariel" ? 2 : hero == "raven-queen" ? 12 : hero == "tiamat" ? 24 : -1;
            if (passive >= 0) phases.Add("anim-075-Skill" + passive.ToString("D2"));
            else Check(false, "RELEASE075 unsupported targeted hero " + hero);
        }
        // The list ends with stop, so "stop" appears twice in it.
        phases.Add("stop");
        return phases;
    }

    /// <summary>
    /// Returns the first of the four skill slots whose family has any variant that starts the
    /// phase's state type, matched by short type name. It returns null when no slot matches.
    /// </summary>
    private GenericSkill Release075Slot(string phase) {
        string name = Release075State(phase);
        return new[] {
            target.skillLocator.primary,
            target.skillLocator.secondary,
            target.skillLocator.utility,
            target.skillLocator.special
        }.FirstOrDefault(s => s && s.skillFamily.variants.Any(
            v => v.skillDef && v.skillDef.activationState.stateType != null
                && v.skillDef.activationState.stateType.Name == name));
    }

    /// <summary>
    /// Within a slot, picks the first variant's SkillDef whose activation state has the phase's
    /// short type name, or null if there is none.
    /// </summary>
    private SkillDef Release075Definition(GenericSkill slot, string phase) {
        return slot.skillFamily.variants.Select(v => v.skillDef).FirstOrDefault(
            d => d && d.activationState.stateType != null
                && d.activationState.stateType.Name == Release075State(phase));
    }

    /// <summary>
    /// Clears both the general peer evidence and, through ResetRelease075EdgeLocal, the edge state,
    /// so hooks and stat changes do not leak into the next phase.
    /// </summary>
    private void ResetRelease075PeerEvidence() {
        release075Persistent = release075Expired = release075Windup = release075Release
            = release075Projectile = release075Soldiers = release075Rally = false;
        release075Start = Vector3.zero;
        release075Travel = 0f;
        ResetRelease075EdgeLocal();
    }

    /// <summary>
    /// Builds the full buff name from the "ZenlelinMeltatix" prefix; a buff that is not registered
    /// counts as absent instead of being queried.
    /// </summary>
    private static bool Release075Buff(CharacterBody body, string suffix) {
        BuffIndex buff = BuffCatalog.FindBuffIndex("ZenlelinMeltatix" + suffix);
        return buff != BuffIndex.None && body.HasBuff(buff);
    }
}
}
