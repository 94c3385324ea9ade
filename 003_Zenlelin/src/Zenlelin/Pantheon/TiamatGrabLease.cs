/*
 * Server-side hold of one character body by a caster during a flame-choke cast. The component sits
 * on the victim. Capture stops the two capsules colliding, turns the victim's capsule into a
 * trigger, swaps a held controller into its motor, and registers teleport guards and an optional
 * pair session. Each physics tick, FixedUpdate steers the victim's feet along the cast's
 * trajectory relative to the owner, and aborts if the owner or victim dies, the watchdog expires,
 * or the world blocks the move. Release undoes each change once; Abort, teleport cancels and
 * component teardown all funnel into it.
 */
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon {
    [DefaultExecutionOrder(11000)]
    public sealed class TiamatGrabLease : MonoBehaviour {
        /// <summary>
        /// Bodies with this flag bit set are refused by both Eligible and Capture.
        /// </summary>
        const CharacterBody.BodyFlags GrabImmuneFlag = (CharacterBody.BodyFlags)524288;
        CharacterBody owner, victim;
        TiamatFlameChokeState state;
        float expires, nextStun;
        bool held, ignoredCollision;
        Collider casterCollider, victimCollider;
        TiamatGrabTeleportGuard teleportGuard, victimTeleportGuard;
        TiamatGrabPair pair;
        uint pairToken;
        internal static string LastReleaseReason = "none";
        bool originalCapsuleTrigger;
        TiamatHeldMotorController heldController;
        Vector3 coreFootOffset;
        internal Vector3 ImpactPoint { get; private set; }
        /// <summary>
        /// True only while held and the victim's motor still uses the controller installed by
        /// Capture; if anything else has replaced it, this turns false.
        /// </summary>
        internal bool ControlsNativeMotor =>
            held && victim && victim.characterMotor && victim.characterMotor.Motor.CharacterController == heldController;
        /// <summary>
        /// The final check refuses bodies that already carry a lease, so each body holds at most
        /// one.
        /// </summary>
        internal static bool Eligible(CharacterBody body) =>
            Combat.Movable(body) && (body.bodyFlags & GrabImmuneFlag) == 0 &&
            Util.HasEffectiveAuthority(body.gameObject) && !body.GetComponent<TiamatGrabLease>();

        /// <summary>
        /// Returns false and changes nothing but victim when not on the server, the caster is gone,
        /// or the victim is immovable, not an enemy, without effective authority, or grab-immune.
        /// </summary>
        internal bool Capture(CharacterBody caster, TiamatFlameChokeState cast) {
            victim = GetComponent<CharacterBody>();
            if (!NetworkServer.active || !caster || !Combat.Movable(victim) ||
                !Combat.Enemy(caster, victim.healthComponent) ||
                !Util.HasEffectiveAuthority(victim.gameObject) ||
                (victim.bodyFlags & GrabImmuneFlag) != 0) return false;
            owner = caster;
            state = cast;
            // Watchdog: FixedUpdate aborts once the fixed clock passes the cast's remaining
            // lifetime.
            expires = Time.fixedTime + cast.RemainingLifetime;
            ImpactPoint = victim.footPosition;
            casterCollider = caster.GetComponent<CapsuleCollider>();
            victimCollider = victim.GetComponent<CapsuleCollider>();
            // Collision is only disabled, and ignoredCollision only set, when it was not already
            // ignored, so Release re-enables only what this lease turned off.
            if (casterCollider && victimCollider &&
                !Physics.GetIgnoreCollision(casterCollider, victimCollider)) {
                Physics.IgnoreCollision(casterCollider, victimCollider, true);
                ignoredCollision = true;
            }
            // Saved before the capsule is forced to a trigger below, so Release can restore the
            // earlier setting.
            originalCapsuleTrigger = victimCollider && victimCollider.isTrigger;
            coreFootOffset = victim.corePosition - victim.footPosition;
            capturedAt = Time.fixedTime;
            // Victim core position relative to the caster's feet, expressed in the grab-direction
            // frame; FixedUpdate blends from this toward the trajectory so the victim does not
            // snap at capture.
            captureLocal = Quaternion.Inverse(Quaternion.LookRotation(cast.GrabDirection)) *
                (victim.corePosition - caster.footPosition);
            heldController = new TiamatHeldMotorController(victim.characterMotor);
            victim.characterMotor.Motor.CharacterController = heldController;
            if (victimCollider) victimCollider.isTrigger = true;
            held = true;
            LastReleaseReason = "active";
            // The same guard component is reused if present; Held is pointed at this lease so a
            // teleport can call the Cancel methods.
            teleportGuard = caster.GetComponent<TiamatGrabTeleportGuard>() ??
                caster.gameObject.AddComponent<TiamatGrabTeleportGuard>();
            teleportGuard.Victim = false;
            teleportGuard.Held = this;
            victimTeleportGuard = victim.GetComponent<TiamatGrabTeleportGuard>() ??
                victim.gameObject.AddComponent<TiamatGrabTeleportGuard>();
            victimTeleportGuard.Victim = true;
            victimTeleportGuard.Held = this;
            pair = caster.GetComponent<TiamatGrabPair>();
            // A zero token means no pair session, and Release then skips ServerEnd.
            if (pair) pairToken = pair.ServerBegin(victim, cast.RemainingLifetime);
            return true;
        }

        internal static Vector3 LastFootCoreOffset;
        internal static uint LastRestoredVictim;
        internal static bool LastRestoredMotor, LastRestoredTrigger;
        Vector3 captureLocal;
        float capturedAt;

        void FixedUpdate() {
            if (!held) return;
            if (!NetworkServer.active || !owner || !victim || !owner.healthComponent.alive ||
                !victim.healthComponent.alive || state == null || Time.fixedTime > expires) {
                Abort("invalid/death/watchdog");
                return;
            }
            Vector3 forward = state.GrabDirection;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            float cast = state.PhaseProgress;

            // The blend weight runs 0 to 1 over 0.12 s after capture, e.g. at 0.06 s SmoothStep
            // gives 0.5, halfway between the captured offset and the trajectory point.
            Vector3 desired = Vector3.Lerp(captureLocal, TiamatGrabTrajectory.Local(state.GrabPhase, cast),
                Mathf.SmoothStep(0f, 1f, (Time.fixedTime - capturedAt) / 0.12f));
            KinematicCharacterMotor ownerMotor = owner.characterMotor ? owner.characterMotor.Motor : null;
            Vector3 ownerFootOffset = owner.footPosition - owner.transform.position;
            // desired is applied in a basis of right, world up and grab forward, starting from the
            // owner's feet; the result is where the victim's core should be.
            Vector3 pivot = (ownerMotor ? ownerMotor.TransientPosition + ownerFootOffset : owner.footPosition) +
                right * desired.x + Vector3.up * desired.y + forward * desired.z;
            LastFootCoreOffset = coreFootOffset;
            Vector3 footTarget = pivot - LastFootCoreOffset;
            // The hint is shifted by the owner's motor change between InitialTickPosition and
            // TransientPosition this tick, and is later written as the victim's
            // InitialTickPosition.
            Vector3 hint = footTarget +
                (ownerMotor ? ownerMotor.InitialTickPosition - ownerMotor.TransientPosition : Vector3.zero);
            Vector3 up = footTarget + Vector3.up;
            const float probeLength = 3f;
            // Ground within 3 m below a point 1 m above the target counts only if its normal is
            // within about 49 degrees of up; the feet are then kept 0.08 m above it, e.g. a target
            // at y 0.0 over ground at 0.5 is raised to 0.58.
            if (Physics.Raycast(up, Vector3.down, out RaycastHit support, probeLength, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore) && Vector3.Dot(support.normal, Vector3.up) > .65f) {
                footTarget.y = Mathf.Max(footTarget.y, support.point.y + .08f);
                hint.y = Mathf.Max(hint.y, support.point.y + .08f);
            }
            Vector3 requestedDelta = footTarget - victim.footPosition;
            float requested = requestedDelta.magnitude;
            // Moves of 0.01 or less skip the clearance probe and count as fully allowed; longer
            // ones probe 0.08 beyond the requested distance.
            float allowed = requested > .01f ?
                Combat.Clearance(victim, requestedDelta / requested, requested + .08f, out _) : requested;
            bool los = Combat.Clear(owner.corePosition, footTarget + Vector3.up * .4f);
            bool endpoint = EndpointClear(requestedDelta);
            // Any blocked line of sight, shortened clearance or overlapping endpoint ends the grab
            // instead of moving the victim partway.
            if (!los || allowed < requested || !endpoint) {
                Abort($"world obstruction clear={allowed} requested={requested} LOS={los} endpoint={endpoint} desiredFoot={footTarget}");
                return;
            }

            var hurt = victim.GetComponent<SetStateOnHurt>();
            // A fresh 0.25 s stun every 0.12 s renews the stun before it lapses.
            if (hurt && Time.fixedTime >= nextStun) { nextStun = Time.fixedTime + 0.12f; hurt.SetStun(0.25f); }

            var motor = victim.characterMotor;
            // Ungrounding and zeroing velocity and move input keep the motor from adding its own
            // motion to the position set next.
            motor.Motor.ForceUnground(0.1f);
            motor.velocity = Vector3.zero;
            motor.moveDirection = Vector3.zero;
            Vector3 footOffset = victim.footPosition - victim.transform.position;
            motor.Motor.SetPosition(footTarget - footOffset, false);
            motor.Motor.InitialTickPosition = hint - footOffset;
            if (Physics.Raycast(footTarget + Vector3.up * .2f, Vector3.down, out RaycastHit impact,
                    3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                Vector3.Dot(impact.normal, Vector3.up) > .65f)
                ImpactPoint = impact.point;
            else ImpactPoint = victim.footPosition;
        }

        /// <summary>
        /// Refreshes the core-to-foot offset every frame so the next FixedUpdate places the core,
        /// not the feet, on the pivot.
        /// </summary>
        void LateUpdate() {
            if (NetworkServer.active && held && victim) coreFootOffset = victim.corePosition - victim.footPosition;
        }

        /// <summary>
        /// Tests a capsule at the victim's bounds moved by delta; e.g. extents 0.5 by 0.4 give
        /// radius 0.45, and with bounds from y 0 to 2 the capsule spans centres at 0.53 and 1.55.
        /// </summary>
        bool EndpointClear(Vector3 delta) {
            Bounds bounds = victimCollider ? victimCollider.bounds :
                new Bounds(victim.corePosition, new Vector3(1f, 2f, 1f));
            float r = Mathf.Max(.2f, Mathf.Max(bounds.extents.x, bounds.extents.z) * .9f);
            Vector3 start = new Vector3(bounds.center.x, bounds.min.y + r + .08f, bounds.center.z) + delta;
            Vector3 end = new Vector3(bounds.center.x, Mathf.Max(bounds.min.y + r + .08f, bounds.max.y - r),
                                      bounds.center.z) + delta;
            return !Physics.CheckCapsule(start, end, r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// CaptureLost is called before Release, while held is still true; the Destroy that follows
        /// runs OnDisable and OnDestroy, which then find held false and do not report again.
        /// </summary>
        void Abort(string reason) {
            LastReleaseReason = reason;
            state?.CaptureLost(this);
            Release();
            Destroy(this);
        }

        internal void CancelForOwnerTeleport() => Abort("owner teleport");
        internal void CancelForVictimTeleport() => Abort("victim teleport");

        /// <summary>
        /// Idempotent: pair, guards and collision are cleared each time, and the held restore runs
        /// only on the first call after a capture.
        /// </summary>
        internal void Release(bool impact = false) {
            if (pair && pairToken != 0) pair.ServerEnd(pairToken, impact);
            pair = null;
            pairToken = 0;
            // Guard links are cleared only if still pointing at this lease, so a newer lease
            // sharing a guard is left in place.
            if (victimTeleportGuard && victimTeleportGuard.Held == this) victimTeleportGuard.Held = null;
            victimTeleportGuard = null;
            if (teleportGuard && teleportGuard.Held == this) teleportGuard.Held = null;
            teleportGuard = null;
            if (ignoredCollision && casterCollider && victimCollider)
                Physics.IgnoreCollision(casterCollider, victimCollider, false);
            ignoredCollision = false;
            if (!held) return;
            held = false;
            if (LastReleaseReason == "active") LastReleaseReason = "state release";
            if (victimCollider) victimCollider.isTrigger = originalCapsuleTrigger;
            if (victim && victim.characterMotor) {
                victim.characterMotor.velocity = Vector3.zero;
                // The previous controller goes back only if the held one is still installed, so a
                // controller swapped in by something else is not overwritten.
                if (heldController != null &&
                    victim.characterMotor.Motor.CharacterController == heldController)
                    victim.characterMotor.Motor.CharacterController = heldController.Previous;
                heldController = null;
                LastRestoredVictim = victim.netId.Value;
                LastRestoredMotor = victim.characterMotor.enabled;
                LastRestoredTrigger = victimCollider && victimCollider.isTrigger;
            }
            owner = null;
            state = null;
        }

        /// <summary>
        /// Disabling or destroying the component releases it, and tells the cast only if the grab
        /// was still held.
        /// </summary>
        void OnDisable() { if (held) state?.CaptureLost(this); Release(); }
        void OnDestroy() { if (held) state?.CaptureLost(this); Release(); }
    }
}
