/*
 * Lets a guarding body cancel incoming hits. A server-side detour on HealthComponent.TakeDamage
 * first asks the victim's ShieldController to block. A block succeeds when the hit comes from
 * within 60 degrees of the aim direction and is not flagged unblockable. The first block inside
 * the perfect-guard window grants the riposte timed buff, which ConsumeRiposte spends. Hits that
 * land during a guard are recorded with a bypass reason for the progress display. BeginGuard and
 * EndGuard manage a walk-speed penalty and a generation number that stops a stale end call from
 * ending a newer guard. A primary press late in a swing is buffered and fired once the skill is
 * ready.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix;

public sealed class ShieldController : MonoBehaviour
{
    /// <summary>
    /// The 60-degree half-angle matches the .5 dot threshold in WithinGuardCone, because cos 60° =
    /// .5. This makes the blocking cone 120 degrees wide.
    /// </summary>
    public const float GuardHalfAngle = 60;
    internal int SwingSequence;

    CharacterBody body;
    CharacterMotor motor;
    CharacterMotor.WalkSpeedPenaltyModifier movementPenalty;
    float guardStarted;
    bool grantedRiposte;
    bool allowPerfectGuard;
    float bufferedPrimaryUntil;
    bool riposteConsumedLocally;
    static MonoMod.RuntimeDetour.Hook damageHook;
    public const float RiposteLifetime = 6f;
    /// <summary>
    /// Damage carrying any of these bits goes straight through the shield. When it lands during a
    /// guard, it is labelled Unblockable unless it is also damage over time.
    /// </summary>
    const DamageType Unblockable = DamageType.BypassBlock | DamageType.VoidDeath | DamageType.FallDamage | DamageType.DoT | (DamageType)0x80000000u;

    public bool Guarding { get; private set; }
    public int GuardGeneration { get; private set; }
    public bool RiposteReady => body && CombatContent.RiposteBuff && body.HasBuff(CombatContent.RiposteBuff);
    public int BlockedHitCount { get; private set; }
    public int PerfectGuardCount { get; private set; }
    public bool LastBlockWasPerfect { get; private set; }
    public float LastBlockedAt { get; private set; } = float.NegativeInfinity;
    public float LastBypassAt { get; private set; } = float.NegativeInfinity;
    public ShieldBypassReason LastBypassReason { get; private set; }

    public int SwordAttackCount { get; internal set; }
    public int SwordHitCount { get; internal set; }
    public int ChargeAttackCount { get; internal set; }
    public int ChargeHitCount { get; internal set; }
    public int JavelinThrownCount { get; internal set; }
    public int AlternativeMeleeHitCount { get; internal set; }
    public int CountersLanded { get; internal set; }
    public int ProjectilesDeflected { get; internal set; }
    public int RalliesCompleted { get; internal set; }
    public int BreachHits { get; internal set; }
    public int InterposeProtects { get; internal set; }
    public float LastMeleeHitAt { get; private set; } = float.NegativeInfinity;
    internal void NoteMeleeHit() => LastMeleeHitAt = Time.unscaledTime;
    public int PinningHits { get; internal set; }
    public int BannerAlliesSupported { get; internal set; }
    public bool Deflecting { get; internal set; }
    public float LastRiposteConsumedAt { get; private set; } = float.NegativeInfinity;

    void Awake()
    {
        body = GetComponent<CharacterBody>();
        motor = GetComponent<CharacterMotor>();
    }

    internal static void Install()
    {
        // Installing a second time does nothing, so the detour is applied once.
        if (damageHook != null) return;
        // Looks up the exact single-parameter overload and throws if it is not found, rather than
        // hooking the wrong method.
        var method = typeof(HealthComponent).GetMethod(nameof(HealthComponent.TakeDamage), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new[] { typeof(DamageInfo) }, null)
            ?? throw new System.MissingMethodException("HealthComponent.TakeDamage(DamageInfo)");
        damageHook = new MonoMod.RuntimeDetour.Hook(method, (System.Action<System.Action<HealthComponent, DamageInfo>, HealthComponent, DamageInfo>)InterceptDamage);
    }

    internal static void Uninstall()
    {
        damageHook?.Dispose();
        damageHook = null;
    }

    static void InterceptDamage(System.Action<HealthComponent, DamageInfo> original, HealthComponent victim, DamageInfo info)
    {
        // Blocking runs only on the server. Clients pass every call straight through.
        ShieldController guard = NetworkServer.active && victim ? victim.GetComponent<ShieldController>() : null;
        // A blocked hit never reaches the original TakeDamage.
        if (guard && guard.TryBlock(info)) return;
        // An unblocked hit counts as a bypass attempt only during a guard, with positive damage
        // from another attacker, not already rejected, and while the body lacks
        // HiddenInvincibility.
        bool countsAsAttempt = guard && guard.Guarding && info != null && info.damage > 0 && !info.rejected && info.attacker && info.attacker != guard.gameObject && guard.body && !guard.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility);
        // Reason priority: damage over time gives Status, an unblockable bit gives Unblockable,
        // and anything else gives Direct, for example a hit from outside the cone.
        ShieldBypassReason reason = countsAsAttempt ? (info.dotIndex != DotController.DotIndex.None || (info.damageType.damageType & DamageType.DoT) != 0 ? ShieldBypassReason.Status : (info.damageType.damageType & Unblockable) != 0 ? ShieldBypassReason.Unblockable : ShieldBypassReason.Direct) : ShieldBypassReason.None;
        original(victim, info);
        // The bypass is recorded only if the game itself did not reject the hit during the
        // original call.
        if (countsAsAttempt && !info.rejected) { guard.LastBypassAt = Time.fixedTime; guard.LastBypassReason = reason; }
    }

    public void BeginGuard(bool perfectGuard = true)
    {
        // A repeated BeginGuard is ignored, so the generation increases only when a fresh guard
        // starts.
        if (Guarding) return;
        Guarding = true;
        int generation = GuardGeneration + 1;
        GuardGeneration = generation;
        guardStarted = Time.fixedTime;
        grantedRiposte = false;
        allowPerfectGuard = perfectGuard;
        // The penalty is added once per guard, and EndGuard removes it.
        if (motor && movementPenalty == null)
            movementPenalty = motor.AddWalkSpeedPenalty(CombatTuning.GuardMovePenalty.Value);
    }

    public void EndGuard()
    {
        Guarding = false;
        Deflecting = false;
        if (motor && movementPenalty != null)
            motor.RemoveWalkSpeedPenalty(movementPenalty);
        movementPenalty = null;
    }

    /// <summary>
    /// Example: guard 3 is active and an older action calls EndGuard(2). The call has no effect.
    /// </summary>
    public void EndGuard(int generation)
    {
        if (generation == GuardGeneration)
            EndGuard();
    }

    internal bool ConsumeRiposte()
    {
        // The local flag stops a client from spending the same riposte twice before the server's
        // buff removal arrives. FixedUpdate clears the flag once the buff is gone.
        bool ready = RiposteReady && !riposteConsumedLocally;
        if (ready)
        {
            riposteConsumedLocally = true;
            LastRiposteConsumedAt = UnityEngine.Time.unscaledTime;
            if (NetworkServer.active)
                body.ClearTimedBuffs(CombatContent.RiposteBuff);
        }
        return ready;
    }

    internal bool TryBlock(DamageInfo info)
    {
        // Without a guard, a live body and a real positive hit from someone else, the hit is not
        // blocked. Damage over time and unblockable bits are also never blocked.
        if (!Guarding || !body || !body.healthComponent || !body.healthComponent.alive || info == null || info.rejected || info.damage <= 0 || !info.attacker || info.attacker == gameObject || info.dotIndex != DotController.DotIndex.None || (info.damageType.damageType & Unblockable) != 0)
            return false;
        Vector3 attackDirection;
        if (info.inflictor && info.inflictor.GetComponent<ProjectileController>() is ProjectileController projectile)
            attackDirection = (info.damageType.damageType & DamageType.AOE) != 0 ? projectile.transform.position - body.corePosition : -projectile.transform.forward;
        else
        {
            CharacterBody attacker = info.attacker.GetComponent<CharacterBody>();
            attackDirection = (attacker ? attacker.corePosition : info.attacker.transform.position) - body.corePosition;
        }
        Vector3 facing = body.inputBank ? body.inputBank.aimDirection : transform.forward;
        if (!WithinGuardCone(facing, attackDirection)) return false;
        // Zeroing damage and force alongside rejected leaves nothing for later handlers to apply.
        info.rejected = true;
        info.damage = 0;
        info.force = Vector3.zero;
        LastBlockedAt = Time.fixedTime;
        BlockedHitCount++;
        // Only a block within the window since guard start, and only before a riposte was granted
        // in this guard, is perfect. Example: with a .2 s window, a block at .15 s is perfect and
        // a second block at .18 s is not.
        LastBlockWasPerfect = allowPerfectGuard && !grantedRiposte && Time.fixedTime - guardStarted <= CombatTuning.PerfectGuardWindow.Value;
        if (LastBlockWasPerfect)
        {
            grantedRiposte = true;
            riposteConsumedLocally = false;
            PerfectGuardCount++;
            // Clearing before adding restarts the buff at the full six seconds instead of stacking
            // it.
            body.ClearTimedBuffs(CombatContent.RiposteBuff);
            body.AddTimedBuff(CombatContent.RiposteBuff, RiposteLifetime);
        }
        // The effect is spawned .85 units in front of the body, and larger for a perfect block.
        if (CombatContent.SwordHit)
            EffectManager.SpawnEffect(CombatContent.SwordHit, new EffectData
            {
                origin = body.corePosition + facing.normalized * .85f,
                rotation = Util.QuaternionSafeLookRotation(-facing),
                scale = LastBlockWasPerfect ? 1.15f : .65f
            }, true);
        return true;
    }

    internal static bool WithinGuardCone(Vector3 facing, Vector3 incoming)
        => facing.sqrMagnitude > .001f && incoming.sqrMagnitude > .001f && Vector3.Dot(facing.normalized, incoming.normalized) >= .5f;

    void FixedUpdate()
    {
        // Clearing the flag once the buff is absent lets the next granted riposte be spent.
        if (!body || !CombatContent.RiposteBuff || !body.HasBuff(CombatContent.RiposteBuff))
            riposteConsumedLocally = false;
        // Ends the guard on death so the walk penalty does not linger.
        if (Guarding && (!body || !body.healthComponent || !body.healthComponent.alive))
            EndGuard();
        BufferPrimaryTap();
    }

    void BufferPrimaryTap()
    {
        // Runs only where this object has input authority.
        if (!body || !body.healthComponent || !body.healthComponent.alive || !Util.HasEffectiveAuthority(gameObject) || !body.inputBank || !body.skillLocator || !body.skillLocator.primary || !body.skillLocator.primary.stateMachine)
            return;
        var input = body.inputBank.skill1;
        EntityState state = body.skillLocator.primary.stateMachine.state;
        // Progress is -1 outside a swing or an action pose, so a press there is never buffered.
        float progress = state is SwordSwing swing ? swing.Progress : state is IMeltatixActionPose pose ? pose.Progress : -1;
        // A press in the last 35% of an action is kept for .16 s.
        if (input.justPressed && progress >= .65f)
            bufferedPrimaryUntil = Time.fixedTime + .16f;
        // The buffered press fires after the button is released, and only while the skill is
        // ready. Success clears the buffer so it fires once.
        if (!input.down && bufferedPrimaryUntil > 0 && Time.fixedTime <= bufferedPrimaryUntil && body.skillLocator.primary.ExecuteIfReady())
            bufferedPrimaryUntil = 0;
    }

    /// <summary>
    /// Ending the guard on disable and on destroy removes the walk-speed penalty from the motor.
    /// </summary>
    void OnDisable() => EndGuard();
    void OnDestroy() => EndGuard();
}
