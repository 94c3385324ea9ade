/*
 * Provides fixtures and end-to-end checks for a validation MonoBehaviour on the Oathfall stage.
 * SpawnWalkingFixture spawns a player-team master with its AI and state machines held in Idle, and
 * ClearTeleporterApproachRoutes cuts the authored walking routes down to a clear point near the
 * teleporter. The coroutine checks ask a remote client to act through AskClient, then poll against
 * real-time deadlines and report results through Check and Write. Nested coroutines run by pumping
 * their enumerators with MoveNext. ResolveGraphicsProbeViews finds two camera poses by raycasting
 * onto named mesh colliders.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.SceneManagement;
using EntityStates;

namespace Zenlelin.Pantheon.Oathfall {
    internal sealed partial class OathfallValidation : MonoBehaviour {
    /// <summary>
    /// Spawns from the Commando monster master but swaps in the given body prefab, on the player
    /// team, past the team member limit and without ambient level. It returns the master from
    /// Perform, which callers must check before use.
    /// </summary>
    private CharacterMaster SpawnWalkingFixture(GameObject prefab, Vector3 position) {
        var summoned = new MasterSummon {
            masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster"),
            position = position,
            rotation = Quaternion.identity,
            teamIndexOverride = TeamIndex.Player,
            ignoreTeamMemberLimit = true,
            useAmbientLevel = false,
            preSpawnSetupCallback = master => {
                // Set in the pre-spawn callback so the master spawns this prefab as its body
                // instead of its own.
                master.bodyPrefab = prefab;
                master.preventGameOver = true;
                // Added before the body spawns; the log below refers to the input owner as
                // subscribed at that point.
                master.gameObject.AddComponent<OathfallFixtureInputOwner>();
                // Turning off BaseAI and every AISkillDriver leaves nothing on the master that
                // picks targets or skills for the body.
                foreach (var ai in master.GetComponents<BaseAI>()) ai.enabled = false;
                foreach (var driver in master.GetComponents<AISkillDriver>()) driver.enabled = false;
                foreach (var machine in master.GetComponents<EntityStateMachine>()) {
                    // The chained assignment makes Idle both the start state and the state each
                    // machine falls back to, and SetNextState also queues Idle on the current
                    // state.
                    machine.initialStateType = machine.mainStateType =
                        new SerializableEntityStateType(typeof(Idle));
                    machine.SetNextState(new Idle());
                }
            }
        }.Perform();
        // The disabling and Idle setup run again on the live master after Perform, and only when
        // both the master and its body exist.
        if (summoned && summoned.GetBody()) {
            foreach (var ai in summoned.GetComponents<BaseAI>()) ai.enabled = false;
            foreach (var driver in summoned.GetComponents<AISkillDriver>()) driver.enabled = false;
            foreach (var machine in summoned.GetComponents<EntityStateMachine>()) {
                machine.initialStateType = machine.mainStateType =
                    new SerializableEntityStateType(typeof(Idle));
                machine.SetNextState(new Idle());
            }
            Write("FIXTURE input-owner subscribed before body spawn; native body-start callback still required " + prefab.name);
        }
        return summoned;
    }
    /// <summary>
    /// For each authored route, walks back from the last point and keeps the first point that
    /// passes the height, distance and clearance tests, then cuts the route there. Any route with
    /// no such point makes the whole call throw.
    /// </summary>
    private Vector3[][] ClearTeleporterApproachRoutes() {
        var tp = TeleporterInteraction.instance;
        // Throws instead of returning an empty set, so callers never get routes measured against a
        // missing teleporter.
        if (!tp) throw new InvalidOperationException("Native TP required before physical route selection");
        var routes = new List<Vector3[]>();
        foreach (var source in OathfallStageTerrain.WalkingRoutes) {
            // Select on the actual authored polyline (still the
            // terrain/nav source), never by inventing a large body block.
            float tail = 0f;
            int selected = -1;
            for (int i = source.Length - 1; i >= 0; i--) {
                // The segment from i to i+1 is added before the test, so tail is the arc length
                // from point i to the route's end. With points 10 m apart, the fifth step back
                // reaches 50 m and the search stops.
                if (i < source.Length - 1) tail += Vector3.Distance(source[i], source[i + 1]);
                // Points more than 40 m of arc from the end are never checked; if none closer
                // qualified, selected stays -1.
                if (tail > 40) break;
                var p = source[i];
                // A candidate must sit within 1 m of the teleporter centre's height and within 35
                // m of it, and also at least 18 m horizontally from the live teleporter transform.
                if (Mathf.Abs(p.y - OathfallLayout.TeleporterCenter.y) > 1 ||
                    Vector3.Distance(p, OathfallLayout.TeleporterCenter) > 35 ||
                    Vector3.ProjectOnPlane(p - tp.transform.position, Vector3.up).magnitude < 18)
                    continue;
                // Checks a capsule for both the Human and Golem hulls, lifted 0.07 m so the bottom
                // sphere sits just above the ground point. Only world geometry counts, and
                // triggers are ignored.
                bool clearOfWorldOccupancy = true;
                foreach (var hull in new[] { HullClassification.Human, HullClassification.Golem }) {
                    var hd = HullDef.Find(hull);
                    var bottom = p + Vector3.up * (hd.radius + 0.07f);
                    var top = p + Vector3.up * (hd.height - hd.radius + 0.07f);
                    if (Physics.CheckCapsule(bottom, top, hd.radius,
                            LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        clearOfWorldOccupancy = false;
                        break;
                    }
                }
                if (!clearOfWorldOccupancy) continue;
                selected = i;
                break;
            }
            // One failing route aborts every route, because the loop throws instead of skipping
            // it.
            if (selected < 0) throw new InvalidOperationException("No unobstructed authored TP approach point within bounded40m terminal court section");
            // The logged tail includes the arc from the selected point to the end, which is the
            // part the cut removes.
            Write("FULL ROUTE terminal=clearTPapproach sourcePoint=" + selected +
                " sourceCount=" + source.Length + " removedTailArcMeters=" + tail +
                " actualFoot=" + source[selected] + " actualTP=" + tp.transform.position +
                " worldHumanGolemCapsulesClear=True; raw terrain/nav route remains untrimmed; native TP interaction tested separately");
            // Take(selected + 1) keeps the selected point as the new last point.
            routes.Add(source.Take(selected + 1).ToArray());
        }
        return routes.ToArray();
    }
    /// <summary>
    /// Asks the client to perform a fall, then for up to 18 s of real time watches the foot
    /// position. It must first go below y = -5 and then come back to between 0.5 m below and 5 m
    /// above the entry height, within 18 m horizontally of the entry.
    /// </summary>
    IEnumerator FallRecoveryCheck() {
        Check(player && player.isPlayerControlled, "FULL fall recovery uses actual native player, not NPC cleanup behavior");
        if (!player) yield break;
        // Opened before the request and closed in finally, so the trace closes whenever the
        // coroutine finishes, including when an exception leaves it.
        OathfallValidationFallTrace fallTrace = OathfallValidationFallTrace.Begin(gameObject, player, "host-before-request");
        try {
        // Each value AskClient yields is passed upward, so its waits still hold inside this
        // coroutine.
        var request = AskClient("full-fall", player.gameObject);
        while (request.MoveNext()) yield return request.Current;
        float until = Time.realtimeSinceStartup + 18;
        bool descended = false, recovered = false;
        while (player && Time.realtimeSinceStartup < until) {
            var foot = player.footPosition;
            // Once set, descended stays true, so a return to the entry only counts after the drop.
            if (foot.y < -5) descended = true;
            if (descended && foot.y > OathfallLayout.Entry.y - .5f && foot.y < OathfallLayout.Entry.y + 5 &&
                Vector3.ProjectOnPlane(foot - OathfallLayout.Entry, Vector3.up).magnitude < 18) {
                recovered = true;
                break;
            }
            yield return null;
        }
        Check(descended && recovered, "FULL native actual-player MapZone fall recovery actualFoot=" +
            (player ? player.footPosition.ToString() : "destroyed"));
        } finally {
            if (fallTrace) fallTrace.Close();
        }
    }
    /// <summary>
    /// Picks an unopened chest in the Oathfall scene that can be bought with money, funds the
    /// player, and has the client open it. It then waits for the chest's own pickup and has the
    /// client collect it, checking that the item count rose.
    /// </summary>
    IEnumerator ChestAndPickupCheck() {
        var chest = UnityEngine.Object.FindObjectsOfType<ChestBehavior>().FirstOrDefault(c => c && c.gameObject.scene.name ==
            "pantheon_oathfall" && !c.isChestOpened && c.GetComponent<PurchaseInteraction>() && c.GetComponent<PurchaseInteraction>().available && c.GetComponent<PurchaseInteraction>().costType == CostTypeIndex.Money);
        Check(chest, "FULL naturally director-spawned purchasable chest");
        if (!chest) yield break;
        var purchase = chest.GetComponent<PurchaseInteraction>();
        var master = player.master;
        var before = master.money;
        // Grants max(10000, cost + 1000). For a cost of 25 that is 10000, and for a cost of 12000
        // it is 13000, so the cost is always covered.
        master.GiveMoney((uint)Mathf.Max(10000, purchase.cost + 1000));
        Write("FIXTURE FULL chest money native GiveMoney before=" + before + " after=" + master.money + " cost=" + purchase.cost + " target=" + chest.name);
        // Captured after the grant, so the later money check shows a charge and not the grant.
        var fundedMoney = master.money;
        // Baseline taken before any interaction. The final check needs a strict increase over it.
        int items = player.inventory.GetTotalItemCount();
        var request = AskClient("full-chest", chest.gameObject);
        while (request.MoveNext()) yield return request.Current;
        float until = Time.realtimeSinceStartup + 15;
        while (chest && !chest.isChestOpened && Time.realtimeSinceStartup < until) yield return null;
        Check(chest && chest.isChestOpened && master.money < fundedMoney, "FULL native chest opened through owner interaction and charged native money");
        GenericPickupController pick = null;
        until = Time.realtimeSinceStartup + 15;
        while (!pick && Time.realtimeSinceStartup < until) {
            // Only a pickup whose chestGeneratedFrom is this chest counts, so other drops in the
            // scene can't pass the check.
            pick = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().FirstOrDefault(p => p && p.chestGeneratedFrom == chest);
            yield return null;
        }
        Check(pick, "FULL chest produced actual native pickup");
        if (!pick) yield break;
        request = AskClient("full-pickup", pick.gameObject);
        while (request.MoveNext()) yield return request.Current;
        until = Time.realtimeSinceStartup + 10;
        while (player && player.inventory.GetTotalItemCount() <= items && Time.realtimeSinceStartup < until) yield return null;
        Check(player && player.inventory.GetTotalItemCount() > items,
            "FULL actual native chest pickup increased player inventory without direct itemgrant");
    }
    /// <summary>
    /// Runs the whole teleporter sequence through the client: activation, a boss seen alive for 5
    /// s, boosted damage, defeat and reward, natural charge, then either the Newt portal branch or
    /// a normal exit to a stage-2 scene with counters and inventory checked.
    /// </summary>
    IEnumerator TeleporterLifecycleCheck() {
        var tp = TeleporterInteraction.instance;
        Check(tp && !tp.skipCombat, "FULL actual native teleporter requires combat");
        if (!tp) yield break;
        // Baseline for the check that the stage clear count rose by exactly one.
        int clears = Run.instance.stageClearCount;
        // Kept on the master, since the body does not carry over when the scene changes.
        var persistentMaster = player.master;
        bool defeated = false, rewardObservation = false;
        // Only logs, and only after rewardObservation is set, so pickups before the damage phase
        // are not reported.
        Action<CharacterBody, UniquePickup> onConsumed = (body, pickup) => {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (rewardObservation && body == player && def != null && def.itemIndex !=
                ItemIndex.None) Write("FULL informational reward-window player pickup event index=" + pickup.pickupIndex);
        };
        // Ignores any boss group other than this teleporter's.
        Action<BossGroup> onDefeated = g => {
            if (tp && g == tp.bossGroup) {
                defeated = true;
                Write("FULL native bossGroup defeated event");
            }
        };
        // Subscribed before activation and removed in finally, so neither handler outlives the
        // coroutine.
        BossGroup.onBossGroupDefeatedServer += onDefeated;
        GenericPickupController.onPickupConsumed += onConsumed;
        try {
        var request = AskClient("full-tp-activate", tp.gameObject);
        while (request.MoveNext()) yield return request.Current;
        // Waits up to 70 s while there is no boss group, or while every member is missing,
        // bodiless or dead.
        float until = Time.realtimeSinceStartup + 70;
        while (tp && (!tp.bossGroup || tp.bossGroup.combatSquad.readOnlyMembersList.All(m => !m || !m.GetBody() || !m.GetBody().healthComponent.alive)) && Time.realtimeSinceStartup < until) yield return null;
        var bosses = tp && tp.bossGroup ? tp.bossGroup.combatSquad.readOnlyMembersList.Where(m => m && m.GetBody() && m.GetBody().healthComponent.alive).ToArray() : new CharacterMaster[0];
        Check(bosses.Length > 0 && tp.isCharging, "FULL real teleporter activated and native boss alive count=" + bosses.Length);
        if (bosses.Length == 0) yield break;
        Signal("phase", "boss");
        Snapshot("oathfall-full-native-boss");
        var fixedBefore = Time.fixedTime;
        // Start positions keyed by netId.Value, used below to log how far each boss root has
        // moved.
        var bossPositions = bosses.Where(m => m && m.GetBody()).ToDictionary(m => m.netId.Value, m => m.GetBody().transform.position);
        var stateStarted = Time.realtimeSinceStartup;
        // Runs at least 5 s of real time and at most 15 s, ending once the fixed clock has also
        // moved 5 s. If physics is paused the loop runs the full 15 s and observed is false.
        while (Time.realtimeSinceStartup - stateStarted < 15 &&
            (Time.realtimeSinceStartup - stateStarted < 5 ||
             Time.fixedTime - fixedBefore < 5)) yield return null;
        var observed = Time.fixedTime - fixedBefore >= 5;
        foreach (var master in bosses) {
            var body = master ? master.GetBody() : null;
            if (body) Write("FULL native boss pre-damage body=" + body.name + " alive=" +
                body.healthComponent.alive + " rootTravel=" +
                Vector3.Distance(body.transform.position, bossPositions[master.netId.Value]) +
                " motorEnabled=" + (body.characterMotor && body.characterMotor.enabled) +
                " fixedClockDelta=" + (Time.fixedTime - fixedBefore));
        }
        Check(observed && bosses.Any(m => m && m.GetBody() && m.GetBody().healthComponent.alive &&
            m.GetBody().GetComponentsInChildren<Collider>().Any(c => c.enabled)),
            "FULL boss remained alive with enabled native collider and advancing physics clock for5s before accelerated damage");
        // Pickups already present are recorded so only a pickup made after the damage counts as
        // the reward.
        var known = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Select(p => p.GetInstanceID()));
        // Falls back to the teleporter when the boss group has no drop position.
        var rewardPoint = tp.bossGroup.dropPosition ? tp.bossGroup.dropPosition.position : tp.transform.position;
        rewardObservation = true;
        // Up to three rounds, 2 s of real time apart, that stop once the defeat event fires. Each
        // living boss takes ten times its full combined health, at least 1, with proc coefficient
        // 0; a boss with 2000 health takes 20000.
        for (int round = 0 ; round < 3 && !defeated ; round++) {
            foreach (var master in bosses) { var body = master ? master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive) {
                    Write("FIXTURE FULL accelerated native boss DamageInfo round=" + round +
                        " body=" + body.name + " health=" + body.healthComponent.health +
                        " ageSinceObserved>=5s NOTbalanceproof");
                    body.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject,
                        inflictor = player.gameObject, damage = Mathf.Max(1, body.healthComponent.fullCombinedHealth * 10f),
                        crit = false, procCoefficient = 0, damageType = DamageType.Generic, position = body.corePosition });
            }}
            yield return new WaitForSecondsRealtime(2f);
        }
        until = Time.realtimeSinceStartup + 20;
        GenericPickupController reward = null;
        // Keeps polling after a reward shows up until the defeat event has also fired, or until 20
        // s pass.
        while (Time.realtimeSinceStartup < until) {
            reward = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().FirstOrDefault(p => p && !known.Contains(p.GetInstanceID()) &&
                PickupCatalog.GetPickupDef(p.pickupIndex) != null && PickupCatalog.GetPickupDef(p.pickupIndex).itemIndex != ItemIndex.None &&
                Vector3.Distance(p.transform.position, rewardPoint) < 25);
            if (defeated && reward) break;
            yield return null;
        }
        Check(defeated, "FULL native teleporter boss defeat event observed");
        Check(reward, "FULL new native item pickup appeared near boss reward origin after native defeat (unidentified consumed events are not proof)");
        // Ends 150 s from now or 80 s before DiagnosticDeadline, whichever comes first, leaving
        // time for the exit steps.
        until = Mathf.Min(DiagnosticDeadline - 80,
            Time.realtimeSinceStartup + 150);
        var firstCharge = tp.chargeFraction;
        var inRange = false;
        while (tp && !tp.isCharged && Time.realtimeSinceStartup < until) {
            // Latches true if the player is ever in charging range during the wait, not only at
            // the end.
            if (player && tp.IsInChargingRange(player)) inRange = true;
            yield return null;
        }
        // The 0.999 threshold leaves room for float error in a fully charged fraction.
        Check(tp && tp.isCharged && tp.chargeFraction >= 0.999f && inRange,
            "FULL natural holdout charge100% without charge/time writes first=" + firstCharge +
            " last=" + (tp ? tp.chargeFraction : -1));
        if (!tp || !tp.isCharged) yield break;
        var latched = WaitForLivingLifecycleObservation();
        while (latched.MoveNext()) yield return latched.Current;
        // The Newt flow runs the portal exit and unload checks and then returns, skipping the
        // normal exit checks below.
        if (NewtFlowRequested) {
            var exit = NewtPortalExitCheck();
            while (exit.MoveNext()) yield return exit.Current;
            var unload = CheckPolishUnloaded();
            while (unload.MoveNext()) yield return unload.Current;
            yield break;
        }
        // Baseline for the check that progression did not lower the item count.
        int itemCount = persistentMaster.inventory.GetTotalItemCount();
        var finish = AskClient("full-tp-exit", tp.gameObject);
        while (finish.MoveNext()) yield return finish.Current;
        Signal("host-exit", "FULL native charged teleporter interaction; no forced Run.AdvanceStage");
        until = Mathf.Min(DiagnosticDeadline - 30,
            Time.realtimeSinceStartup + 120);
        while ((!SceneInfo.instance || SceneInfo.instance.sceneDef == OathfallPlugin.Scene) && Time.realtimeSinceStartup < until) yield return null;
        Check(SceneInfo.instance && SceneInfo.instance.sceneDef != OathfallPlugin.Scene &&
            SceneInfo.instance.sceneDef.stageOrder == 2, "FULL actual native teleporter exit reached normal stage2");
        Check(Run.instance && Run.instance.stageClearCount == clears + 1,
            "FULL native stage clear counter advanced exactlyonce");
        // Passes when the count is equal or higher; only a drop fails.
        Check(persistentMaster && !(persistentMaster.inventory.GetTotalItemCount() < itemCount),
            "FULL master inventory preserved through native progression");
        Check(!SceneManager.GetSceneByName("pantheon_oathfall").isLoaded,
            "FULL owned scene unloaded after actual teleporter exit");
        var unloaded = CheckPolishUnloaded();
        while (unloaded.MoveNext()) yield return unloaded.Current;
        until = Mathf.Min(DiagnosticDeadline - 15,
            Time.realtimeSinceStartup + 25);
        while (!Has("client-exit") && Time.realtimeSinceStartup < until) yield return null;
        Check(Has("client-exit"), "FULL actual remote confirms native teleporter exit");
        } finally {
        // Runs on normal finish, early yield break and exceptions alike.
        BossGroup.onBossGroupDefeatedServer -= onDefeated;
        GenericPickupController.onPickupConsumed -= onConsumed;
        }
    }
    /// <summary>
    /// The field is cleared before Dispose runs, so it never keeps pointing at a disposed or
    /// half-disposed probe. A probe that isn't IDisposable is just dropped.
    /// </summary>
    private void DisposeGraphicsStressProbe() {
        var active = activeGraphicsStressProbe;
        activeGraphicsStressProbe = null;
        (active as IDisposable)?.Dispose();
    }
    /// <summary>
    /// Returns false and leaves eyes partly filled if the named colliders, mesh or teleporter are
    /// missing, or if either view has no valid ground or a blocked eye. On success, view 0 looks at
    /// a fixed point from the upper ridge and view 1 looks at the teleporter from the crown.
    /// </summary>
    private bool ResolveGraphicsProbeViews(out Vector3[] eyes, out Vector3[] aims) {
        eyes = new Vector3[2];
        // aims[1] stays zero until the teleporter position is known at the end.
        aims = new[] { new Vector3(152.4062f, 64.02689f, 125.8327f),
            Vector3.zero };
        var root = OathfallPlugin.Geometry;
        var upperChild = root.transform.Find("east-middle-upper-mineral-ridge");
        var crownChild = root.transform.Find("split-crown");
        var upperCollider = upperChild ? upperChild.GetComponent<MeshCollider>() : null;
        var crownCollider = crownChild ? crownChild.GetComponent<MeshCollider>() : null;
        var tp = TeleporterInteraction.instance;
        if (!upperCollider || !upperCollider.sharedMesh || !crownCollider || !tp) return false;
        var sourceIndices = upperCollider.sharedMesh.triangles;
        // View 0 samples a fixed XZ point, and view 1 samples 18 m along +X and 18 m along -Z from
        // the teleporter.
        var horizontal = new[] { new Vector3(151.65031f, 0, 120.25485f),
            new Vector3(tp.transform.position.x + 18, 0, tp.transform.position.z - 18) };
        for (int view = 0 ; view < 2 ; view++) {
            // Rays start 170 m above y = 0 and travel 280 m, so ground between y = 170 and y =
            // -110 is covered. Hits must be on that view's collider and nearly flat (normal.y over
            // 0.85), and view 0 also needs the triangle test. The nearest hit, the highest
            // surface, wins.
            var hit = Physics.RaycastAll(horizontal[view] + Vector3.up * 170, Vector3.down,
                    280, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider == (view == 0 ? upperCollider : crownCollider) &&
                    h.normal.y > .85f && (view != 0 ||
                    UpperViewSupportUsesOriginalTriangles(h, sourceIndices)))
                .OrderBy(h => h.distance).FirstOrDefault();
            // FirstOrDefault on a RaycastHit struct gives a default hit with no collider, so a
            // null collider means nothing qualified.
            if (!hit.collider) {
                Write("SETTINGS view unsupported index=" + view +
                    " noOriginalGround=True");
                return false;
            }
            // The eye goes 1.7 m above the ground, and a 0.2 m sphere check rejects eyes that
            // overlap world geometry.
            eyes[view] = hit.point + Vector3.up * 1.7f;
            if (Physics.CheckSphere(eyes[view], 0.2f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                Write("SETTINGS view unsupported index=" + view +
                    " worldOverlap=True noAlternatePose=True");
                return false;
            }
            Write("SETTINGS view support index=" + view + " collider=" +
                hit.collider.name + " triangle=" + hit.triangleIndex +
                " normal=" + hit.normal + " ground=" + hit.point + " eye=" +
                eyes[view] + " newSupportObjects=0");
        }
        aims[1] = tp.transform.position + Vector3.up * 1.5f;
        return true;
    }
}
}
