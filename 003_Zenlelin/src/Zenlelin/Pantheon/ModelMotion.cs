/*
 * Each LateUpdate puts the model's bones back in rest pose and then layers weighted retargeted
 * clips on top: idle, walk and run, the air clips, landing, the active skill, defeat, and last the
 * procedural wing and tail rotations. The blend values ease toward targets taken from the body's
 * motor, input bank, sprint flag and health. The skill comes from the body's entity state
 * machines. When a skill ends on the ground, its last pose fades out over a short recovery window.
 * The internal fields expose the current locomotion and clip state to other code.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

/// <summary>Plays retargeted clips and procedural wing and tail motion on a model's bones.</summary>
[DefaultExecutionOrder(9000)]
internal sealed class ModelMotion : MonoBehaviour
{
    public bool Display;
    /// <summary>
    /// Length of the fade-out of the last skill pose after a skill ends, in seconds.
    /// </summary>
    const float RecoverySeconds = .12f;
    ModelIdentity id;
    CharacterModel model;
    RetargetPosePlayer player;
    RetargetClip idle, walk, run, rise, fall, hover, land, defeat;
    RetargetClip previousClip;
    string previousClipName;
    /// <summary>
    /// timeOnGround starts at 1 so LandingBlend (1 - 1/0.30, clamped) starts at 0 and no landing
    /// clip plays on spawn.
    /// </summary>
    float previousPhase, clock, timeOnGround = 1, wingPhase, recovery, previousLowerBody, runBlend;
    PantheonSkillState previousAction;
    /// <summary>
    /// -1 means no skill is active.
    /// </summary>
    internal int ActiveSkill = -1;
    internal float ActiveProgress;
    internal string Locomotion = "idle";
    internal float StridePhase, MoveBlend, AirBlend, GlideBlend, LandingBlend;
    internal string ActiveRetargetClip;
    internal float RetargetPhase, RetargetBlend;
    internal bool RetargetActive, RetargetUpperBodyOnly;
    EntityStateMachine[] stateMachines;
    CharacterBody observedBody;
    WingedGlide wings;
    bool wasAirborne;
    float timeInAir, defeatTime;
    void Awake()
    {
        id = GetComponent<ModelIdentity>();
        model = GetComponent<CharacterModel>();
    }

    /// <summary>Builds the pose player and loads the base clips on first use.</summary>
    void Initialize()
    {
        // Runs lazily from LateUpdate, after id.Bones has been checked to be non-null.
        player = new(id.Bones, id.Names);
        idle = RetargetLibrary.Load(id.Key, "idle"); walk = RetargetLibrary.Load(id.Key, "walk"); run = RetargetLibrary.Load(id.Key, "run");
        rise = RetargetLibrary.Load(id.Key, "rise"); fall = RetargetLibrary.Load(id.Key, "fall"); hover = RetargetLibrary.Load(id.Key, "hover");
        land = RetargetLibrary.Load(id.Key, "land"); defeat = RetargetLibrary.Load(id.Key, "defeat");
    }

    /// <summary>
    /// Maps a time to a looping phase in [0,1). For example, a 2 s clip at time 5 gives Repeat(2.5,
    /// 1) = 0.5. A null clip gives 0, and ApplyMotion skips null clips anyway.
    /// </summary>
    static float Loop(RetargetClip clip, float time) => clip == null ? 0 : Mathf.Repeat(time / clip.Duration, 1);
    static float Once(RetargetClip clip, float time) => clip == null ? 0 : Mathf.Clamp01(time / clip.Duration);
    /// <summary>
    /// A per-mode value passed to RetargetClip.PhaseAtContact together with the clip's own contact.
    /// Modes that are not listed use .34.
    /// </summary>
    static float ContactTime(ActionMode mode) => mode switch
    {
        ActionMode.Guard => .850f, ActionMode.Blink => .80f, ActionMode.Dash => .200f, _ => .340f
    };
    void LateUpdate()
    {
        if (!id || id.Bones == null) return;
        if (player == null) Initialize();
        var body = model ? model.body : null;
        // The state machines and the WingedGlide component are cached per body and looked up again
        // only when the model's body reference changes.
        if (observedBody != body) { observedBody = body; stateMachines = body ? body.GetComponents<EntityStateMachine>() : null; wings = body ? body.GetComponent<WingedGlide>() : null; }
        PantheonSkillState primary = null, special = null;
        if (stateMachines != null) foreach (var machine in stateMachines)
        {
            var skillState = machine && machine.state is PantheonSkillState state ? state : null;
            if (skillState?.Spec == null) continue;
            // Slot 2 counts as special and every other slot as primary. If several machines
            // qualify, the last one iterated wins.
            if (skillState.Spec.Slot == 2) special = skillState; else primary = skillState;
        }
        // A primary skill takes precedence over a special one. Flying is set only by a special
        // skill in Flight mode.
        PantheonSkillState action = primary ?? special; bool flying = special?.Spec.Mode == ActionMode.Flight;
        bool airborne = body && body.characterMotor && !body.characterMotor.isGrounded, glide = wings && wings.IsGliding;
        Vector3 velocity = body && body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
        float speed = new Vector2(velocity.x, velocity.z).magnitude, dt = Time.deltaTime;
        // Movement input alone counts as moving, even while horizontal speed is below .5.
        bool moving = body && (speed > .5f || (body.inputBank && body.inputBank.moveVector.sqrMagnitude > .1f));
        bool sprinting = moving && body.isSprinting;
        bool defeated = body && body.healthComponent && !body.healthComponent.alive;
        clock += dt;
        // timeInAir restarts at 0 on the frame the body leaves the ground. timeOnGround is held at
        // 1 while airborne, drops to 0 on touchdown and then counts up. LandingBlend is therefore
        // 1 at touchdown and 0.5 after 0.15 s.
        timeInAir = airborne ? wasAirborne ? timeInAir + dt : 0 : 0;
        timeOnGround = airborne ? 1 : wasAirborne ? 0 : timeOnGround + dt;
        wasAirborne = airborne;
        defeatTime = defeated ? defeatTime + dt : 0;
        // The rates are per second, so MoveBlend needs about 0.17 s to go from 0 to 1. Max(1,
        // moveSpeed) guards the division, and body is non-null whenever moving is true.
        MoveBlend = Mathf.MoveTowards(MoveBlend, moving && !airborne ? Mathf.Clamp01(speed / Mathf.Max(1, body.moveSpeed)) : 0, dt * 6);
        runBlend = Mathf.MoveTowards(runBlend, sprinting ? 1 : 0, dt * 7);
        AirBlend = Mathf.MoveTowards(AirBlend, airborne ? 1 : 0, dt * 8); GlideBlend = Mathf.MoveTowards(GlideBlend, glide ? 1 : 0, dt * 8);
        LandingBlend = Mathf.Clamp01(1 - timeOnGround / .30f);
        // The fallback durations apply when the walk or run clip is missing.
        float runLoopDuration = Mathf.Lerp(walk?.Duration ?? 1.33f, run?.Duration ?? .8f, runBlend);
        // The stride advances in proportion to speed against a reference of 7 (walking) or 9
        // (sprinting), clamped to .35–1.8. At walking speed 7 with a 1.33 s walk clip, one cycle
        // takes 1.33 s.
        StridePhase += dt * Mathf.Clamp(speed / (sprinting ? 9 : 7), .35f, 1.8f) / runLoopDuration;
        // The first matching case decides the label: glide, then rising or falling, then landing,
        // then run or walk, then idle.
        Locomotion = glide ? "glide" : airborne ? (velocity.y > 0 ? "rising" : "falling") : LandingBlend > .05f ? "landing" : moving ? sprinting ? "run" : "walk" : "idle";
        // Resetting every frame stops clip blends and the multiplied wing and tail rotations from
        // accumulating across frames.
        for (int i=0;i<id.Bones.Length;i++) { id.Bones[i].localPosition=id.RestPositions[i]; id.Bones[i].localRotation=Quaternion.identity; }
        player.BeginFrame();
        ActiveRetargetClip = null; RetargetActive = false; RetargetBlend = 0;
        // Each ApplyMotion that runs overwrites the reported clip fields, so the fields describe
        // the last layer applied.
        ApplyMotion("idle", idle, Loop(idle, clock), 1);
        float stride = Mathf.Repeat(StridePhase,1);
        ApplyMotion("walk", walk, stride, MoveBlend*(1-runBlend));
        ApplyMotion("run", run, stride, MoveBlend*runBlend);
        // The ascent weight maps vertical velocity from -1.5 to 3 onto 0 to 1 with easing. A
        // velocity of 0.75 gives 0.5.
        float ascent = UnityEngine.Mathf.SmoothStep(0,1,UnityEngine.Mathf.InverseLerp(-1.5f,3,velocity.y));
        ApplyMotion("fall", fall, Loop(fall, timeInAir), AirBlend);
        ApplyMotion("rise", rise, Once(rise, timeInAir), AirBlend*ascent);
        ApplyMotion("hover", hover, Loop(hover, clock), flying ? AirBlend : GlideBlend);
        ApplyMotion("land", land, Once(land, timeOnGround), LandingBlend);
        ActiveSkill = action?.Spec.Id ?? -1;
        ActiveProgress = action?.Progress ?? 0;
        // Recovery starts only when a skill has just ended and the model is not landing. Switching
        // directly to another skill cancels it.
        if (action != previousAction) { recovery = action == null && previousAction != null && LandingBlend <= 0 ? RecoverySeconds : 0; previousAction = action; }
        if (action != null && !defeated) {
            ActionMode mode = action.Spec.Mode;
            // The clip name comes from slot and variant. Slot 1, variant 2 gives "skill-05".
            string info = "skill-" + (action.Spec.Slot * 3 + action.Spec.Variant).ToString("D2");
            RetargetClip clip = RetargetLibrary.Load(id.Key, info);
            float phase = RetargetClip.PhaseAtContact(ActiveProgress, ContactTime(mode), clip?.Contact ?? -1);
            // The weight eases in over the first 10% of progress. Flight, Leap, Dash and Blink
            // take the whole body. Other modes give the legs back to locomotion as MoveBlend or
            // AirBlend rises.
            float weight = UnityEngine.Mathf.SmoothStep(0, 1, ActiveProgress / .10f), lowerBody = mode == ActionMode.Flight || mode == ActionMode.Leap || mode == ActionMode.Dash || mode == ActionMode.Blink ? 1 : 1 - UnityEngine.Mathf.Max(MoveBlend, AirBlend);
            if (mode == ActionMode.Flight || mode == ActionMode.Leap) {
                // Flight and Leap play by elapsed seconds rather than through the contact mapping,
                // easing in over 0.07 s.
                float elapsed = ActiveProgress * action.Duration; phase = Once(clip, elapsed);
                weight = UnityEngine.Mathf.SmoothStep(0, 1, elapsed / .07f);
                // Flight fades out between 0.20 s and 0.43 s of elapsed time.
                if (mode == ActionMode.Flight) weight *= 1 - UnityEngine.Mathf.SmoothStep(0, 1, UnityEngine.Mathf.InverseLerp(.20f, .43f, elapsed));
                // A Leap pose is dropped once the body has touched down.
                if (mode == ActionMode.Leap && !airborne && LandingBlend > 0) weight = 0;
            }
            ApplySkillMotion(info, clip, phase, weight, lowerBody);
            // These values are kept so the recovery branch can replay the last pose.
            previousClip = clip; previousClipName = info; previousPhase = phase; previousLowerBody = lowerBody;
        } else if (recovery > 0 && !defeated) {
            recovery = UnityEngine.Mathf.Max(0, recovery - dt);
            // The weight falls linearly from 1 to 0 across the recovery window.
            ApplySkillMotion(previousClipName, previousClip, previousPhase, recovery / RecoverySeconds, previousLowerBody);
        }
        // Defeat is applied after everything except the wing and tail motion, at full weight.
        if (defeated) ApplyMotion("defeat", defeat, Once(defeat, defeatTime), 1);
        ApplyWingAndTailMotion(flying, dt);
    }

    /// <summary>Applies a skill clip on the full body scaled by the lower-body share, and the remainder on the upper body only.</summary>
    void ApplySkillMotion(string name, RetargetClip clip, float phase, float weight, float lowerBody) {
        float full = weight * lowerBody;
        ApplyMotion(name, clip, phase, full);
        // The upper-body-only layer gets the remainder, normalized against what the full-body
        // layer took. With weight 0.8 and lowerBody 0.5, the full-body layer gets 0.4 and the
        // upper-body layer gets 0.4/0.6 ≈ 0.67.
        if (full < weight) ApplyMotion(name, clip, phase, (weight - full) / (1 - full), true);
        // This overrides the per-layer value so RetargetBlend reports the total skill weight.
        if (clip != null && weight > 0) RetargetBlend = weight;
    }

    /// <summary>Applies one retargeted clip to the model's bones and records it as active.</summary>
    void ApplyMotion(string name, RetargetClip clip, float phase, float weight, bool upperOnly = false) {
        if (clip == null || weight <= 0) return;
        player.Apply(clip, phase, weight, upperOnly);
        ActiveRetargetClip = name;
        RetargetPhase = phase;
        RetargetBlend = UnityEngine.Mathf.Clamp01(weight);
        RetargetUpperBodyOnly = upperOnly;
        RetargetActive = true;
    }

    void ApplyWingAndTailMotion(bool flying,float dt) {
        // Keep the wings deployed during directed flight.
        float wing = flying ? Mathf.Max(.65f, GlideBlend) : GlideBlend;
        // The beat frequency rises with movement and more with air time. Deployed wings pull it
        // toward 2.6.
        float frequency=Mathf.Lerp(Mathf.Lerp(1.7f,3.8f,MoveBlend),6,AirBlend);
        wingPhase+=dt*Mathf.Lerp(frequency,2.6f,wing);
        // The half-strength second harmonic makes the wing beat uneven.
        float beat=Mathf.Sin(wingPhase)+.16f*Mathf.Sin(wingPhase*2);
        float amplitude=Mathf.Lerp(Mathf.Lerp(4,9,MoveBlend),19,AirBlend); amplitude=Mathf.Lerp(amplitude,8,wing);
        for(int i=0;i<id.Bones.Length;i++) { string name=id.Names[i];
            // Bones ending in ".r" rotate positively and all others negatively, which mirrors the
            // two sides.
            if(name.StartsWith("wing",StringComparison.Ordinal)) { float sideSign=name.EndsWith(".r",StringComparison.Ordinal)?1:-1;
                float deploy=-8*wing-4*LandingBlend; id.Bones[i].localRotation*=Quaternion.Euler(0,sideSign*(beat*amplitude+deploy),sideSign*(beat*amplitude*.22f-4*wing)); }
            // Adding the bone index offsets each tail bone's sway phase.
            if(name.StartsWith("tail",StringComparison.Ordinal)) id.Bones[i].localRotation*=Quaternion.Euler(0,Mathf.Sin(clock*1.3f+i)*3,0);
        }
    }
}
