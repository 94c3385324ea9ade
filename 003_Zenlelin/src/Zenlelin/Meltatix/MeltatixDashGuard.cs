/*
 * Opens a time-limited guard on a body during a dash. Begin stops any prior guard, starts the
 * shield's guard, and returns a nonzero generation that End must be given. While the guard is
 * valid, the server scans every 0.05 seconds for projectiles within the configured radius and asks
 * Deflection to redirect each one, counting successes on the shield. WithinBlockCone uses the
 * configured angle only while the guard is valid and otherwise uses the shield's own cone.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix;

public sealed class MeltatixDashGuard : MonoBehaviour
{
    /// <summary>
    /// Reused buffer; a scan sees at most 128 colliders.
    /// </summary>
    private readonly Collider[] nearby = new Collider[128];
    private readonly HashSet<ProjectileController> seen = new();
    private CharacterBody body;
    private ShieldController shield;
    private EntityState state;
    private Stage stage;
    private int generation;
    private int shieldGeneration;
    private bool active;
    private float expires;
    private float nextScan;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        shield = GetComponent<ShieldController>();
    }

    internal static int Begin(CharacterBody body, EntityState state)
    {
        if (!body || state is null) return 0;
        var guard = body.GetComponent<MeltatixDashGuard>() ?? body.gameObject.AddComponent<MeltatixDashGuard>();
        // Ending the previous generation makes End calls from the old state no-ops.
        guard.Stop(guard.generation);
        if (guard.shield) guard.shield.EndGuard();
        guard.state = state;
        guard.stage = Stage.instance;
        guard.active = true;
        // 0 is skipped on wrap because Begin returns 0 for failure.
        unchecked { if (++guard.generation == 0) guard.generation++; }
        float authored = state is ShieldCharge charge ? charge.Duration : state is IMeltatixActionPose pose ? pose.Duration : 0f;
        // Expiry is the state's duration plus 0.1 seconds; other state types get only the 0.1
        // seconds.
        guard.expires = Time.time + Mathf.Max(0f, authored) + 0.1f;
        guard.nextScan = 0f;
        if (guard.shield)
        {
            guard.shield.BeginGuard(true);
            guard.shieldGeneration = guard.shield.GuardGeneration;
        }
        return guard.generation;
    }

    internal static void End(CharacterBody body, int generation)
    {
        var guard = body ? body.GetComponent<MeltatixDashGuard>() : null;
        if (guard) guard.Stop(generation);
    }

    private void Stop(int ownedGeneration)
    {
        // A stale generation or an inactive guard leaves the current guard untouched.
        if (ownedGeneration != generation || !active) return;
        active = false;
        state = null;
        if (shield) shield.EndGuard(shieldGeneration);
        seen.Clear();
        Array.Clear(nearby, 0, nearby.Length);
    }

    /// <summary>
    /// Valid also requires that the Body state machine still runs the state that began the guard.
    /// </summary>
    private bool Valid => active && body && body.healthComponent && body.healthComponent.alive && stage == Stage.instance && Time.time <= expires && HasState();
    private bool HasState()
    {
        foreach (var machine in GetComponents<EntityStateMachine>())
            if (machine.customName == "Body" && machine.state == state) return true;
        return false;
    }

    internal static bool Active(CharacterBody body)
    {
        var guard = body ? body.GetComponent<MeltatixDashGuard>() : null;
        return guard && guard.Valid;
    }
    internal static bool WithinBlockCone(CharacterBody body, Vector3 facing, Vector3 incoming)
    {
        if (!Active(body)) return ShieldController.WithinGuardCone(facing, incoming);
        return WithinCone(facing, incoming, DashGuardTuning.Angle.Value);
    }
    internal static bool WithinCone(Vector3 facing, Vector3 incoming, float degrees)
    {
        if (facing.sqrMagnitude <= .001f || incoming.sqrMagnitude <= .001f || float.IsNaN(degrees) || float.IsInfinity(degrees)) return false;
        // Example: at 180 degrees the half-angle cosine is 0, so any incoming with a dot of about
        // 0 or more passes; at 120 degrees it must be at least 0.5.
        return Vector3.Dot(facing.normalized, incoming.normalized) >= Mathf.Cos(Mathf.Clamp(degrees, 0f, 180f) * .5f * Mathf.Deg2Rad) - .00001f;
    }

    private void FixedUpdate()
    {
        // Runs on every peer, so clients also stop; only the server scans.
        if (!Valid) { Stop(generation); return; }
        if (!NetworkServer.active || Time.fixedTime < nextScan) return;
        nextScan = Time.fixedTime + .05f;
        int mask = LayerIndex.projectile.mask | LayerIndex.projectileWorldOnly.mask | LayerIndex.projectilePierce.mask;
        int count = Physics.OverlapSphereNonAlloc(body.corePosition, DashGuardTuning.Radius.Value, nearby, mask, QueryTriggerInteraction.Collide);
        seen.Clear();
        for (int i = 0; i < count; i++)
        {
            var projectile = nearby[i] ? nearby[i].GetComponentInParent<ProjectileController>() : null;
            nearby[i] = null;
            // seen stops a projectile with several colliders from being redirected twice in one
            // scan.
            if (!projectile || !seen.Add(projectile) || !Deflection.TryRedirect(body, projectile, DashGuardTuning.Radius.Value, DashGuardTuning.Angle.Value)) continue;
            if (shield) shield.ProjectilesDeflected++;
        }
    }
    private void OnDisable() => Stop(generation);
    private void OnDestroy() => Stop(generation);
}
