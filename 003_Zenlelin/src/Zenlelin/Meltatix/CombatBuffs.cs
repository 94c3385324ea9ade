/*
 * Tracks, on the server, how much damage a character was spared by barrier granted to it and by an
 * ally's protection, and lets warded characters redirect nearby projectiles. CombatBuffs hooks
 * HealthComponent.TakeDamage and offers grant methods that attach a CombatProtection component to
 * each affected body through Get when it lacks one. That component holds the per-body state the
 * hook reads and writes: protection leases, the granted share of current barrier, and the ward end
 * time. The hook snapshots health, shield and barrier before the original method runs, compares
 * them afterwards, and passes credited amounts to Progression.Protected. The component's
 * FixedUpdate clears that state on death or stage change and drives projectile deflection while a
 * ward lasts.
 */
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    internal static class CombatBuffs
    {
        /// <summary>
        /// Detour on the public instance TakeDamage(DamageInfo); the null check in Install keeps a
        /// second call from stacking another hook.
        /// </summary>
        static Hook damageHook;
        internal static bool CaptureDamageAudit;
        /// <summary>
        /// Only rewritten while CaptureDamageAudit is set, so it holds the most recent hit seen
        /// under capture.
        /// </summary>
        internal static string LastDamageAudit = "no observed damage";

        internal static void Install()
        {
            if (damageHook != null) return;
            damageHook = new Hook(typeof(HealthComponent)
                .GetMethod(nameof(HealthComponent.TakeDamage), BindingFlags.Instance | BindingFlags.Public, null,
                    new[] { typeof(DamageInfo) }, null),
                Damage);
        }

        internal static void Dispose()
        {
            damageHook?.Dispose();
            damageHook = null;
        }

        static CombatProtection Get(CharacterBody body)
        {
            // EnsureStage wipes leases, ward and owned barrier left over from an earlier stage
            // before any caller uses them.
            CombatProtection c = body.GetComponent<CombatProtection>() ?? body.gameObject.AddComponent<CombatProtection>();
            c.EnsureStage();
            return c;
        }

        internal static void GrantBulwark(CharacterBody body)
        {
            if (!NetworkServer.active || !Alive(body)) return;
            CombatProtection c = Get(body);
            // Reconciling first charges any barrier drop since the last update to the owned share,
            // so the new grant is added to an up-to-date figure.
            c.ReconcileBarrier();
            float before = body.healthComponent.barrier;
            body.healthComponent.AddBarrier(body.maxHealth * 0.25f);
            // Only the barrier actually gained counts as owned, so a grant that AddBarrier caps
            // adds less than 25% of max health.
            c.BarrierOwned += Mathf.Max(0f, body.healthComponent.barrier - before);
            c.LastBarrier = body.healthComponent.barrier;
        }

        internal static void GrantProtection(CharacterBody owner)
        {
            if (!NetworkServer.active || !Alive(owner)) return;
            foreach (TeamComponent m in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex))
            {
                CharacterBody b = m ? m.GetComponent<CharacterBody>() : null;
                // A teammate is protected only within 12 units of the owner and with no world
                // geometry between their core positions; the owner passes these tests and protects
                // itself.
                if (Alive(b) && Vector3.Distance(owner.corePosition, b.corePosition) <= 12f &&
                    !Physics.Linecast(owner.corePosition, b.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    Get(b).Protect(owner);
            }
        }

        internal static void BeginWard(CharacterBody body)
        {
            if (!NetworkServer.active || !Alive(body)) return;
            // The component's end time and the timed buff both last 4 seconds; clearing the buff
            // first restarts its duration instead of stacking a second one.
            Get(body).WardUntil = Time.fixedTime + 4f;
            body.ClearTimedBuffs(AlternativeContent.WardBuff);
            body.AddTimedBuff(AlternativeContent.WardBuff, 4f);
        }

        internal static bool Alive(CharacterBody body)
        {
            return body && body.healthComponent && body.healthComponent.alive;
        }

        internal static float ArmorMultiplier(float armor)
        {
            // Positive armor scales damage down and negative armor scales it up, e.g. armor 100
            // gives 100/200 = 0.5 and armor -50 gives 2 - 100/150 ≈ 1.33.
            return armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
        }

        static void Damage(System.Action<HealthComponent, DamageInfo> original, HealthComponent health, DamageInfo info)
        {
            CombatProtection c = NetworkServer.active && health
                ? health.GetComponent<CombatProtection>() : null;
            // Bodies that never received a grant, and client-side calls, go straight to the
            // original method with no bookkeeping.
            if (!c || info == null) { original(health, info); return; }
            // A hit counts only if it is finite, positive, not rejected, and comes from a living
            // non-neutral enemy other than the target itself, on a target without
            // HiddenInvincibility.
            bool simple = health.alive && health.body && info.damage > 0f &&
                          !float.IsNaN(info.damage) && !float.IsInfinity(info.damage) &&
                          !info.rejected && info.attacker && info.attacker != health.gameObject &&
                          !health.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) &&
                          TeamComponent.GetObjectTeam(info.attacker) != TeamIndex.Neutral &&
                          TeamComponent.GetObjectTeam(info.attacker) != health.body.teamComponent.teamIndex;
            c.ReconcileBarrier();
            float barrier = health.barrier, total = health.health + health.shield + barrier;
            float owned = c.BarrierOwned;
            CharacterBody protector = c.Protector;
            float oldArmor = health.body ? health.body.armor : 0f, hit = info.damage;
            // The armor formula check is used only for non-crit, non-DoT hits whose damage type
            // has none of the bits in this mask.
            bool armorSafe = !info.crit && info.dotIndex == DotController.DotIndex.None &&
                             ((int)(uint)info.damageType.damageType &
                              67108866) == 0;

            original(health, info);

            // Total effective health lost across health, shield and barrier.
            float lost = Mathf.Max(0f, total - health.health - health.shield - health.barrier);
            float barrierLost = Mathf.Max(0f, barrier - health.barrier);
            // Unowned barrier is assumed to absorb damage first; e.g. barrier 30 of which 10
            // owned, 25 lost: 25 - 20 unowned = 5, so 5 owned barrier is credited and 5 stays
            // owned.
            float owned1 = Mathf.Min(owned,
                Mathf.Max(0f, barrierLost - Mathf.Max(0f, barrier - owned)));
            c.BarrierOwned = Mathf.Max(0f, owned - owned1);
            c.LastBarrier = health.barrier;
            if (CaptureDamageAudit)
                LastDamageAudit = "eligible=" + simple + ", rejected=" + info.rejected +
                    ", incoming=" + hit + ", lost=" + lost + ", total=" + total +
                    ", armor=" + oldArmor + ", crit=" + info.crit + ", dot=" + info.dotIndex +
                    ", simple=" + armorSafe + ", protector=" + (protector ? protector.name : "none") +
                    ", buff=" + health.body.GetBuffCount(AlternativeContent.ProtectionBuff) +
                    ", alive=" + health.alive;
            // The audit above is written even for hits that earn no credit.
            if (!simple || info.rejected || lost <= 0f) return;
            float owned2 = 0f;
            float maximum = hit * ArmorMultiplier(oldArmor);
            // Protection credit needs the loss to match hit × armor multiplier within max(0.001,
            // 0.01%), and the hit to leave the target alive with more than it took.
            bool intact = armorSafe && health.alive && maximum < total - 0.01f &&
                          Mathf.Abs(lost - maximum) <=
                          Mathf.Max(0.001f, maximum * 0.0001f);

            // Credit is the extra damage the hit would have dealt with 20 less armor; e.g. hit 100
            // at armor 30: 100 × (100/110 - 100/130) ≈ 14.
            if (protector && intact && health.body.HasBuff(AlternativeContent.ProtectionBuff))
                owned2 = hit *
                         Mathf.Max(0f, ArmorMultiplier(oldArmor - 20f) - ArmorMultiplier(oldArmor));
            // When the body protects itself, both amounts go in one Progression call; otherwise
            // barrier credit goes to the body and armor credit to its protector.
            if (protector == health.body)
            {
                if (owned1 + owned2 > 0f)
                    Progression.Protected(health.body, health.body, owned1 + owned2);
            }
            else
            {
                if (owned1 > 0f) Progression.Protected(health.body, health.body, owned1);
                if (owned2 > 0f) Progression.Protected(protector, health.body, owned2);
            }
        }
    }

    public sealed class CombatProtection : MonoBehaviour
    {
        /// <summary>
        /// One protection grant: who gave it, when it ends in fixed time, and on which stage.
        /// </summary>
        struct Lease { internal CharacterBody Owner; internal float Until; internal Stage Stage; }
        readonly List<Lease> protections = new List<Lease>();
        /// <summary>
        /// OverlapSphereNonAlloc fills at most 128 colliders per scan; any beyond that are ignored
        /// for that scan.
        /// </summary>
        readonly Collider[] nearby = new Collider[128];
        readonly HashSet<ProjectileController> seen = new HashSet<ProjectileController>();
        CharacterBody body;
        Stage stage;
        float nextScan;
        internal float BarrierOwned, LastBarrier, WardUntil;

        void Awake() { body = GetComponent<CharacterBody>(); stage = Stage.instance; }

        internal CharacterBody Protector
        {
            get
            {
                // Scans newest lease first, dropping dead, expired or off-stage ones until a valid
                // owner is found; older leases behind it are pruned on later calls.
                for (int i = protections.Count - 1; i >= 0; i--)
                {
                    Lease p = protections[i];
                    if (!CombatBuffs.Alive(p.Owner) || p.Until <= Time.fixedTime || p.Stage != Stage.instance)
                        protections.RemoveAt(i);
                    else return p.Owner;
                }
                return null;
            }
        }

        internal void EnsureStage()
        {
            if (stage == Stage.instance) return;
            WardUntil = 0f; BarrierOwned = 0f; protections.Clear();
            if (body)
            {
                body.ClearTimedBuffs(AlternativeContent.ProtectionBuff);
                body.ClearTimedBuffs(AlternativeContent.WardBuff);
                ShieldController shield = GetComponent<ShieldController>();
                if (shield) shield.Deflecting = false;
            }
            stage = Stage.instance;
        }

        internal void Protect(CharacterBody owner)
        {
            // Each owner holds one lease at most, so renewing moves it to the end where Protector
            // looks first.
            for (int i = protections.Count - 1; i >= 0; i--)
                if (protections[i].Owner == owner) protections.RemoveAt(i);
            protections.Add(new Lease { Owner = owner, Until = Time.fixedTime + 6f, Stage = Stage.instance });
            body.ClearTimedBuffs(AlternativeContent.ProtectionBuff);
            body.AddTimedBuff(AlternativeContent.ProtectionBuff, 6f);
            // Stats are recalculated straight away so buff-driven values apply to the next hit.
            body.RecalculateStats();
        }

        internal void ReconcileBarrier()
        {
            if (!body || !body.healthComponent) return;
            // Any barrier drop since the last reading comes out of the owned share, capped by
            // current barrier; e.g. owned 10, last 30, now 25: 10 - 5 = 5.
            BarrierOwned = Mathf.Min(body.healthComponent.barrier,
                Mathf.Max(0f, BarrierOwned - Mathf.Max(0f, LastBarrier - body.healthComponent.barrier)));
            LastBarrier = body.healthComponent.barrier;
        }

        void FixedUpdate()
        {
			if (!NetworkServer.active) return;
            ReconcileBarrier();
            // Death or a new stage resets everything and adopts the current stage, so a revived
            // body starts clean.
            if (!CombatBuffs.Alive(body) || stage != Stage.instance)
            {
                WardUntil = 0f; BarrierOwned = 0f; protections.Clear();
                if (body)
                {
                    body.ClearTimedBuffs(AlternativeContent.ProtectionBuff);
                    body.ClearTimedBuffs(AlternativeContent.WardBuff);
                    ShieldController stale = GetComponent<ShieldController>();
                    if (stale) stale.Deflecting = false;
                }
                stage = Stage.instance;
                return;
            }
            // The buff is removed once no lease is valid, even if its timer is still running.
            if (!Protector && body.HasBuff(AlternativeContent.ProtectionBuff))
                body.ClearTimedBuffs(AlternativeContent.ProtectionBuff);
            ShieldController shield = GetComponent<ShieldController>();
            bool deflecting = Time.fixedTime < WardUntil;
            if (shield) shield.Deflecting = deflecting;
            // While the ward lasts, scans run at most every 0.05 seconds of fixed time.
            if (!deflecting || Time.fixedTime < nextScan) return;
            nextScan = Time.fixedTime + 0.05f;
            int count = Physics.OverlapSphereNonAlloc(body.corePosition, 4f, nearby,
                LayerIndex.projectile.mask | LayerIndex.projectileWorldOnly.mask | LayerIndex.projectilePierce.mask,
                QueryTriggerInteraction.Collide);
            // A projectile can have several colliders; the set keeps TryRedirect to one call per
            // projectile per scan.
            seen.Clear();
            for (int i = 0; i < count; i++)
            {
                ProjectileController p = nearby[i] ? nearby[i].GetComponentInParent<ProjectileController>() : null;
                // Clearing the slot stops the reused buffer from holding references to destroyed
                // colliders.
                nearby[i] = null;
                if (p && seen.Add(p) && Deflection.TryRedirect(body, p, 4f, 120f) && shield) shield.ProjectilesDeflected++;
            }
        }
    }
}
