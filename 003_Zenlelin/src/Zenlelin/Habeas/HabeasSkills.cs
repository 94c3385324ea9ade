/*
 * Builds the light skills' content and runs the skills. The content is a non-stacking sanctuary
 * buff whose armor and regeneration come from a stat hook, cloned jailer effects, and three
 * projectile prefabs (wave, spear, consecrated field) with generated ghost visuals. The
 * HabeasLightState subclasses each pick a kind and drive HabeasPose. At 18% of their
 * attack-speed-scaled duration they fire the matching projectile or grant the buff. Extra area
 * damage goes through LightContent.Area, which the wave's launch hit and the field's pulses both
 * use on the server; BuildBuff's stat hook stays subscribed until Dispose removes it.
 */
using EntityStates;
using Zenlelin.Pantheon;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Projectile = RoR2.Projectile;

namespace Zenlelin.Habeas;

internal sealed class RadiantDamageSource : MonoBehaviour;
/// <summary>
/// Tags the cloned jailer prefabs; Explosion is true only on the explosion clone.
/// </summary>
internal sealed class JailerVisualIdentity : MonoBehaviour { public bool Explosion; }
internal static class LightContent
{
    internal static BuffDef SanctuaryBuff;
    internal static GameObject Wave, Spear, Field, JailerGhost, JailerExplosion;
    internal const float SanctuaryDuration = 4, SanctuaryRegen = .04f, SanctuaryArmor = 60;
    internal static void BuildBuff()
    {
        SanctuaryBuff = ScriptableObject.CreateInstance<BuffDef>();
        SanctuaryBuff.name = "ZenlelinHabeasSanctuary"; SanctuaryBuff.buffColor = new Color(1, .85f, .4f); SanctuaryBuff.canStack = false; SanctuaryBuff.isDebuff = false; SanctuaryBuff.iconSprite = SkillIcons.Load("light-utility");
        ContentAddition.AddBuffDef(SanctuaryBuff);
        RecalculateStatsAPI.GetStatCoefficients += Stats;
    }
    internal static void Dispose() { RecalculateStatsAPI.GetStatCoefficients -= Stats; }
    /// <summary>
    /// Adds 60 armor and regeneration equal to 4% of max health, so a body with 500 health gains 20
    /// regen while the buff lasts.
    /// </summary>
    private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) { if (body.HasBuff(SanctuaryBuff)) { args.armorAdd += SanctuaryArmor; args.baseRegenAdd += body.maxHealth * SanctuaryRegen; } }
    internal static void GrantSanctuary(CharacterBody body)
    {
        // Only the server grants the buff, and dead bodies are skipped.
        if (!NetworkServer.active || !body.healthComponent.alive) return;
        // Clearing first means each grant starts from a full 4 seconds rather than keeping an
        // older, shorter timer.
        body.ClearTimedBuffs(SanctuaryBuff); body.AddTimedBuff(SanctuaryBuff, SanctuaryDuration);
    }
    internal static void BuildJailerVisuals()
    {
        JailerGhost = PrefabAPI.InstantiateClone(Content.Load<GameObject>("RoR2/DLC1/VoidJailer/VoidJailerDeathBombGhost.prefab"), "HabeasJailerSentenceGhost", false);
        JailerExplosion = PrefabAPI.InstantiateClone(Content.Load<GameObject>("RoR2/DLC1/VoidJailer/VoidJailerDeathBombExplosion.prefab"), "HabeasJailerSentenceExplosion", false);
        foreach (var root in new[] { JailerGhost, JailerExplosion })
        {
            // Each clone drops its EffectManagerHelper components, opts out of pooling and has its
            // screen shake disabled; only the explosion is registered as an effect.
            foreach (var helper in root.GetComponentsInChildren<EffectManagerHelper>(true)) Object.DestroyImmediate(helper);
            (root.GetComponent<VFXAttributes>() ?? root.AddComponent<VFXAttributes>()).DoNotPool = true;
            foreach (var emitter in root.GetComponentsInChildren<ShakeEmitter>(true)) emitter.enabled = false;
            root.AddComponent<JailerVisualIdentity>().Explosion = root == JailerExplosion;
        }
        ContentAddition.AddEffect(JailerExplosion);
    }
    internal static void BuildProjectiles()
    {
        Wave = PrefabAPI.InstantiateClone(Content.RiftProjectile, "ZenlelinHabeasRadiantWave", true);
        Wave.AddComponent<RadiantDamageSource>(); Wave.AddComponent<RadiantMeleeOnLaunch>();
        Wave.GetComponent<Projectile.ProjectileController>().ghostPrefab = Ghost(0, "HabeasRadiantWaveGhost");
        ContentAddition.AddProjectile(Wave);
        Spear = PrefabAPI.InstantiateClone(Content.RiftProjectile, "ZenlelinHabeasDawnSpear", true);
        Spear.AddComponent<RadiantDamageSource>();
        var spearMove = Spear.GetComponent<Projectile.ProjectileSimple>();
        // At 100 m/s for 0.4 seconds the spear covers about 40 meters before it expires.
        spearMove.desiredForwardSpeed = 100; spearMove.lifetime = .4f;
        var spearBeam = Spear.GetComponent<RiftWave>();
        spearBeam.HalfExtents = new Vector3(.22f, .22f, .45f); spearBeam.MaxTargets = 5;
        Spear.GetComponent<Projectile.ProjectileController>().ghostPrefab = Ghost(1, "HabeasDawnSpearGhost");
        ContentAddition.AddProjectile(Spear);
        Field = PrefabAPI.InstantiateClone(Content.SingularityProjectile, "ZenlelinHabeasConsecratedField", true);
        // The singularity behaviour is removed immediately from the clone, and ConsecratedField
        // supplies the field's timing and damage instead.
        Object.DestroyImmediate(Field.GetComponent<SingularityField>());
        Field.AddComponent<RadiantDamageSource>(); Field.AddComponent<ConsecratedField>();
        Field.GetComponent<Projectile.ProjectileController>().ghostPrefab = Ghost(2, "HabeasConsecratedFieldGhost");
        Field.GetComponent<Projectile.ProjectileController>().ghostPrefabAddress = null;
        ContentAddition.AddProjectile(Field);
    }
    private static GameObject Ghost(int kind, string name)
    {
        // A temporary object is cloned into a prefab and then destroyed, so only the prefab copy
        // remains; Kind selects the RadiantVisual look.
        var gameObject = new GameObject(name);
        gameObject.AddComponent<Projectile.ProjectileGhostController>();
        gameObject.AddComponent<RadiantVisual>().Kind = kind;
        var prefab = PrefabAPI.InstantiateClone(gameObject, name + "Prefab", false);
        Object.DestroyImmediate(gameObject); return prefab;
    }
    /// <summary>
    /// Server-side area hit that returns how many enemies it damaged; it returns 0 on clients,
    /// without an owner, or when the owner has no CharacterBody.
    /// </summary>
    internal static int Area(GameObject owner, GameObject inflictor, Vector3 center, float radius, float damage, float proc, bool crit, Vector3? forward = null)
    {
        if (!NetworkServer.active || !owner) return 0;
        var attacker = owner.GetComponent<CharacterBody>();
        if (!attacker) return 0;
        int count = 0; var damaged = new System.Collections.Generic.HashSet<HealthComponent>();
        // Queries precise hurtbox colliders, trigger colliders included.
        foreach (var collider in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            var box = collider.GetComponent<HurtBox>(); var body = box && box.healthComponent ? box.healthComponent.body : null;
            // The HashSet holds health components, so a body with several hurtboxes in range is
            // handled once. It is filled before the visibility and facing checks, so the other
            // hurtboxes of a skipped body are skipped too.
            if (Combat.Enemy(attacker.teamComponent.teamIndex, body) && damaged.Add(body.healthComponent) && Combat.Visible(center, body))
            {
                // When a forward direction is given, targets whose direction from the center has a
                // dot product below -0.15 with it (roughly more than 99 degrees off) are left out.
                if (forward.HasValue && Vector3.Dot((body.corePosition - center).normalized, forward.Value) < -.15f) continue;
                Combat.Hit(owner, inflictor, body, damage, proc, crit, body.corePosition); count++;
            }
        }
        return count;
    }
}
internal sealed class RadiantMeleeOnLaunch : MonoBehaviour
{
    /// <summary>
    /// On the server, the wave also strikes a 4.2 meter sphere around the owner's core for 2.4
    /// times the owner's damage, using the projectile's crit roll and facing, besides whatever the
    /// traveling wave hits.
    /// </summary>
    private void Start()
    {
        var projectile = GetComponent<Projectile.ProjectileController>();
        var damage = GetComponent<Projectile.ProjectileDamage>();
        if (NetworkServer.active && projectile.owner)
        {
            var body = projectile.owner.GetComponent<CharacterBody>();
            LightContent.Area(projectile.owner, gameObject, body.corePosition, 4.2f, body.damage * 2.4f, 1, damage.crit, transform.forward);
        }
    }
}
internal sealed class ConsecratedField : MonoBehaviour
{
    /// <summary>
    /// Static tallies shared by every field: pulses run, enemies hit, and the age of the last field
    /// destroyed on the server.
    /// </summary>
    internal static int Pulses, Hits;
    internal static float LastLifetime;
    private float age; private int ticks;
    private Projectile.ProjectileController projectile;
    private Projectile.ProjectileDamage damage;
    private void Awake() { projectile = GetComponent<Projectile.ProjectileController>(); damage = GetComponent<Projectile.ProjectileDamage>(); }
    private void FixedUpdate()
    {
        if (!NetworkServer.active) return;
        age += Time.fixedDeltaTime;
        if (age >= 5) { NetworkServer.Destroy(gameObject); return; }
        // Pulses fire when age reaches 0, 0.5, and so on up to 4.5 seconds, which gives ten pulses
        // before removal at 5 seconds. Each pulse hits a 10 meter radius for half the projectile
        // damage, so a field fired at 3 times damage deals 1.5 times per pulse.
        if (projectile.owner && ticks < 10 && age >= ticks * .5f)
        { ticks++; Pulses++; Hits += LightContent.Area(projectile.owner, gameObject, transform.position, 10, damage.damage * .5f, .2f, damage.crit); }
    }
    private void OnDestroy() { if (NetworkServer.active) LastLifetime = age; }
}
internal sealed class SanctuaryVisualController : MonoBehaviour
{
    private CharacterBody body;
    private GameObject glow;
    private void Awake() => body = GetComponent<CharacterBody>();
    private void LateUpdate()
    {
        // The glow is a separate, unparented object that follows the feet only while a living body
        // has the buff, and it is destroyed once either stops.
        bool active = body && body.healthComponent && body.healthComponent.alive && body.HasBuff(LightContent.SanctuaryBuff);
        if (active && !glow) { glow = new GameObject("HabeasSanctuaryGlow"); glow.AddComponent<RadiantVisual>().Kind = 3; }
        if (active && glow) glow.transform.position = body.footPosition + Vector3.up * .12f;
        else if (glow) { Object.Destroy(glow); glow = null; }
    }
    /// <summary>
    /// Destroyed here too because the glow is not a child and would otherwise outlive the body.
    /// </summary>
    private void OnDestroy() { if (glow) Object.Destroy(glow); }
}
internal sealed class RadiantVisual : MonoBehaviour
{
    public int Kind;
    private Material material;
    private void Start()
    {
        // Kinds 0 to 2 match the Ghost calls; any other value, such as the 3 that
        // SanctuaryVisualController uses, shows the sanctuary look.
        string icon = Kind == 0 ? "light-slash" : Kind == 1 ? "spear" : Kind == 2 ? "holy-zone" : "sanctuary";
        LegacyNativeVisual.Add(transform, icon, Kind == 2 ? 10 : Kind == 0 ? 4.4f : 1.0f, new Color(1, .84f, .48f), false);
        if (Kind == 2)
        {
            material = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader"));
            material.SetColor("_Color", new Color(.22f, .18f, .06f)); material.SetFloat("_Cull", 0);
            var line = new GameObject("HabeasConsecratedBoundary").AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false); line.sharedMaterial = material; line.useWorldSpace = false;
            line.positionCount = 65; line.startWidth = line.endWidth = .025f; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // 65 points over 64 segments put the last point on the first, closing a ring of radius
            // 10 that matches ConsecratedField's damage radius.
            for (int i = 0; i < 65; i++) { float angle = i * Mathf.PI * 2 / 64; line.SetPosition(i, new Vector3(Mathf.Cos(angle) * 10, .035f, Mathf.Sin(angle) * 10)); }
        }
    }
    /// <summary>
    /// The boundary material is created for each instance, so each instance destroys its own.
    /// </summary>
    private void OnDestroy() { if (material) Object.Destroy(material); }
}
public abstract class HabeasLightState : HabeasSkillState
{
    private float duration;
    private bool fired;
    protected abstract int Kind { get; }
    protected abstract float BaseDuration { get; }
    public override void OnEnter()
    {
        base.OnEnter();
        // Attack speed shortens the state: 0.67 seconds at 1.5 attack speed becomes about 0.447.
        duration = BaseDuration / Mathf.Max(.01f, attackSpeedStat);
        StartAimMode(duration + .2f);
        var pose = GetModelTransform().GetComponent<HabeasPose>();
        if (Kind == 0)
        {
            // The per-body counter alternates swings: starting from 0 it yields 2, 1, 2 and so on,
            // and the same number picks the pose's sword clip.
            var identity = GetComponent<HabeasIdentity>(); int swing = (++identity.Swing % 2) + 1;
            PlayMercenarySwing("GroundLight" + swing, duration); pose?.BeginSword(duration, swing);
            if (GetModelAnimator()) GetModelAnimator().SetBool("Sword.active", true);
        }
        else pose?.BeginLight(Kind, duration);
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The payload fires once, on the first fixed update at or past 18% of the duration.
        if (!fired && fixedAge >= duration * .18f) { fired = true; Release(); }
        if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
    }
    private void Release()
    {
        if (Kind == 2)
        {
            FeedbackAudio.Play(gameObject, "Play_item_proc_personal_shield_recharge", .12f, "cast");
            // Sanctuary returns before the authority check; GrantSanctuary acts only on the
            // server.
            LightContent.GrantSanctuary(characterBody); return;
        }
        FeedbackAudio.Play(gameObject, Kind == 0 ? "Play_merc_sword_swing" : Kind == 1 ? "Play_mage_m2_iceSpear_shoot" : "Play_mage_R_lightningBlast", .12f, "cast");
        // Sound plays on every instance, but only the authority fires projectiles.
        if (!isAuthority) return;
        var aim = GetAimRay();
        if (Kind == 0)
            ProjectileManager.instance.FireProjectile(LightContent.Wave, aim.origin, Util.QuaternionSafeLookRotation(aim.direction), gameObject, damageStat * 1.8f, 0, RollCrit());
        else if (Kind == 1)
            ProjectileManager.instance.FireProjectile(LightContent.Spear, aim.origin, Util.QuaternionSafeLookRotation(aim.direction), gameObject, damageStat * 6, 0, RollCrit());
        else
        {
            var target = Combat.Target(characterBody, aim, 45);
            // The field centers on a target's feet if Combat.Target finds one, otherwise on world
            // geometry hit within 40 meters, otherwise 20 meters along the aim.
            Vector3 center = target ? target.footPosition : Physics.Raycast(aim, out var hit, 40, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : aim.GetPoint(20);
            // A 25 meter downward ray from 3 meters above snaps the center to the ground when it
            // hits; the field then spawns 0.4 meters above that point.
            if (Physics.Raycast(center + Vector3.up * 3, Vector3.down, out hit, 25, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) center = hit.point;
            ProjectileManager.instance.FireProjectile(LightContent.Field, center + Vector3.up * .4f, Quaternion.identity, gameObject, damageStat * 3, 0, RollCrit());
        }
    }
    public override void OnExit()
    {
        // The kind passed back mirrors OnEnter: 0 for the sword, Kind plus 4 otherwise.
        GetModelTransform().GetComponent<HabeasPose>()?.EndAction(Kind == 0 ? 0 : Kind + 4);
        if (Kind == 0 && GetModelAnimator()) GetModelAnimator().SetBool("Sword.active", false);
        base.OnExit();
    }
    /// <summary>
    /// Sanctuary uses PrioritySkill as its minimum instead of Skill.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => Kind == 2 ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
}
public sealed class RadiantSeverance : HabeasLightState { protected override int Kind => 0; protected override float BaseDuration => .67f; }
public sealed class LanceOfDawn : HabeasLightState { protected override int Kind => 1; protected override float BaseDuration => .6f; }
public sealed class Sanctuary : HabeasLightState { protected override int Kind => 2; protected override float BaseDuration => .5f; }
public sealed class ConsecratedVerdict : HabeasLightState { protected override int Kind => 3; protected override float BaseDuration => .7f; }
