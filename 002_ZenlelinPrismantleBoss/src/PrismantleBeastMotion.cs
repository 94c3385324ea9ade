/*
 * Animates a character's bones procedurally from named clips, and keeps a reference-counted cache
 * of shared textures. Each LateUpdate, PrismantleBeastMotion reads the body's entity state
 * machines, health and motor. It picks one clip from the motion spec in priority order (death,
 * attack, spawn, stun, airborne, landing, gait, idle), computes a normalized phase, and Render
 * crossfades every bone from a captured pose toward the sampled pose. Initialize must run before
 * anything renders; it validates the clip map and sets Ready, and disabling the component restores
 * the rest pose. PrismantleBeastTextureCache hands out Lease objects, shares one texture per key
 * on the Unity main thread, and schedules destruction when the last lease is disposed.
 */
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;
using RoR2;

namespace Zenlelin.PrismantleBoss
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after default-order scripts, so the bone
    /// poses written here are the last ones set in the frame by those scripts.
    /// </summary>
    [DefaultExecutionOrder(9500)]
    public sealed class PrismantleBeastMotion : MonoBehaviour
    {
        private CharacterBody body;
        private PrismantleBeastAssets assets;
        private PrismantleBeastAssets.MotionSpec map;
        /// <summary>
        /// Captured once in Initialize; state machines added to the body later are not scanned.
        /// </summary>
        private EntityStateMachine[] machines;
        /// <summary>
        /// Bone local poses captured when the selected identity changes; they are the start of the
        /// crossfade in Render.
        /// </summary>
        private Vector3[] fromPositions;
        private Quaternion[] fromRotations;
        /// <summary>
        /// A change of identity restarts the crossfade; death and landing use fixed sentinel
        /// objects so repeated frames of those states keep the same identity.
        /// </summary>
        private object identity, deathIdentity = new object(), landingIdentity = new object();
        /// <summary>
        /// landingClock starts at 999 so no landing clip plays until a real airborne-to-grounded
        /// edge resets it to zero.
        /// </summary>
        private float clock, gaitPhase, transition, deathClock, bodyClock, landingClock = 999f;
        /// <summary>
        /// groundKnown stays false for the first frame so the initial grounded reading is not taken
        /// for a landing.
        /// </summary>
        private bool groundKnown, wasGrounded, wasDead, positionValid, warnedMissing;
        /// <summary>
        /// remoteVelocity is the smoothed finite-difference estimate used when the motor velocity
        /// is not read directly.
        /// </summary>
        private Vector3 previousPosition, remoteVelocity;
        private EntityStates.EntityState previousBodyState;

        public string ActiveClip { get; private set; }
        public float NormalizedTime { get; private set; }
        /// <summary>
        /// True only while an attack clip whose contact point lies strictly inside (0,1) is being
        /// remapped around that contact.
        /// </summary>
        public bool ContactCalibrated { get; private set; }
        public bool Frozen { get; private set; }
        /// <summary>
        /// Horizontal speed in world units per second, with the vertical component projected out.
        /// </summary>
        public float ObservedSpeed { get; private set; }
        public bool Ready { get; private set; }

        /// <summary>
        /// Throws on a missing body, rig or spec, a missing idle clip, any non-empty clip name that
        /// is not in the rig, or bad blend and gait numbers, so LateUpdate can assume idle
        /// resolves.
        /// </summary>
        internal void Initialize(CharacterBody owner, PrismantleBeastAssets rig, PrismantleBeastAssets.MotionSpec definition)
        {
            if (!owner || !rig || definition == null)
                throw new ArgumentException("Beast06 motion requires authored rig/body/map");
            body = owner;
            assets = rig;
            map = definition;
            machines = body.GetComponents<EntityStateMachine>();
            if (Get(map.idle) == null)
                throw new InvalidOperationException("Beast06 requires explicit original idle clip mapping");
            ValidateOptional(map.walk); ValidateOptional(map.run); ValidateOptional(map.death);
            ValidateOptional(map.spawn); ValidateOptional(map.hit); ValidateOptional(map.air); ValidateOptional(map.land);
            ValidateOptional(map.walkBack); ValidateOptional(map.walkLeft); ValidateOptional(map.walkRight); ValidateOptional(map.rushTravel);
            if (map.attacks != null) foreach (var a in map.attacks) ValidateOptional(a);
            // crossfade is a time in seconds limited to 0..1; the gait speeds are divisors when
            // scaling playback rate, so they must be positive.
            if (!PrismantleBeastAssets.Finite(map.crossfade) || map.crossfade < 0 || map.crossfade > 1 ||
                !PrismantleBeastAssets.Finite(map.walkSpeed) || map.walkSpeed <= 0 ||
                !PrismantleBeastAssets.Finite(map.runSpeed) || map.runSpeed <= 0)
                throw new InvalidOperationException("Invalid Beast06 visual blend/gait settings");
            fromPositions = new Vector3[assets.Bones.Length];
            fromRotations = new Quaternion[assets.Bones.Length];
            // Starts from the rest pose so the first crossfade blends from rest.
            assets.RestoreRest();
            Ready = true;
            ResetTracking();
        }
        private void ValidateOptional(string name)
        {
            if (!string.IsNullOrEmpty(name) && Get(name) == null)
                throw new InvalidOperationException("Unknown original Beast06 clip " + name);
        }
        /// <summary>
        /// Yields null for an empty name, destroyed assets or an unknown name, which lets callers
        /// chain fallbacks with ??.
        /// </summary>
        private PrismantleBeastAssets.BeastClip Get(string name)
        {
            PrismantleBeastAssets.BeastClip clip;
            return string.IsNullOrEmpty(name) || !assets || !assets.Clips.TryGetValue(name, out clip) ? null : clip;
        }
        /// <summary>
        /// previousPosition is left as it is, but clearing positionValid makes the next Velocity
        /// call ignore it.
        /// </summary>
        private void ResetTracking()
        {
            identity = null; previousBodyState = null; positionValid = false;
            remoteVelocity = Vector3.zero; transition = clock = gaitPhase = deathClock = bodyClock = 0;
            wasDead = false; groundKnown = false; wasGrounded = false; landingClock = 999;
            ActiveClip = null; NormalizedTime = 0; ContactCalibrated = false; Frozen = false; ObservedSpeed = 0;
        }
        /// <summary>
        /// The first sample, a jump over 25 units in one frame (625 is 25 squared) or a zero time
        /// step counts as a teleport and yields zero. Otherwise the server reads the motor
        /// velocity, and any other case low-pass filters the finite difference with factor
        /// 1-exp(-12·dt), about 0.18 at 60 fps.
        /// </summary>
        private Vector3 Velocity(float dt)
        {
            Vector3 current = body.transform.position;
            Vector3 measured = positionValid ? current - previousPosition : Vector3.zero;
            // previousPosition is updated before the teleport test, so the frame after a teleport
            // measures from the new spot.
            previousPosition = current; bool teleport = !positionValid || measured.sqrMagnitude > 625f || dt <= 1e-6f;
            positionValid = true;
            if (teleport) { remoteVelocity = Vector3.zero; return Vector3.zero; }
            // On the server the motor velocity is returned directly and remoteVelocity is left
            // unchanged.
            if (UnityEngine.Networking.NetworkServer.active && body.characterMotor) return body.characterMotor.velocity;
            var raw = measured / dt;
            if (!PrismantleBeastAssets.Finite(raw)) raw = Vector3.zero;
            remoteVelocity = Vector3.Lerp(remoteVelocity, raw, 1f - Mathf.Exp(-dt * 12f));
            return remoteVelocity;
        }
        private void LateUpdate()
        {
            if (!Ready || !body || !assets) return;
            float dt = Mathf.Max(0, Time.deltaTime);
            bool dead = body.healthComponent && !body.healthComponent.alive;
            PrismantleAttackState attack = null; EntityStates.EntityState bodyState = null;
            // If several machines hold an attack state, the last one iterated wins; the Body
            // machine is found by its custom name.
            foreach (var m in machines) if (m)
            {
                var s = m.state as PrismantleAttackState; if (s != null) attack = s;
                if (m.customName == "Body") bodyState = m.state;
            }
            // Recognized by the state's full type name; a dead body is never treated as frozen.
            Frozen = !dead && bodyState != null && bodyState.GetType().FullName == "EntityStates.FrozenState";
            // Frozen leaves bones and clocks untouched; clearing positionValid makes the first
            // frame after thawing report zero velocity instead of a jump.
            if (Frozen) { previousPosition = body.transform.position; positionValid = false; return; }
            // bodyClock is time spent in the current Body state and drives the spawn and stun
            // phases.
            if (previousBodyState != bodyState) { previousBodyState = bodyState; bodyClock = 0; } else bodyClock += dt;
            clock += dt;
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            // Landing is only detected on a false-to-true grounded edge after at least one earlier
            // frame has been observed.
            if (groundKnown && !wasGrounded && grounded) landingClock = 0; else landingClock += dt;
            wasGrounded = grounded; groundKnown = true;
            Vector3 velocity = Velocity(dt);
            ObservedSpeed = Vector3.ProjectOnPlane(velocity, Vector3.up).magnitude;

            PrismantleBeastAssets.BeastClip selected = null;
            float phase = 0f; object selectedIdentity = null; ContactCalibrated = false;
            if (dead)
            {
                // deathClock restarts on the alive-to-dead edge, and the clamped phase then holds
                // the clip's last frame.
                if (!wasDead) deathClock = 0; deathClock += dt;
                selected = Get(map.death) ?? Get(map.idle);
                phase = Mathf.Clamp01(deathClock / selected.Duration);
                selectedIdentity = deathIdentity;
            }
            else if (attack != null)
            {
                // AttackId indexes the attacks array; an index out of range or an unmapped clip
                // falls back to idle, with the warning logged once per component.
                string clipName = map.attacks != null && attack.AttackId >= 0 && attack.AttackId < map.attacks.Length
                    ? map.attacks[attack.AttackId] : null;
                selected = Get(clipName);
                if (selected == null)
                {
                    selected = Get(map.idle);
                    if (!warnedMissing) { warnedMissing = true; Debug.LogWarning("Beast06 attack mapping missing; authored idle fallback, attack animation is NOT validated"); }
                }
                // The 0.001 floor keeps a zero Duration from dividing by zero.
                float progress = Mathf.Clamp01(attack.PresentationAge / Mathf.Max(.001f, attack.Duration));
                float targetTime = attack.Windup / Mathf.Max(.001f, attack.Duration);
                // Example: Duration 2, Windup 0.5 and ImpactDuration 0.5 give a target window of
                // 0.25..0.5. With clip contact 0.4..0.6, progress 0.25 maps to phase 0.4, progress
                // 0.375 to 0.5, and progress 0.5 to 0.6.
                phase = PhaseAtContact(progress, targetTime, (attack.Windup + attack.ImpactDuration) / Mathf.Max(.001f, attack.Duration), selected.Contact, selected.ContactEnd);
                ContactCalibrated = selected.Contact > 0 && selected.Contact < 1;
                selectedIdentity = attack;
                // Attack 2 in its phase 1 switches to the rush travel clip, advanced by the time
                // since windup scaled by the speed ratio to runSpeed, clamped to 0.05..4.
                if (attack.AttackId == 2 && attack.Phase == 1 && Get(map.rushTravel) != null)
                {
                    selected = Get(map.rushTravel);
                    phase = Phase(selected, Mathf.Max(0, attack.PresentationAge - attack.Windup) * Mathf.Clamp(ObservedSpeed / Mathf.Max(.01f, map.runSpeed), .05f, 4f));
                    ContactCalibrated = false;
                }
            }
            else
            {
                // Body states are matched by a case-insensitive substring of the type name; a
                // missing Body state gives an empty name that matches nothing.
                var stateName = bodyState != null ? bodyState.GetType().Name : "";
                // Checks run in order (spawn, stun, airborne, then landing while landingClock is
                // shorter than the land clip), and each applies only if its clip is mapped.
                if (stateName.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0 && Get(map.spawn) != null)
                    { selected = Get(map.spawn); phase = Mathf.Clamp01(bodyClock / selected.Duration); selectedIdentity = bodyState; }
                else if (stateName.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0 && Get(map.hit) != null)
                    { selected = Get(map.hit); phase = Mathf.Clamp01(bodyClock / selected.Duration); selectedIdentity = bodyState; }
                else if (body.characterMotor && !body.characterMotor.isGrounded && Get(map.air) != null)
                    { selected = Get(map.air); phase = Phase(selected, clock); selectedIdentity = selected; }
                else if (grounded && Get(map.land) != null && landingClock < Get(map.land).Duration)
                    { selected = Get(map.land); phase = Mathf.Clamp01(landingClock / selected.Duration); selectedIdentity = landingIdentity; }
                else if (ObservedSpeed > .2f)
                {
                    // Example: with walkSpeed 5, any speed above 6.5 counts as running even
                    // without sprinting.
                    bool running = body.isSprinting || ObservedSpeed > map.walkSpeed * 1.3f;
                    selected = running ? Get(map.run) : null;
                    if (selected == null)
                    {
                        // Velocity is taken into the model's local frame. Moving backward beyond
                        // 35% of speed picks walkBack; otherwise sideways beyond 65% picks left or
                        // right. For speed 4 and local (3,0,-1), -1 is not below -1.4 but 3
                        // exceeds 2.6, so walkRight is chosen.
                        Vector3 local = transform.InverseTransformDirection(velocity);
                        string gait = local.z < -.35f * ObservedSpeed ? map.walkBack :
                            Mathf.Abs(local.x) > .65f * ObservedSpeed ? (local.x < 0 ? map.walkLeft : map.walkRight) : map.walk;
                        // An unmapped directional gait falls back to walk, then run, and then
                        // idle.
                        selected = Get(gait) ?? Get(map.walk) ?? Get(map.run);
                    }
                    selected = selected ?? Get(map.idle);
                    float ownSpeed = running ? map.runSpeed : map.walkSpeed;
                    // gaitPhase counts clip cycles and is shared across walk, run and direction
                    // changes, so switching gait keeps foot timing. Example: at runSpeed with a 1
                    // s clip, it advances one cycle per second.
                    gaitPhase += dt * Mathf.Clamp(ObservedSpeed / Mathf.Max(.01f, ownSpeed), .05f, 4f) / selected.Duration;
                    phase = selected.Loop ? Mathf.Repeat(gaitPhase, 1f) : Mathf.Clamp01(gaitPhase);
                    selectedIdentity = selected;
                }
                else { selected = Get(map.idle); phase = Phase(selected, clock); selectedIdentity = selected; }
            }
            // Updated after clip selection so this frame's death edge was still visible above.
            wasDead = dead;
            Render(selected, phase, selectedIdentity, dt);
        }
        /// <summary>
        /// Looping clips wrap seconds into 0..1; non-looping clips clamp and hold the end.
        /// </summary>
        private static float Phase(PrismantleBeastAssets.BeastClip clip, float seconds)
        {
            return clip.Loop ? Mathf.Repeat(seconds / clip.Duration, 1f) : Mathf.Clamp01(seconds / clip.Duration);
        }
        /// <summary>
        /// Piecewise-linear remap that makes gameplay progress target land on clip phase source.
        /// Example: target 0.3 and source 0.6 map progress 0.15 to 0.3 and 0.65 to 0.8. Degenerate
        /// inputs return progress unchanged.
        /// </summary>
        internal static float PhaseAtContact(float progress, float target, float source)
        {
            progress = Mathf.Clamp01(progress);
            if (source <= 0f || source >= 1f || target <= 0f || target >= 1f) return progress;
            return progress <= target
                ? progress * source / target
                : source + ((progress - target) * (1f - source) / (1f - target));
        }

        /// <summary>
        /// Three segments align both the start and the end of the impact window with the clip's
        /// contact span. If any bound is out of order, non-finite or outside (0,1), it falls back
        /// to the single-point remap.
        /// </summary>
        internal static float PhaseAtContact(float progress, float target, float targetEnd, float source, float sourceEnd)
        {
            if (!PrismantleBeastAssets.Finite(sourceEnd) || source <= 0f || source >= 1f || sourceEnd <= source || sourceEnd >= 1f ||
                target <= 0f || targetEnd <= target || targetEnd >= 1f)
                return PhaseAtContact(progress, target, source);
            progress = Mathf.Clamp01(progress);
            if (progress <= target) return progress * source / target;
            if (progress <= targetEnd) return source + ((progress - target) * (sourceEnd - source) / (targetEnd - target));
            return sourceEnd + ((progress - targetEnd) * (1f - sourceEnd) / (1f - targetEnd));
        }

        /// <summary>
        /// A new identity or clip name captures the current bone pose as the fade start, so a
        /// switch mid-fade blends from the pose actually shown.
        /// </summary>
        private void Render(PrismantleBeastAssets.BeastClip clip, float phase, object selectedIdentity, float dt)
        {
            if (clip == null) return;
            if (identity != selectedIdentity || ActiveClip != clip.Name)
            {
                for (int i = 0; i < assets.Bones.Length; i++)
                { fromPositions[i] = assets.Bones[i].localPosition; fromRotations[i] = assets.Bones[i].localRotation; }
                identity = selectedIdentity; transition = 0;
            }
            transition += dt;
            // SmoothStep eases the weight from 0 to 1 over crossfade seconds; a zero crossfade
            // snaps straight to the clip.
            float fade = map.crossfade <= 0 ? 1f : Mathf.SmoothStep(0, 1, Mathf.Clamp01(transition / map.crossfade));
            for (int i = 0; i < assets.Bones.Length; i++)
            {
                Vector3 pos; Quaternion rot;
                clip.Sample(i, phase, out pos, out rot);
                // Root bones (parent index below zero) keep their rest x and z, so clip root
                // motion cannot slide the model sideways, while y still comes from the clip.
                if (map.lockRootHorizontal && assets.Parents[i] < 0)
                { pos.x = assets.RestPositions[i].x; pos.z = assets.RestPositions[i].z; }
                assets.Bones[i].localPosition = Vector3.LerpUnclamped(fromPositions[i], pos, fade);
                assets.Bones[i].localRotation = Quaternion.SlerpUnclamped(fromRotations[i], rot, fade);
                // Scale is forced to rest every frame; clips only drive position and rotation.
                assets.Bones[i].localScale = assets.RestScales[i];
            }
            ActiveClip = clip.Name; NormalizedTime = phase;
        }

        /// <summary>
        /// The largest single deviation over all live bones (position distance, scale distance, or
        /// component-wise quaternion difference), not a sum despite the variable name.
        /// </summary>
        public float RestPoseError
        {
            get
            {
                if (!assets || assets.Bones == null) return 0;
                float sum = 0;
                for (int i = 0; i < assets.Bones.Length; i++) if (assets.Bones[i]) {
                    sum = Mathf.Max(sum, Vector3.Distance(assets.Bones[i].localPosition, assets.RestPositions[i]));
                    sum = Mathf.Max(sum, Vector3.Distance(assets.Bones[i].localScale, assets.RestScales[i]));
                    var a = assets.Bones[i].localRotation; var b = assets.RestRotations[i];
                    sum = Mathf.Max(sum, new Vector4(a.x-b.x,a.y-b.y,a.z-b.z,a.w-b.w).magnitude);
                }
                return sum;
            }
        }
        /// <summary>
        /// Leaves the rig in its rest pose and clears tracking, so re-enabling starts with no stale
        /// velocity or crossfade.
        /// </summary>
        private void OnDisable() { if (assets) assets.RestoreRest(); ResetTracking(); }
        /// <summary>
        /// Before Initialize has run, Ready is false and nothing is reset.
        /// </summary>
        private void OnEnable() { if (Ready) ResetTracking(); }
    }

    // One immutable texture per source and sRGB setting, shared between leases.
    // The final release schedules destruction of the native texture.
    internal static class PrismantleBeastTextureCache
    {
        /// <summary>
        /// Keys compare by assembly reference, ordinal resource name and sRGB flag. The constructor
        /// rejects a null assembly and an empty resource name or one over 1024 characters, while
        /// default(Key) bypasses it and is rejected by Acquire.
        /// </summary>
        internal struct Key : System.IEquatable<Key>
        {
            internal readonly System.Reflection.Assembly Assembly;
            internal readonly string Resource;
            internal readonly bool Srgb;
            internal Key(System.Reflection.Assembly assembly, string resource, bool srgb)
            {
                if (assembly == null) throw new System.ArgumentNullException("assembly");
                if (string.IsNullOrEmpty(resource) || resource.Length > 1024)
                    throw new System.ArgumentException("Missing/oversized immutable texture resource", "resource");
                Assembly = assembly; Resource = resource; Srgb = srgb;
            }
            public bool Equals(Key other) { return ReferenceEquals(Assembly, other.Assembly) && Srgb == other.Srgb && string.Equals(Resource, other.Resource, StringComparison.Ordinal); }
            public override bool Equals(object other) { return other is Key && Equals((Key)other); }
            /// <summary>
            /// Multiply-by-397 hash combine over the same three fields that Equals uses.
            /// </summary>
            public override int GetHashCode() { return (((Assembly == null ? 0 : Assembly.GetHashCode()) * 397) ^ (Resource == null ? 0 : StringComparer.Ordinal.GetHashCode(Resource))) * 397 ^ (Srgb ? 1 : 0); }
            /// <summary>
            /// Used in diagnostics and error text; the suffix names the sampler policy that
            /// Validate enforces.
            /// </summary>
            public override string ToString()
            {
                return (Assembly == null ? "<null>" : Assembly.GetName().Name) +
                    ":" + Resource + "|sRGB=" + Srgb + "|fullmips-repeat-trilinear-aniso4";
            }
        }

        /// <summary>
        /// Owners counts live leases and starts at 1 for the lease created alongside the entry.
        /// </summary>
        internal sealed class Entry
        {
            internal readonly Key Key; internal readonly Texture2D Texture; internal int Owners;
            internal Entry(Key key, Texture2D texture) { Key = key; Texture = texture; Owners = 1; }
        }

        /// <summary>
        /// Texture throws once the lease is disposed or if the texture was destroyed elsewhere;
        /// Dispose is idempotent.
        /// </summary>
        internal sealed class Lease : System.IDisposable
        {
            private Entry entry;
            internal Lease(Entry value) { entry = value; }
            internal Texture2D Texture { get { if (entry == null) throw new ObjectDisposedException("Lease"); if (!entry.Texture) throw new InvalidOperationException("Borrowed immutable texture was destroyed externally"); return entry.Texture; } }
            internal bool IsReleased { get { return entry == null; } }
            public void Dispose()
            {
                if (entry == null) return;
                PrismantleBeastTextureCache.AssertMainThread();
                // The reference is cleared before releasing, so the lease counts as released even
                // if ReleaseEntry throws.
                var owned = entry; entry = null; PrismantleBeastTextureCache.ReleaseEntry(owned);
            }
        }

        /// <summary>
        /// Zero until the first Acquire or InitializeMainThread call records the managed thread id;
        /// after that any other thread is rejected.
        /// </summary>
        private static int mainThread;
        private static readonly Dictionary<Key, Entry> entries = new Dictionary<Key, Entry>();
        /// <summary>
        /// Holds keys whose factory is running, to detect a factory that re-enters Acquire for the
        /// same key.
        /// </summary>
        private static readonly HashSet<Key> constructing = new HashSet<Key>();
        /// <summary>
        /// Object.Destroy is deferred by Unity, so destroyed textures stay listed until they
        /// compare as null and PrunePending drops them.
        /// </summary>
        private static readonly List<Texture2D> pendingDestroy = new List<Texture2D>();

        internal static void InitializeMainThread()
        {
            int now = System.Threading.Thread.CurrentThread.ManagedThreadId;
            if (mainThread != 0 && mainThread != now) throw new InvalidOperationException("Beast texture cache accessed outside its Unity main thread");
            mainThread = now;
        }
        private static void AssertMainThread()
        {
            int now = System.Threading.Thread.CurrentThread.ManagedThreadId;
            if (mainThread == 0 || mainThread != now) throw new InvalidOperationException("Beast texture cache requires its initialized Unity main thread");
        }

        /// <summary>
        /// A hit validates the shared texture and adds an owner; a miss runs the factory once,
        /// registers the result and returns its first lease.
        /// </summary>
        internal static Lease Acquire(Key key, Func<Texture2D> factory)
        {
            InitializeMainThread();
            if (key.Assembly == null || string.IsNullOrEmpty(key.Resource))
                throw new ArgumentException("Default/invalid Beast texture cache key", "key");
            if (factory == null) throw new ArgumentNullException("factory");
            PrunePending();
            Entry existing;
            if (entries.TryGetValue(key, out existing))
            {
                Validate(existing.Texture);
                var borrowed = new Lease(existing); existing.Owners++;
                return borrowed;
            }
            if (!constructing.Add(key)) throw new InvalidOperationException("Recursive decode of same Beast texture " + key);
            Texture2D created = null; bool ownedByEntry = false;
            try
            {
                created = factory();
                // A factory that returns a texture already held by an entry or awaiting
                // destruction is refused, and ownedByEntry stops the catch block from destroying
                // it.
                foreach (var existingEntry in entries.Values)
                    if (existingEntry.Texture == created) { ownedByEntry = true; break; }
                foreach (var pending in pendingDestroy)
                    if (pending && pending == created) { ownedByEntry = true; break; }
                // Engine builtin textures are marked as owned so the catch block never destroys
                // them.
                if (IsBuiltin(created)) { ownedByEntry = true; throw new InvalidOperationException("Engine builtin textures cannot be cache owned"); }
                if (ownedByEntry)
                    throw new InvalidOperationException("Factory returned another cache entry's borrowed texture");
                Validate(created);
                var entry = new Entry(key, created);
                var owned = new Lease(entry); entries.Add(key, entry); return owned;
            }
            catch
            {
                // A texture this call created and owns is destroyed on any failure, including a
                // failed Validate.
                if (created && !ownedByEntry) ScheduleDestroy(created);
                throw;
            }
            finally { constructing.Remove(key); }
        }

        internal static void Release(Lease lease) { if (lease != null) lease.Dispose(); }
        /// <summary>
        /// Throws unless the entry is still the registered one for its key with a positive count;
        /// the last release removes it and schedules destruction.
        /// </summary>
        private static void ReleaseEntry(Entry entry)
        {
            Entry current; if (!entries.TryGetValue(entry.Key, out current) || !ReferenceEquals(current, entry) || entry.Owners <= 0)
                throw new InvalidOperationException("Beast texture lease ownership invariant failed");
            entry.Owners--;
            if (entry.Owners != 0) return;
            entries.Remove(entry.Key);
            if (entry.Texture) ScheduleDestroy(entry.Texture);
        }

        private static bool IsBuiltin(Texture2D texture)
        {
            return texture &&
                (texture == Texture2D.whiteTexture || texture == Texture2D.blackTexture ||
                 texture == Texture2D.grayTexture || texture == Texture2D.normalTexture);
        }

        /// <summary>
        /// Requires size 1..16384 per side and a full mip chain. Example: 256x64 halves to 1x1 in 8
        /// steps, so 9 mips. It also requires repeat wrap, trilinear filtering, aniso 4 and
        /// non-readable pixels.
        /// </summary>
        private static void Validate(Texture2D texture)
        {
            if (!texture) throw new InvalidOperationException("Texture factory returned null/destroyed texture");
            if (texture.width < 1 || texture.height < 1 || texture.width > 16384 || texture.height > 16384)
                throw new InvalidOperationException("Immutable texture dimensions outside supported bounds");
            int expectedMips = 1, w = texture.width, h = texture.height;
            while (w > 1 || h > 1) { w = Mathf.Max(1, w / 2); h = Mathf.Max(1, h / 2); expectedMips++; }
            if (texture.mipmapCount != expectedMips || texture.wrapMode != TextureWrapMode.Repeat ||
                texture.filterMode != FilterMode.Trilinear || texture.anisoLevel != 4)
                throw new InvalidOperationException("Immutable texture mip/sampler policy changed");
            if (texture.isReadable) throw new InvalidOperationException("Shared decoded PNG must release its CPU pixels with LoadImage(markNonReadable:true)");
        }

        /// <summary>
        /// The texture is listed before Destroy so Acquire can still spot it while destruction is
        /// pending.
        /// </summary>
        private static void ScheduleDestroy(Texture2D texture) { pendingDestroy.Add(texture); Object.Destroy(texture); }
        private static void PrunePending()
        {
            for (int i = pendingDestroy.Count - 1; i >= 0; --i)
                if (!pendingDestroy[i]) pendingDestroy.RemoveAt(i);
        }

        internal sealed class DiagnosticEntry
        {
            internal string Identity; internal int Owners, InstanceId, Width, Height, MipCount; internal string Format;
            internal long NativeBytes, EstimatedRgba32MipBytes;
        }
        internal sealed class Diagnostics
        {
            internal int LiveTextures, TotalLeases, PendingDestroyTextures;
            internal long LiveNativeBytes, PendingDestroyNativeBytes;
            internal DiagnosticEntry[] Entries;
        }

        /// <summary>
        /// TotalLeases sums owner counts. EstimatedRgba32MipBytes assumes 4 bytes per texel over
        /// every mip; for example, a 4x4 texture with 3 mips gives 64+16+4 = 84.
        /// </summary>
        internal static Diagnostics Snapshot()
        {
            AssertMainThread(); PrunePending();
            var d = new Diagnostics(); var list = new List<DiagnosticEntry>();
            foreach (var entry in entries.Values)
            {
                var t = entry.Texture;
                long native = t ? UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(t) : 0;
                long mips = 0; if (t)
                {
                    int w = t.width, h = t.height;
                    for (int m = 0; m < t.mipmapCount; m++)
                    {
                        mips += (long)w * h * 4; w = Mathf.Max(1, w / 2); h = Mathf.Max(1, h / 2);
                    }
                }
                list.Add(new DiagnosticEntry { Identity = entry.Key.ToString(), Owners = entry.Owners,
                    InstanceId = t ? t.GetInstanceID() : 0, Width = t ? t.width : 0, Height = t ? t.height : 0,
                    MipCount = t ? t.mipmapCount : 0, Format = t ? t.format.ToString() : "destroyed-externally",
                    NativeBytes = native, EstimatedRgba32MipBytes = mips });
                d.TotalLeases += entry.Owners; d.LiveNativeBytes += native;
            }
            foreach (var pending in pendingDestroy)
                if (pending) d.PendingDestroyNativeBytes += UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(pending);
            // Counted after pruning, so only textures not yet destroyed are reported as pending.
            d.LiveTextures = entries.Count; d.PendingDestroyTextures = pendingDestroy.Count;
            d.Entries = list.ToArray();
            return d;
        }
    }
}
