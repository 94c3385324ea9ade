/*
 * Server-side manager of a squad of up to ten soldiers summoned around the owning body. Summon
 * replaces any earlier squad, spawns each soldier at a formation slot with the owner's items and a
 * 30 s lifetime, and binds its SoldierOrders to this roster. FixedUpdate prunes dead or expired
 * members and plays their departure cues. Every 0.2 s it also re-resolves the command target and
 * pushes a snapshot to LegionStatus. Internal helpers handle formation, spacing, fallback
 * targeting and hit counting, and stage changes or the owner's death clear the squad.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using Zenlelin.Pantheon;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix;

public sealed class LegionRoster : MonoBehaviour
{
    /// <summary>
    /// Accepts every item index, so each copy mirrors the owner's whole inventory.
    /// </summary>
    private static readonly System.Func<ItemIndex, bool> IncludeEveryItem = _ => true;
    /// <summary>
    /// Capacity matches the ten soldiers created per summon.
    /// </summary>
    private readonly List<Member> members = new(10);
    private readonly List<CharacterBody> fallbackTargets = new(32);
    private CharacterBody owner;
    private Stage summonedStage;
    private bool subscribed;
    private LegionStatus status;
    private PingerController pinger;
    private CharacterBody manualTarget;
    private CharacterBody commandTarget;
    /// <summary>
    /// All four hold absolute Time.fixedTime deadlines.
    /// </summary>
    private float manualTargetUntil, nextSnapshot, regroupUntil, nextFallbackScan;
    private uint hits, kills;

    /// <summary>
    /// Counted for every cue request, even when no effect prefab exists.
    /// </summary>
    public int ArrivalCues { get; private set; }
    public int DepartureCues { get; private set; }

    public CharacterBody Owner => owner;

    public IEnumerable<CharacterMaster> Masters
    {
        get
        {
            for (int i = 0; i < members.Count; i++)
                if (members[i].Master) yield return members[i].Master;
        }
    }

    /// <summary>
    /// Yields only bodies that exist and are alive; destroyed masters and dead bodies are skipped.
    /// </summary>
    public IEnumerable<CharacterBody> Living
    {
        get
        {
            for (int i = 0; i < members.Count; i++)
            {
                CharacterBody body = members[i].Master ? members[i].Master.GetBody() : null;
                if (body && body.healthComponent.alive) yield return body;
            }
        }
    }

    public int Generation { get; private set; }
    public float LastSummonedAt { get; private set; }
    /// <summary>
    /// True for 1.5 s after each Regroup call.
    /// </summary>
    public bool IsRegrouping => Time.fixedTime < regroupUntil;
    /// <summary>
    /// Re-checks the stored target on every read, so a target that no longer passes IsEnemy reads
    /// as null.
    /// </summary>
    public CharacterBody CommandTarget => SoldierOrders.IsEnemy(owner, commandTarget) ? commandTarget : null;
    public LegionStatus Status => status;

    private sealed class Member
    {
        internal CharacterMaster Master;
        internal float ExpiresAt;
        internal SoldierOrders Orders;
        /// <summary>
        /// Aliveness from the previous tick, so a departure cue fires once, on the alive-to-dead
        /// transition.
        /// </summary>
        internal bool WasAlive;
        /// <summary>
        /// Last known core position, used for the departure cue after the body is gone.
        /// </summary>
        internal Vector3 LastPosition;
    }

    private void Awake()
    {
        owner = GetComponent<CharacterBody>();
        status = GetComponent<LegionStatus>();
    }

    /// <summary>
    /// Subscribes only on the server with an owner present; the flag lets OnDestroy unsubscribe
    /// exactly what was added.
    /// </summary>
    private void Start()
    {
        if (!NetworkServer.active || !owner) return;
        owner.onInventoryChanged += SynchronizeItems;
        Stage.onStageStartGlobal += OnStageStarted;
        GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        subscribed = true;
    }

    public int Summon()
    {
        if (!NetworkServer.active || !owner || !owner.master || !owner.inventory ||
            !owner.healthComponent || !owner.healthComponent.alive || !LegionContent.SoldierMaster) return 0;
        // Clearing first makes repeated summons replace the squad rather than stack on it.
        Clear();
        Generation++;
        LastSummonedAt = Time.fixedTime;
        summonedStage = Stage.instance;
        // Aim direction flattened onto the ground plane; straight-up or straight-down aim falls
        // back to world forward.
        Vector3 forward = Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;

        for (int i = 0; i < 10; i++)
        {
            // Fallback is a ring of radius 0.8 at 36° steps, for example slot 3 at 108° around
            // from aim.
            if (!TryFormationPoint(i, out Vector3 point))
                point = owner.footPosition + Quaternion.AngleAxis(36f * i, Vector3.up)
                        * forward * 0.8f + Vector3.up * 0.2f;
            CharacterMaster soldier = new MasterSummon
            {
                masterPrefab = LegionContent.SoldierMaster,
                position = point + Vector3.up * (LegionContent.SoldierBody.GetComponent<CapsuleCollider>().height * 0.5f),
                rotation = Util.QuaternionSafeLookRotation(forward),
                summonerBodyObject = owner.gameObject,
                teamIndexOverride = owner.teamComponent.teamIndex,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                inventoryToCopy = owner.inventory,
                inventoryItemCopyFilter = IncludeEveryItem
            }.Perform();
            // A failed spawn is logged and skipped, so Summon can return fewer than ten.
            if (!soldier)
            {
                Plugin.Log.LogError($"Meltatix legion: failed to create soldier {i + 1}/10");
                continue;
            }
            if (soldier.minionOwnership) soldier.minionOwnership.SetOwner(owner.master);
            soldier.destroyOnBodyDeath = true;
            SoldierOrders orders = soldier.GetComponent<SoldierOrders>();
            if (orders) orders.Bind(this, i);
            members.Add(new Member
            {
                Master = soldier,
                Orders = orders,
                ExpiresAt = Time.fixedTime + 30f,
                LastPosition = point,
                WasAlive = true
            });
            // SynchronizeItems repeats this copy whenever the owner's inventory changes.
            soldier.inventory.CopyItemsFrom(owner.inventory, IncludeEveryItem);
            CharacterBody body = soldier.GetBody();
            // Short invincibility covers the moment of spawning.
            if (body) body.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 0.35f);
            Cue(point, true);
        }
        // Resolves the target and publishes at once instead of waiting for the next 0.2 s
        // snapshot.
        RefreshCommand();
        PublishStatus();
        if (status) status.Acknowledge(LegionCommand.Summoned);
        return members.Count;
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active) return;
        if (!owner || !owner.healthComponent || !owner.healthComponent.alive)
        {
            // OwnerLost is acknowledged only if a squad existed.
            if (members.Count > 0 && status) status.Acknowledge(LegionCommand.OwnerLost);
            Clear();
            return;
        }
        bool anyExpired = false;
        // Walks backwards because RemoveAt shifts later indices.
        for (int i = members.Count - 1; i >= 0; i--)
        {
            Member soldier = members[i];
            CharacterBody body = soldier.Master ? soldier.Master.GetBody() : null;
            bool alive = body && body.healthComponent && body.healthComponent.alive;
            if (alive) soldier.LastPosition = body.corePosition;
            if (!alive && soldier.WasAlive) Cue(soldier.LastPosition, false);
            soldier.WasAlive = alive;
            // A missing master or an elapsed lifetime removes the entry; only the lifetime case
            // counts as expiry.
            if (!soldier.Master || Time.fixedTime >= soldier.ExpiresAt)
            {
                anyExpired |= Time.fixedTime >= soldier.ExpiresAt;
                RemoveAt(i);
            }
        }
        // Expired is acknowledged only when expiry empties the squad, not when deaths alone do.
        if (anyExpired && members.Count == 0)
        {
            if (status) status.Acknowledge(LegionCommand.Expired);
            PublishStatus();
        }
        if (Time.fixedTime >= nextSnapshot)
        {
            // Throttles target refresh and publishing to five times a second.
            nextSnapshot = Time.fixedTime + 0.2f;
            RefreshCommand();
            PublishStatus();
        }
    }

    private void SynchronizeItems()
    {
        if (!NetworkServer.active || !owner || !owner.inventory) return;
        foreach (Member soldier in members)
            if (soldier.Master && soldier.Master.inventory)
                soldier.Master.inventory.CopyItemsFrom(owner.inventory, IncludeEveryItem);
    }

    private void RefreshCommand()
    {
        if (!owner || !owner.master) return;
        if (!pinger) pinger = owner.master.GetComponent<PingerController>();
        CharacterBody ping = null;
        if (pinger && pinger.currentPing.active && pinger.currentPing.targetGameObject)
            ping = pinger.currentPing.targetGameObject.GetComponent<CharacterBody>();
        // Priority order: the owner's ping if commandable, then the manual target while its window
        // lasts, otherwise null.
        if (!CanCommand(ping)) ping = Time.fixedTime < manualTargetUntil && CanCommand(manualTarget) ? manualTarget : null;
        if (ping != commandTarget)
        {
            commandTarget = ping;
            // Focus is acknowledged only on a change to a non-null target while soldiers exist.
            if (ping && members.Count > 0 && status) status.Acknowledge(LegionCommand.Focus);
        }
    }

    /// <summary>
    /// Compares squared distances: a FocusRange of 50 admits targets up to 2500 squared units away.
    /// </summary>
    private bool CanCommand(CharacterBody target) =>
        SoldierOrders.IsEnemy(owner, target) &&
        (target.corePosition - owner.corePosition).sqrMagnitude <=
            LegionTuning.FocusRange.Value * LegionTuning.FocusRange.Value;

    public bool SetCommandTarget(CharacterBody target, float seconds = 6f)
    {
        if (!NetworkServer.active || !CanCommand(target)) return false;
        manualTarget = target;
        // The window is clamped, so 0 becomes 0.2 s and 60 becomes 30 s.
        manualTargetUntil = Time.fixedTime + Mathf.Clamp(seconds, 0.2f, 30f);
        RefreshCommand();
        PublishStatus();
        return true;
    }

    public int Regroup()
    {
        if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return 0;
        regroupUntil = Time.fixedTime + 1.5f;
        int recalled = 0;
        for (int i = 0; i < members.Count; i++)
            if (members[i].Orders && members[i].Orders.RecoverToFormation(true))
                recalled++;
        if (recalled > 0 && status) status.Acknowledge(LegionCommand.Regroup);
        PublishStatus();
        return recalled;
    }

    /// <summary>
    /// Two rows of five behind the owner. Columns (slot % 5 − 2) × 1.45 span −2.9 to 2.9, and rows
    /// sit 2.4 or 4.05 back. Slot 7 lands 4.05 directly behind.
    /// </summary>
    internal bool TryFormationPoint(int slot, out Vector3 point)
    {
        point = owner ? owner.footPosition : Vector3.zero;
        if (!owner) return false;
        Vector3 forward = owner.characterDirection ? owner.characterDirection.forward : owner.transform.forward;
        forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 desired = right * ((slot % 5 - 2) * 1.45f) - forward * (2.4f + (slot / 5) * 1.65f);
        // Shrinks the offset to 100 %, 70 % and 40 %; a try succeeds only with ground found and a
        // clear line at 0.6 height from the owner.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (TryGroundPoint(owner.footPosition + desired * (1f - attempt * 0.3f), out point) &&
                !Physics.Linecast(owner.footPosition + Vector3.up * 0.6f, point + Vector3.up * 0.6f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return true;
        }
        // On failure the point is the owner's feet and the result is false.
        point = owner.footPosition;
        return false;
    }

    /// <summary>
    /// Pushes away from each living squadmate within 0.8 horizontally, with linear weight; at a
    /// distance of 0.4 the weight is 0.5. Near-coincident pairs (under 0.05) are ignored because
    /// they have no usable direction, and the sum is capped at 0.45.
    /// </summary>
    internal Vector3 Separation(CharacterBody soldier)
    {
        Vector3 push = Vector3.zero;
        for (int i = 0; i < members.Count; i++)
        {
            CharacterBody other = members[i].Master ? members[i].Master.GetBody() : null;
            if (!other || other == soldier || !other.healthComponent.alive) continue;
            Vector3 offset = Vector3.ProjectOnPlane(soldier.footPosition - other.footPosition, Vector3.up);
            float sqr = offset.sqrMagnitude;
            if (sqr <= 0.0025f || sqr >= 0.8f * 0.8f) continue;
            push += offset.normalized * (1f - Mathf.Sqrt(sqr) / 0.8f);
        }
        return Vector3.ClampMagnitude(push, 0.45f);
    }

    internal CharacterBody FindAlternativeTarget(CharacterBody soldier, CharacterBody excluded)
    {
        // One cache shared by every soldier, rebuilt at most once a second and holding at most 64
        // bodies within focus range.
        if (Time.fixedTime >= nextFallbackScan)
        {
            nextFallbackScan = Time.fixedTime + 1f;
            fallbackTargets.Clear();
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
                if (CanCommand(candidate) && fallbackTargets.Count < 64) fallbackTargets.Add(candidate);
        }
        CharacterBody best = null;
        float bestSqr = float.PositiveInfinity;
        for (int i = 0; i < fallbackTargets.Count; i++)
        {
            CharacterBody candidate = fallbackTargets[i];
            // Keeps the nearest cached body that is hostile to this soldier, is not excluded, lies
            // within 3 vertically and has a clear line.
            if (!SoldierOrders.IsEnemy(soldier, candidate) || candidate == excluded ||
                Mathf.Abs(candidate.footPosition.y - soldier.footPosition.y) > 3f ||
                !SoldierOrders.ClearLine(soldier, candidate)) continue;
            float sqr = (candidate.footPosition - soldier.footPosition).sqrMagnitude;
            if (sqr >= bestSqr) continue;
            bestSqr = sqr;
            best = candidate;
        }
        return best;
    }

    internal void RecordSpearHit()
    {
        if (NetworkServer.active) hits++;
    }

    private void OnCharacterDeath(DamageReport report)
    {
        if (!NetworkServer.active || !report.attackerMaster || !owner || !owner.master) return;
        MinionOwnership ownership = report.attackerMaster.minionOwnership;
        // Counts only kills by the owner's minions that carry MeltatixSoldier, so the owner's
        // other minions are excluded.
        if (ownership && ownership.ownerMaster == owner.master && report.attackerBody &&
            report.attackerBody.GetComponent<MeltatixSoldier>()) kills++;
    }

    private void PublishStatus()
    {
        if (!status) status = GetComponent<LegionStatus>();
        if (!status) return;
        int living = 0, recovering = 0;
        float remaining = 0f;
        for (int i = 0; i < members.Count; i++)
        {
            Member soldier = members[i];
            CharacterBody body = soldier.Master ? soldier.Master.GetBody() : null;
            if (body && body.healthComponent.alive) living++;
            if (soldier.Orders && soldier.Orders.IsRecovering) recovering++;
            // Remaining is the longest time left among members whose master still exists.
            if (soldier.Master) remaining = Mathf.Max(remaining, soldier.ExpiresAt - Time.fixedTime);
        }
        // The target is withheld when the squad is empty.
        status.Publish(living, remaining, members.Count > 0 ? CommandTarget : null, (uint)Generation,
            recovering, hits, kills);
    }

    private void Cue(Vector3 point, bool arriving)
    {
        if (arriving) ArrivalCues++;
        else DepartureCues++;
        // Falls back to the sword-hit effect when no transition effect is loaded.
        GameObject effect = LegionContent.TransitionEffect ? LegionContent.TransitionEffect : CombatContent.SwordHit;
        if (effect)
            EffectManager.SpawnEffect(effect, new EffectData { origin = point, scale = 0.45f }, true);
    }

    public void Clear()
    {
        if (!NetworkServer.active) return;
        // Back-to-front removal keeps the indices valid.
        for (int i = members.Count - 1; i >= 0; i--) RemoveAt(i);
        PublishStatus();
    }

    /// <summary>
    /// The entry goes first, and a cue plays only for a living body, since deaths were already cued
    /// in FixedUpdate. The body and then the networked master are destroyed.
    /// </summary>
    private void RemoveAt(int index)
    {
        CharacterMaster soldier = members[index].Master;
        members.RemoveAt(index);
        if (!soldier) return;
        CharacterBody body = soldier.GetBody();
        if (body && body.healthComponent.alive) Cue(body.corePosition, false);
        soldier.DestroyBody();
        NetworkServer.Destroy(soldier.gameObject);
    }

    private void OnStageStarted(Stage stage)
    {
        // A stage start clears the squad only when it is a different stage from the one it was
        // summoned in.
        if (members.Count > 0 && stage != summonedStage) Clear();
    }

    private void OnDestroy()
    {
        if (subscribed)
        {
            if (owner) owner.onInventoryChanged -= SynchronizeItems;
            Stage.onStageStartGlobal -= OnStageStarted;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
        }
        Clear();
    }

    internal static bool TryGroundPoint(Vector3 candidate, out Vector3 result)
    {
        // Casts 16 units down from 5 above the candidate, so ground 5 above to 11 below is found.
        // Surfaces with a normal y of 0.55 or less count as too steep.
        Vector3 start = candidate + Vector3.up * 5f;
        Vector3 down = Vector3.down;
        float length = 16f;
        if (Physics.Raycast(start, down, out RaycastHit hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
            hit.normal.y > 0.55f)
        {
            result = hit.point + Vector3.up * 0.15f;
            // Lifted 0.15, the point needs a free capsule of radius 0.2 from 0.25 to 0.8 above it.
            Vector3 bottom = result + Vector3.up * 0.25f, top = result + Vector3.up * 0.8f;
            float radius = 0.2f;
            return !Physics.CheckCapsule(bottom, top,
                radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
        result = candidate;
        return false;
    }
}
