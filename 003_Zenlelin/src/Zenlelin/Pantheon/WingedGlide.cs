using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

/// <summary>
/// Held-Jump gliding for winged bodies: the six Pantheon heroes and Habeas. While the body falls
/// with Jump held, its "PantheonGlide" machine runs Gliding, which holds one channeled
/// anti-gravity grant of its own and caps the descent at 3 m/s. Releasing Jump, landing, dying,
/// a teleport, disabling the component or any other anti-gravity (a flight skill, an
/// environmental granter) ends the glide and hands the grant back at once.
/// </summary>
internal sealed class WingedGlide : MonoBehaviour, ITeleportHandler
{
    internal const string MachineName = "PantheonGlide";
    const float FallSpeed = 3f, Settle = 12f;
    static readonly FieldInfo roster = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);
    EntityStateMachine machine;
    CharacterBody body;

    internal bool OwnsGravityGrant { get; private set; }
    internal bool IsGliding => enabled && machine && machine.state is Gliding;

    /// <summary>
    /// Gives every winged body prefab built so far the component and its state machine, which
    /// joins the body's replicated roster.
    /// </summary>
    internal static void Build()
    {
        ContentAddition.AddEntityState<Ready>(out _);
        ContentAddition.AddEntityState<Gliding>(out _);
        var winged = new List<GameObject>(Content.Bodies.Values);
        if (LegacyModules.Bodies.TryGetValue("habeas", out var habeas)) winged.Add(habeas);
        foreach (var prefab in winged)
        {
            if (!prefab || prefab.GetComponent<WingedGlide>()) continue;
            var glide = prefab.AddComponent<EntityStateMachine>();
            glide.customName = MachineName;
            glide.initialStateType = glide.mainStateType = new SerializableEntityStateType(typeof(Ready));
            var network = prefab.GetComponent<NetworkStateMachine>();
            if (network) roster.SetValue(network, ((EntityStateMachine[])roster.GetValue(network)).Append(glide).ToArray());
            prefab.AddComponent<WingedGlide>();
        }
    }

    void Awake()
    {
        body = GetComponent<CharacterBody>();
        machine = EntityStateMachine.FindByCustomName(gameObject, MachineName);
    }

    /// <summary>
    /// Gliding is allowed while airborne, alive, holding Jump and already falling, with no
    /// anti-gravity from anyone else.
    /// </summary>
    bool CanGlide(bool gliding)
    {
        var motor = body ? body.characterMotor : null;
        if (!enabled || !motor || !body.inputBank || !body.inputBank.jump.down || motor.isGrounded || motor.isFlying) return false;
        if (body.healthComponent && !body.healthComponent.alive) return false;
        var gravity = motor.gravityParameters;
        int own = OwnsGravityGrant ? 1 : 0;
        if (gravity.environmentalAntiGravityGranterCount > 0 || gravity.channeledAntiGravityGranterCount > own) return false;
        return gliding || motor.velocity.y < 0f;
    }

    void Grant()
    {
        var motor = body ? body.characterMotor : null;
        if (OwnsGravityGrant || !motor) return;
        var gravity = motor.gravityParameters;
        gravity.channeledAntiGravityGranterCount++;
        motor.gravityParameters = gravity;
        OwnsGravityGrant = true;
    }

    void Release()
    {
        if (!OwnsGravityGrant) return;
        OwnsGravityGrant = false;
        var motor = body ? body.characterMotor : null;
        if (!motor) return;
        var gravity = motor.gravityParameters;
        gravity.channeledAntiGravityGranterCount = Mathf.Max(0, gravity.channeledAntiGravityGranterCount - 1);
        motor.gravityParameters = gravity;
    }

    /// <summary>Hands the grant back now and returns the machine to Ready.</summary>
    internal void EndGlide()
    {
        Release();
        if (machine && machine.state is Gliding) machine.SetNextStateToMain();
    }

    public void OnTeleport(Vector3 oldPosition, Vector3 newPosition) => EndGlide();

    void OnDisable() => EndGlide();

    void OnDestroy() => Release();

    /// <summary>Waits on the owner's side for a held Jump during a fall.</summary>
    public sealed class Ready : EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var glide = GetComponent<WingedGlide>();
            if (isAuthority && glide && glide.CanGlide(false)) outer.SetNextState(new Gliding());
        }
    }

    /// <summary>Holds the grant and eases the fall toward 3 m/s, never upward.</summary>
    public sealed class Gliding : EntityState
    {
        WingedGlide glide;

        public override void OnEnter()
        {
            base.OnEnter();
            glide = GetComponent<WingedGlide>();
            if (glide) glide.Grant();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (!glide || !glide.CanGlide(true)) { outer.SetNextStateToMain(); return; }
            var motor = characterMotor;
            float fall = Mathf.Max(Mathf.Min(motor.velocity.y, 0f), -FallSpeed);
            motor.velocity.y = Mathf.MoveTowards(fall, -FallSpeed, Settle * Time.fixedDeltaTime);
        }

        public override void OnExit()
        {
            if (glide) glide.Release();
            base.OnExit();
        }
    }
}
