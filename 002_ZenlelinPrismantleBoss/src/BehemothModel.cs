/*
 * Builds and runs a boss that is a Nullifier-based body with an added carapace, and registers it
 * as a BepInEx plugin with config switches. PrismantleModel's Start coroutine waits, within
 * bounded real-time limits, for the native skin to yield a stable readable mesh. It then either
 * attaches the beast integration or, after the locomotion pose settles, attaches the preview
 * shell, adds its renderers to CharacterModel and adds a carapace hurtbox. PrismantleSkillDef
 * reports a skill ready only once that shell exists; rush skills also need
 * PrismantleNavigationGate, which re-runs the ClearPath terrain sweep at most every 0.2 seconds.
 * On the server, PrismantleMotorGate zeroes movement while the combat presentation locks it.
 * PrismantleDeath waits for the death clip before destroying the body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using KinematicCharacterController;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Audio;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Zenlelin.PrismantleBoss
{
    public sealed class PrismantleModel : MonoBehaviour
    {
        /// <summary>
        /// Subscribed in Awake and, if still unset, again in Start; skinApplied flips to true on
        /// the first onSkinApplied callback and gates the first wait loop in Start.
        /// </summary>
        private ModelSkinController nativeSkin;
        private bool skinApplied;
        public GameObject Shell { get; private set; }
        /// <summary>
        /// Unity object truthiness makes this false until Start assigns Shell, and false again once
        /// Shell is destroyed.
        /// </summary>
        public bool Ready => Shell;
        /// <summary>
        /// Subscribes as early as possible so a skin application that fires before Start runs is
        /// still recorded.
        /// </summary>
        private void Awake()
        {
            var body = GetComponent<CharacterBody>();
            if (body && body.modelLocator && body.modelLocator.modelTransform)
                nativeSkin = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            if (nativeSkin) nativeSkin.onSkinApplied += OnSkinApplied;
        }
        private void OnSkinApplied(int index) { skinApplied = true; }
        private void ReleaseSkinSubscription() { if (nativeSkin) nativeSkin.onSkinApplied -= OnSkinApplied; }
        /// <summary>
        /// The subscription is released here as well as in Start, because the object can be
        /// destroyed while Start is still waiting. Shell is deactivated and destroyed here only
        /// when it carries PrismantleBeastIntegration.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseSkinSubscription();
            if (Shell && Shell.GetComponent<PrismantleBeastIntegration>())
            {
                Shell.SetActive(false);
                Destroy(Shell);
            }
        }
        /// <summary>
        /// Runs two waits, each bounded by 6 real-time seconds. If either times out it throws,
        /// which ends the coroutine with Shell unset, so Ready stays false and PrismantleSkillDef
        /// never reports a skill ready.
        /// </summary>
        private IEnumerator Start()
        {
            var body = GetComponent<CharacterBody>();
            var model = body.modelLocator.modelTransform;
            var animator = model.GetComponent<Animator>();
            // RoR2 culling disables the model hierarchy and animator when no
            // camera sees the boss, which prevents Animator.Update from applying
            // movement clips to the bones the beast socket copies every frame.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Covers the case where Awake ran before the model transform or its skin controller
            // was reachable.
            if (!nativeSkin)
            {
                nativeSkin = model.GetComponent<ModelSkinController>();
                if (nativeSkin) nativeSkin.onSkinApplied += OnSkinApplied;
            }
            // First throws if no renderer with that exact name exists, including inactive ones.
            var skin = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "NullifierMesh");
            var armor = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "NullifierArmorMesh");
            Mesh previous = null;
            int stableFrames = 0;
            // Real time is used so the limit still expires when the game's time scale is slowed or
            // paused.
            float deadline = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < deadline)
            {
                bool ready = skin && skin.sharedMesh && skin.sharedMesh.isReadable && armor && armor.sharedMesh && animator.runtimeAnimatorController;
                // Counts consecutive ready checks with an unchanged mesh. For example, the first
                // ready check sees previous null and sets 0, the next gives 1, and the third gives
                // 2 and can break. So at least three checks and two yielded frames are needed.
                if (ready && skin.sharedMesh == previous) stableFrames++; else stableFrames = 0;
                previous = skin ? skin.sharedMesh : null;
                // Native skin application is normally complete immediately, but
                // waiting for the callback is bounded and avoids cloning the
                // Nullifier's early visual state when a skin application is pending.
                if (ready && stableFrames >= 2 && (!nativeSkin || skinApplied)) break;
                yield return null;
            }
            // Recomputed after the loop because the loop can also end by reaching the deadline
            // without a break.
            bool resourcesReady = skin && skin.sharedMesh && skin.sharedMesh.isReadable && armor && armor.sharedMesh && animator.runtimeAnimatorController && stableFrames >= 2;
            // Released in both outcomes; later skin applications no longer affect this component.
            ReleaseSkinSubscription();
            PrismantlePlugin.Log.LogInfo("Model attach source=" + (skin && skin.sharedMesh ? skin.sharedMesh.name : "null") + " readable=" + (skin && skin.sharedMesh && skin.sharedMesh.isReadable) + " skinApplied=" + skinApplied + " stableFrames=" + stableFrames);
            if (!resourcesReady)
                throw new InvalidOperationException("Prismantle native skin did not provide stable readable meshes/controller within 6 seconds");
            // The beast-asset path skips the pose wait, renderer registration and carapace hurtbox
            // below.
            if (PrismantleBeastAssets.Available())
            {
                Shell = PrismantleBeastIntegration.Attach(body, model);
                yield break;
            }
            // The root, base and every front and back leg segment; their scales are checked to
            // reject a squashed or stretched pose.
            var rig = model.GetComponentsInChildren<Transform>(true).Where(t => t.name == "ROOT" || t.name == "Base" ||
                t.name.StartsWith("frontThigh.") || t.name.StartsWith("frontCalf.") || t.name.StartsWith("frontFoot.") || t.name.StartsWith("frontToe.") ||
                t.name.StartsWith("backThigh.") || t.name.StartsWith("backCalf.") || t.name.StartsWith("backFoot.") || t.name.StartsWith("backToe.")).ToArray();
            // These compare against fullPathHash, so the strings include the "Body." layer prefix.
            int idle = Animator.StringToHash("Body.Idle"), run = Animator.StringToHash("Body.Run"), sprint = Animator.StringToHash("Body.Sprint");
            float poseDeadline = Time.realtimeSinceStartup + 6f;
            float settledTime = 0f;
            bool poseReady = false;
            while (Time.realtimeSinceStartup < poseDeadline)
            {
                // Sample the pose after each physics step so the grounded
                // locomotion state is read at a settled boundary.
                yield return new WaitForFixedUpdate();
                var info = animator.GetCurrentAnimatorStateInfo(0);
                bool locomotion = info.fullPathHash == idle || info.fullPathHash == run || info.fullPathHash == sprint;
                // Every collected bone must have a local scale within 0.03 of 1 on all three axes.
                bool normal = rig.All(t => Mathf.Abs(t.localScale.x - 1f) < 0.03f && Mathf.Abs(t.localScale.y - 1f) < 0.03f && Mathf.Abs(t.localScale.z - 1f) < 0.03f);
                bool grounded = body.characterMotor && body.characterMotor.isGrounded && animator.GetBool("isGrounded") && !animator.IsInTransition(0) && locomotion && normal;
                // Only an unbroken run of qualifying physics steps counts, because any failing
                // step resets the total to zero. With a 0.02 s fixed step, eight steps give 0.16
                // and pass, while seven give 0.14 and do not.
                settledTime = grounded ? settledTime + Time.fixedDeltaTime : 0f;
                if (settledTime >= 0.15f) { poseReady = true; break; }
            }
            PrismantlePlugin.Log.LogInfo("Model pose ready=" + poseReady + " grounded=" + (body.characterMotor && body.characterMotor.isGrounded) + " state=" + animator.GetCurrentAnimatorStateInfo(0).fullPathHash + " settled=" + settledTime);
            if (!poseReady)
                throw new InvalidOperationException("Prismantle native grounded locomotion pose did not settle before geometry attachment");
            Shell = Zenlelin.PrismantlePreview.PrismantleShell.Attach(body);
            // CharacterModel's RendererInfo list is the authoritative render list.
            // Leg armor and shell mesh renderers are added here so they cast shadows.
            var characterModel = model.GetComponent<CharacterModel>();
            // baseRendererInfos is an array, so it is copied to a list, extended, and assigned
            // back at the end.
            var rendererInfos = characterModel.baseRendererInfos.ToList();
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Takes renderers whose names start with the leg-armor prefix, and every
                // MeshRenderer under Shell.
                if (renderer.name.StartsWith("PrismantleLegArmor ") || renderer.transform.IsChildOf(Shell.transform))
                    rendererInfos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            var targetGroup = model.GetComponent<HurtBoxGroup>();
            if (targetGroup)
            {
                var parent = Shell.transform.parent;
                // Placed on the entityPrecise layer and parented beside the shell under the
                // shell's parent.
                var auxiliary = new GameObject("PrismantleCarapaceHurtbox") { layer = LayerIndex.entityPrecise.intVal };
                auxiliary.transform.SetParent(parent, false);
                auxiliary.transform.localPosition = new Vector3(0f, -0.4f, 0f);
                // A box collider offset 0.4 below that parent's origin, sized 6.6 by 2.8 by 7.3 in
                // local units.
                auxiliary.AddComponent<BoxCollider>().size = new Vector3(6.6f, 2.8f, 7.3f);
                var hurtBox = auxiliary.AddComponent<HurtBox>();
                hurtBox.healthComponent = body.healthComponent;
                hurtBox.hurtBoxGroup = targetGroup;
                hurtBox.isBullseye = true;
                hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
                // The new index equals the old array length, which is exactly where the Concat
                // below places this hurtbox.
                hurtBox.indexInGroup = (short)targetGroup.hurtBoxes.Length;
                targetGroup.hurtBoxes = targetGroup.hurtBoxes.Concat(new[] { hurtBox }).ToArray();
                // This hurtbox becomes the group's main hurtbox and is marked as bullseye.
                targetGroup.mainHurtBox = hurtBox;
            }
        }
    }
    /// <summary>
    /// Execution order 10000 makes this FixedUpdate run after default-order components, so the
    /// zeroed movement overrides values those components set earlier in the same step.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class PrismantleMotorGate : MonoBehaviour
    {
        private CharacterBody body;
        private PrismantleCombatPresentation presentation;
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            presentation = GetComponent<PrismantleCombatPresentation>();
        }
        private void FixedUpdate()
        {
            // Only acts on the server, and only while the presentation reports movement as locked.
            if (!UnityEngine.Networking.NetworkServer.active || !presentation || !presentation.MovementLocked || !body.inputBank) return;
            body.inputBank.moveVector = Vector3.zero;
            if (body.characterMotor) body.characterMotor.moveDirection = Vector3.zero;
            // The first state machine running a PrismantleAttackState sets the aim. Facing turns
            // to the attack direction flattened onto the ground plane; a nearly vertical direction
            // leaves facing unchanged.
            foreach (var machine in body.GetComponents<EntityStateMachine>())
            {
                if (!(machine.state is PrismantleAttackState attack)) continue;
                body.inputBank.aimDirection = attack.Direction;
                Vector3 flat = Vector3.ProjectOnPlane(attack.Direction, Vector3.up);
                if (body.characterDirection && flat.sqrMagnitude > 0.001f) body.characterDirection.forward = flat.normalized;
                break;
            }
        }
    }
    /// <summary>
    /// Auto-destruction is disabled; FixedUpdate destroys the body once the death duration has
    /// elapsed.
    /// </summary>
    public sealed class PrismantleDeath : GenericCharacterDeath
    {
        private float duration = 2.5f; // Fallback only. Otherwise the death clip length plus entry time.
        public uint DeathSoundPlayingId { get; private set; }
        protected override bool shouldAutoDestroy => false;
        protected override void PlayDeathSound()
        {
            // No sound is started in batch mode, before the sound engine initializes, or without a
            // body; DeathSoundPlayingId then stays 0.
            if (!Application.isBatchMode && AkSoundEngine.IsInitialized() && characterBody)
                DeathSoundPlayingId = PointSoundManager.EmitSoundLocal("Play_scav_death", characterBody.corePosition);
        }
        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetComponent<PrismantleModel>();
            var assets = model && model.Shell ? model.Shell.GetComponent<PrismantleBeastAssets>() : null;
            // The duration is the clip length clamped to 0.1–15 plus 0.5 seconds. For example, a
            // 20 s clip gives 15.5 and a 0.05 s clip gives 0.6.
            if (assets && assets.Clips.TryGetValue(assets.Definition.motion.death, out var clip))
                duration = Mathf.Clamp(clip.Duration, 0.1f, 15f) + 0.5f;
            var gate = GetComponent<PrismantleCombatPresentation>();
            // Ending the attack and clearing the lock stops PrismantleMotorGate from overriding
            // movement during death.
            if (gate) { gate.EndAttack(); gate.SetMovementLock(false); }
            PlayAnimation("Body", "Death");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the server destroys the body.
            if (fixedAge >= duration && UnityEngine.Networking.NetworkServer.active) DestroyBodyAsapServer();
        }
    }
    [BepInPlugin(Guid, "Pantheon Boss Monsters - Zenlelin Mods", Version)]
    [BepInDependency("com.Zenlelin.Pantheon", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.director", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class PrismantlePlugin : BaseUnityPlugin
    {
        public const string Guid = "zenlelin.pantheon.bosses";
        public const string Version = "0.1.3";
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> EnableBossMonsters;
        internal static ConfigEntry<bool> EnablePrismantle;
        internal static ConfigEntry<bool> OnOathfall;
        internal static ConfigEntry<bool> OnThirdTier;
        internal static ConfigEntry<bool> ReducedEffects;
        internal static ConfigEntry<bool> ForceOnOathfall;
        /// <summary>
        /// Natural spawns need both the master switch and the Prismantle switch.
        /// </summary>
        internal static bool SpawnEnabled => EnableBossMonsters.Value && EnablePrismantle.Value;
        private void Awake()
        {
            // Log is set first so it is available to everything called afterward in this method.
            Log = Logger;
            BossDiagnosticPersistence.Install();
            // Both enable switches default to false, so natural encounters stay off until the
            // config enables them.
            EnableBossMonsters = Config.Bind("Boss Monsters", "Enabled", false, "Master switch for Pantheon boss monsters. Disabled by default. Host controls spawn selection; restart required.");
            EnablePrismantle = Config.Bind("Prismantle Behemoth", "Enabled", false, "Enable Prismantle encounters when Boss Monsters/Enabled is also true. Restart required.");
            OnOathfall = Config.Bind("Prismantle Behemoth", "Oathfall", true, "Allow Prismantle in Oathfall's boss pool. Does not enable the Oathfall stage itself.");
            ForceOnOathfall = Config.Bind("Prismantle Behemoth", "Force teleporter boss on Oathfall", false, "Host only: always select Prismantle for Oathfall's teleporter encounter. Requires both boss enable switches and Oathfall encounters enabled. Other stages retain normal selection. Keeps normal boss counts, scaling and rewards. Restart required.");
            OnThirdTier = Config.Bind("Prismantle Behemoth", "Third tier stages", true, "Allow Prismantle on stages whose tier is 3, including compatible custom stages.");
            ReducedEffects = Config.Bind("Presentation", "Reduced effects", false, "Reduce decorative particles while retaining attack warnings and crystal projectiles.");
            PrismantleContent.Build();
            PrismantleDirector.Install();
            // Work that needs loaded game content is deferred to RoR2Application.onLoad.
            RoR2Application.onLoad += OnLoaded;
            BossValidation.Attach(gameObject);
            BossPeerValidation.Attach(gameObject);
            BossEncounterValidation.Attach(gameObject);
            Logger.LogInfo("Pantheon boss module: Prismantle registered; natural encounters " + (SpawnEnabled ? "enabled" : "disabled"));
        }
        private void OnLoaded()
        {
            // Adds this plugin's GUID and version, joined by a semicolon, to the game's network
            // mod list.
            NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Append(Guid + ";" + Version);
            PrismantleMaterials.Preload();
            PrismantleCombatPresentation.Preload();
        }
        private void OnDestroy()
        {
            // Reverses the registrations made in Awake and OnLoaded.
            RoR2Application.onLoad -= OnLoaded;
            PrismantleDirector.Dispose();
            PrismantleCombatPresentation.ReleaseAssets();
            PrismantleBeastAssets.ReleaseNativeAssets();
        }
    }

    public sealed class PrismantleSkillDef : SkillDef
    {
        public bool requiresRushPath;
        /// <summary>
        /// Adds boss-specific conditions on top of the base readiness check: a live body with a
        /// ready model is always required.
        /// </summary>
        public override bool IsReady(GenericSkill slot)
        {
            if (!base.IsReady(slot)) return false;
            var body = slot.GetComponent<CharacterBody>();
            var model = body ? body.GetComponent<PrismantleModel>() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !model || !model.Ready) return false;
            // Skills without requiresRushPath need nothing more; rush skills also need a clear
            // path.
            if (!requiresRushPath) return true;
            var gate = body.GetComponent<PrismantleNavigationGate>();
            return gate && gate.Ready;
        }
    }

    public sealed class PrismantleNavigationGate : MonoBehaviour
    {
        private CharacterBody body;
        private float nextCheck;
        private bool ready;
        private void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// The path check is expensive, so its result is cached and recomputed at most every 0.2
        /// seconds of game time. The first read always computes, because nextCheck starts at 0.
        /// </summary>
        public bool Ready
        {
            get
            {
                if (Time.time >= nextCheck)
                {
                    nextCheck = Time.time + 0.2f;
                    if (!body) return false;
                    // The default direction is the aim direction, or the body's forward without an
                    // input bank. It is replaced by the vector to the AI's current enemy, using
                    // that enemy's core position when it has a body.
                    Vector3 direction = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                    var ai = body.master ? body.master.GetComponent<BaseAI>() : null;
                    if (ai && ai.currentEnemy.gameObject)
                    {
                        var enemy = ai.currentEnemy.gameObject.GetComponent<CharacterBody>();
                        direction = (enemy ? enemy.corePosition : ai.currentEnemy.gameObject.transform.position) - body.corePosition;
                    }
                    ready = ClearPath(body, direction);
                }
                return ready;
            }
        }
        internal static bool ClearPath(CharacterBody body, Vector3 direction)
        {
            // A capsule sweep checks one height and therefore permits Rush to
            // press under lintels or through vertical seams. Sample the hull
            // through its full height, require grounded overlap, and walk the
            // actual terrain across the full Rush travel distance.
            if (!body || !body.characterMotor || !body.characterMotor.isGrounded || !CombatGeometry.Finite(direction)) return false;
            // The direction is flattened to the ground plane. A vertical direction flattens to
            // zero, fails the 0.5 check and is rejected.
            direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.5f) return false;
            var collider = body.GetComponent<CapsuleCollider>();
            if (!collider || !collider.enabled) return false;
            var bounds = collider.bounds;
            // The radius is 90% of the smaller of the half-height and the largest horizontal
            // half-extent, with a floor of 0.25. For example, extents (1, 2, 1.5) give min(2, 1.5)
            // × 0.9 = 1.35.
            float radius = Mathf.Max(0.25f, Mathf.Min(bounds.extents.y, Mathf.Max(bounds.extents.x, bounds.extents.z)) * 0.9f);
            const float airingress = 0.08f;
            var low = new Vector3(bounds.center.x, bounds.min.y + radius + airingress, bounds.center.z);
            // The capsule spans the collider's height and is lifted 0.08 off the floor. If the
            // collider is too short, high collapses onto low.
            var high = new Vector3(bounds.center.x, Mathf.Max(low.y, bounds.max.y - radius), bounds.center.z);
            // A hull that already overlaps world geometry where it stands fails immediately.
            if (Physics.CheckCapsule(low, high, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            float maxSlope = Mathf.Clamp(body.characterMotor.Motor ? body.characterMotor.Motor.MaxStableSlopeAngle : 55f, 0f, 75f);
            // For example, the 55° fallback gives a minimum normal of about 0.574 and a tangent of
            // about 1.428.
            float minimumNormal = Mathf.Cos(maxSlope * Mathf.Deg2Rad), tan = Mathf.Tan(maxSlope * Mathf.Deg2Rad);
            float stepOffset = Mathf.Clamp(body.characterMotor.stepOffset, 0f, 0.6f);
            Vector3 start = body.footPosition + Vector3.up * 0.6f;
            // The body must stand on walkable world ground, found within 1.6 down from 0.6 above
            // the feet.
            if (!Physics.Raycast(start, Vector3.down, out var groundHit, 1.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || Vector3.Dot(groundHit.normal, Vector3.up) < minimumNormal) return false;
            // Clearance belongs to the actual projected hull.
            float hull = Mathf.Max(body.radius, radius);
            if (float.IsNaN(hull) || float.IsInfinity(hull) || hull > 16f) return false;
            // Scanning continues one hull width past the 18-unit rush length. For example, hull
            // 1.35 gives distance 19.35 and 39 scans; the last scan is clamped from 19.5 to 19.35.
            float distance = 18f + hull;
            const float scan = 0.5f;
            int scans = Mathf.CeilToInt(distance / scan);
            Vector3 previousBodyOffset = Vector3.zero;
            float previousY = groundHit.point.y;
            Vector3 ring = Vector3.Cross(Vector3.up, direction) * radius * 0.65f;
            for (int i = 1; i <= scans; i++)
            {
                float travel = Mathf.Min(distance, i * scan);
                // Allowed rise and drop per half-metre scan: slope, step height and slack.
                float rise = Mathf.Min(2f, scan * tan + stepOffset + 0.08f);
                float drop = Mathf.Min(1f, scan * tan + stepOffset + 0.08f);
                Vector3 horizontal = body.footPosition + direction * travel;
                RaycastHit centerHit;
                if (!Support(horizontal, previousY, rise, drop, minimumNormal, out centerHit)) return false;
                RaycastHit sideA, sideB;
                // Side probes sit 0.65 radius left and right of the centre line and may differ
                // from the centre hit by a tolerance scaled to that shorter span.
                float spanRise = Mathf.Min(2f, ring.magnitude * tan + stepOffset + 0.08f);
                if (!Support(horizontal + ring, centerHit.point.y, spanRise, spanRise, minimumNormal, out sideA) || !Support(horizontal - ring, centerHit.point.y, spanRise, spanRise, minimumNormal, out sideB)) return false;
                // The hull is displaced along the path and raised or lowered by the ground height
                // change from the starting hit.
                Vector3 bodyOffset = direction * travel + Vector3.up * (centerHit.point.y - groundHit.point.y);
                // Hull sweeps cover only the 18-unit travel; scans in the extra hull margin check
                // ground support only.
                if (travel <= 18f)
                {
                    Vector3 span = bodyOffset - previousBodyOffset;
                    // The sweep runs from the previous offset to the current one, with 0.04 extra
                    // length, so thin walls between samples are caught.
                    if (span.sqrMagnitude > 0.000001f && Physics.CapsuleCast(low + previousBodyOffset, high + previousBodyOffset, radius, span.normalized, out _, span.magnitude + 0.04f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
                    if (Physics.CheckCapsule(low + bodyOffset, high + bodyOffset, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
                    previousBodyOffset = bodyOffset;
                }
                previousY = centerHit.point.y;
            }
            return true;
        }
        // Cast down through world only, from above the previous support height,
        // and require a walkable surface normal.
        private static bool Support(Vector3 horizontal, float previousY, float rise, float drop, float minimumNormal, out RaycastHit hit)
        {
            // The ray starts rise above the previous height and travels rise + drop, so only
            // ground between previousY − drop and previousY + rise counts.
            Vector3 source = new Vector3(horizontal.x, previousY + rise, horizontal.z);
            float distance = rise + drop;
            return Physics.Raycast(source, Vector3.down, out hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Vector3.Dot(hit.normal, Vector3.up) >= minimumNormal;
        }
    }
}
