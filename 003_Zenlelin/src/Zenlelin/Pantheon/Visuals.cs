/*
 * Builds and runs the prefab-based visuals that LegacyNativeActionPresentation spawns, plus a
 * small tag component naming who and what produced each one. A visual is created through the
 * static Add under a parent transform, with a family name, radius, tint and reduced flag. In
 * Start, the family picks which game prefabs to attach through NativeVfx.Attach and where to place
 * them, often in rings scaled by the radius. Update pushes tint changes to every attached effect.
 * For a fixed set of sustained families, it also restarts effects whose particles have died out,
 * checking at most every 1.2 s.
 */
using RoR2;
using RoR2.Networking;
using UnityEngine;

namespace Zenlelin.Pantheon {

    // Stamped with one actor and one state/family after creation.
    public sealed class LegacyNativeConsumerIdentity : MonoBehaviour {
        /// <summary>
        /// Emit fills these with the body whose state fired, the state's full type name, and the
        /// family string.
        /// </summary>
        public CharacterBody Actor;
        public string SkillState;
        public string Family;
    }

    /// <summary>
    /// Holds the effect instances it attached in Start and keeps them tinted and, for looping
    /// families, running until its object is destroyed.
    /// </summary>
    public sealed class LegacyNativeVisual : MonoBehaviour {
        public string Family;
        /// <summary>
        /// Radius scales both prefab sizes and ring offsets. SlamIntensity is read only by the
        /// quake family.
        /// </summary>
        public float Radius = 1f, SlamIntensity = 1f;
        public Color Tint = Color.white;
        public bool Reduced;
        /// <summary>
        /// Collected list of prefab paths; several constants below are not in it.
        /// </summary>
        internal static readonly string[] Addresses = new[] { Slash, HeavySlash, Whirl, Metal, Dust, Stone, Slam, Sunder, Flame, CorruptGround, Blink, HolyPulse,
            Heal, Brew, NativeBarrier, Spark, Spear, Arrow, VoidHit, SparkTrail };
        internal const string Slash = "RoR2/Base/Merc/MercSwordSlash.prefab";
        internal const string HeavySlash = "RoR2/Base/Merc/MercSwordFinisherSlash.prefab";
        internal const string Whirl = "RoR2/Base/Merc/MercSwordSlashWhirlwind.prefab";
        internal const string Metal = "RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab";
        internal const string Dust = "RoR2/Base/Common/VFX/GenericLargeFootstepDust.prefab";
        internal const string Stone = "RoR2/Base/Common/VFX/StoneImpact.prefab";
        internal const string Slam = "RoR2/Base/Loader/LoaderGroundSlam.prefab";
        internal const string Earth = "RoR2/Base/Mage/MageEarthExplosion.prefab";
        internal const string Flame = "RoR2/Base/ElementalRings/FireTornadoGhost.prefab";
        internal const string Pool = "RoR2/Base/Croco/CrocoLeapAcidGhost.prefab";
        internal const string Blink = "RoR2/DLC1/VoidSurvivor/VoidBlinkVfxCorrupted.prefab";
        internal const string Holy = "RoR2/Base/TPHealingNova/TeleporterHealNovaPulse.prefab";
        internal const string Heal = "RoR2/Base/Fruit/FruitHealEffect.prefab";
        internal const string Brew = "RoR2/Base/Tonic/TonicBuffEffect.prefab";
        internal const string Bubble = "RoR2/Base/Engi/EngiBubbleShieldGhost.prefab";
        internal const string Shield = "RoR2/Base/Engi/BubbleShieldEndEffect.prefab";
        internal const string Spark = "RoR2/Base/Common/VFX/ShieldBreakEffect.prefab";
        internal const string Spear = "RoR2/Base/Mage/MageLightningboltGhost.prefab";
        internal const string Arrow = "RoR2/Junk/Huntress/ArrowGhost.prefab";
        internal const string VoidHit = "RoR2/Base/Nullifier/NullifierExplosion.prefab";
        internal const string CorruptGround = "RoR2/DLC1/VoidSurvivor/VoidSurvivorCorruptDiskGhost.prefab";
        internal const string NativeBarrier = "RoR2/Base/Engi/EngiBubbleShield.prefab";
        internal const string HolyPulse = "RoR2/Junk/TPHealNova/TPHealNovaEffect.prefab";
        internal const string Sunder = "RoR2/Base/BeetleGuard/BeetleGuardSunderPop.prefab";
        internal const string SparkTrail = "RoR2/Base/Mage/MageLightningBombGhost.prefab";
        /// <summary>
        /// Reset on every enable as well as in Awake, so it marks the latest activation.
        /// </summary>
        public float CreatedAt { get; private set; }
        /// <summary>
        /// Only attachments that came back valid are kept. Tinting and restarting act on these
        /// alone.
        /// </summary>
        readonly System.Collections.Generic.List<NativeVfxInstance> effects = new System.Collections.Generic.List<NativeVfxInstance>();
        /// <summary>
        /// nextRestart starts at zero so the first sustained check can run at once. previousTint
        /// holds the last tint pushed out. sustain is fixed once in Start.
        /// </summary>
        float nextRestart; Color previousTint; bool sustain;
        void Awake() { CreatedAt = Time.time; }
        /// <summary>
        /// On first enable the list is still empty because Start hasn't run. Re-enabling later
        /// restarts every kept effect.
        /// </summary>
        void OnEnable() { CreatedAt = Time.time; nextRestart = 0f; foreach (var effect in effects) if (effect) effect.Restart(); }
        /// <summary>
        /// Fields are assigned before Start runs, so Start sees them. Reduced is forced on whenever
        /// the shared setting is on, whatever the caller passes.
        /// </summary>
        internal static LegacyNativeVisual Add(Transform parent, string family, float radius, Color tint, bool reduced = false) {
            var go = new GameObject("PantheonNative-" + family);
            // Parenting without keeping world position puts the visual at the parent's origin, on
            // the parent's layer.
            go.transform.SetParent(parent, false); go.layer = parent.gameObject.layer;
            var visual = go.AddComponent<LegacyNativeVisual>();
            visual.Family = family; visual.Radius = radius; visual.Tint = tint; visual.Reduced = reduced || Plugin.ReducedEffects.Value;
            return visual;
        }
        NativeVfxInstance Add(string address, float scale, Vector3 offset = default, Quaternion rotation = default) {
            // An unspecified rotation arrives as the all-zero default quaternion, so it is
            // replaced with identity here.
            if (rotation.Equals(default(Quaternion))) rotation = Quaternion.identity;
            var effect = NativeVfx.Attach(transform, address, offset, rotation, scale, Tint, Reduced);
            if (effect) effects.Add(effect);
            return effect;
        }
        /// <summary>
        /// Every attachment is made here, so changing Family or Radius after the first frame has no
        /// visual effect.
        /// </summary>
        void Start() {
            previousTint = Tint;
            // Only these families are restarted in Update. All others play once.
            sustain = Family == "void-zone" || Family == "holy-zone" || Family == "sanctuary" || Family == "furnace" || Family == "brew"
                || Family == "standard" || Family == "javelin";
            switch (Family) {
                case "void-zone": {
                    // Corrupt patches are spaced evenly on a ring at 52% of the radius. With 4
                    // patches and Radius 4, they sit 2.08 out at 0°, 90°, 180° and 270°.
                    int count = Reduced ? 2 : 4;
                    for (int i = 0; i < count; i++) { float angle = i * Mathf.PI * 2f / count;
                        Add(CorruptGround, 2.5f, new Vector3(Mathf.Cos(angle) * Radius * .52f, .2f, Mathf.Sin(angle) * Radius * .52f)); }
                    Add(Blink, .85f, Vector3.up * .15f);
                    break;
                }
                case "holy-zone": {
                    // Pulse scale is Radius/30, so Radius 6 gives 0.2.
                    Add(HolyPulse, Radius / 30f);
                    int count = Reduced ? 3 : 6;
                    for (int i = 0; i < count; i++) { float angle = i * Mathf.PI * 2f / count;
                        Add(Heal, 1.15f, new Vector3(Mathf.Cos(angle) * Radius * .62f, .3f, Mathf.Sin(angle) * Radius * .62f)); }
                    break;
                }
                case "sanctuary":
                    Add(NativeBarrier, 1.6f, Vector3.up * 1.1f);
                    Add(Heal, .7f, Vector3.up * .8f);
                    break;
                case "void-slash":
                case "light-slash":
                    // Slash size is a quarter of the radius, clamped to 0.65–1.6. Radius 3 gives
                    // 0.75, and radius 8 gives 2, clamped to 1.6.
                    Add(Slash, Mathf.Clamp(Radius * .25f, .65f, 1.6f)).ConfigureTravellingSlash();
                    break;
                case "sword":
                    // The combination's 2.4 radius gives 0.6, which is raised to 0.65. Radius 2
                    // gives 0.5, which is also raised to 0.65.
                    Add(Slash, Mathf.Clamp(Radius * .25f, .65f, 1.6f));
                    break;
                case "heavy-sword":
                    // Radius 3 gives 0.66, raised to the 0.8 floor. Radius 4 gives 0.88.
                    Add(HeavySlash, Mathf.Clamp(Radius * .22f, .8f, 1.7f));
                    break;
                case "axe-circle":
                    // The rotation combines the inverse of this object's own rotation with a 90°
                    // turn about x. Radius 6 gives scale 1.5 and radius 5 gives 1.25.
                    Add(Whirl, Mathf.Clamp(Radius * .25f, .7f, 1.8f), Vector3.zero,
                        Quaternion.Inverse(transform.rotation) * Quaternion.Euler(90f, 0f, 0f));
                    break;
                case "spear":
                    Add(Spear, .65f);
                    Add(SparkTrail, .16f);
                    break;
                case "javelin": {
                    var shaft = Add(Arrow, .8f);
                    // The arrow's mesh renderers are switched off, so only its non-mesh parts
                    // remain next to the spark trail.
                    if (shaft) foreach (var r in shaft.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
                    Add(SparkTrail, .1f);
                    break;
                }
                case "shield":
                    Add(NativeBarrier, .65f);
                    Add(Spark, .4f);
                    break;
                case "chain":
                case "impact":
                    Add(Metal, .8f);
                    break;
                case "void-impact":
                    Add(VoidHit, .65f);
                    break;
                case "blink":
                    Add(Blink, 1f);
                    break;
                case "charge":
                case "roll":
                    // Roll gets bigger dust (0.8) than charge (0.5).
                    Add(Dust, Family == "roll" ? .8f : .5f);
                    break;
                case "quake": {
                    // Slam size is 45% of the radius, so Earthbreaker's radius 6 gives 2.7. Cracks
                    // then ring at 55% of the radius, 3.3 out.
                    var main = Add(Slam, Radius * .45f);
                    if (main) main.SetIntensity(SlamIntensity);
                    Add(Sunder, .85f); // ring around the slam
                    int cracks = Reduced ? 2 : 6;
                    for (int i = 0; i < cracks; i++) { float angle = i * Mathf.PI * 2f / cracks;
                        Add(Sunder, .55f, new Vector3(Mathf.Cos(angle) * Radius * .55f, 0f, Mathf.Sin(angle) * Radius * .55f)); }
                    break;
                }
                case "brew":
                    Add(Brew, .75f, Vector3.up * .8f);
                    Add(Heal, .65f, Vector3.up * .8f);
                    break;
                case "drink":
                    Add(Heal, .8f);
                    break;
                case "legion":
                case "standard":
                    // Radius is floored at 3, so the pulse is never below 0.1. Legion also gets a
                    // larger barrier than standard.
                    Add(HolyPulse, Mathf.Max(3f, Radius) / 30f);
                    Add(NativeBarrier, Family == "legion" ? 1.4f : .8f, Vector3.up * .8f);
                    break;
                case "furnace": {
                    int ring = Reduced ? 2 : 5;
                    for (int i = 0; i < ring; i++) { float angle = i * Mathf.PI * 2f / ring;
                        // Flames ring at 42% of the radius. Each is then squashed vertically to a
                        // quarter of its height, or a fifth when reduced.
                        var flare = Add(Flame, .55f, new Vector3(Mathf.Cos(angle) * Radius * .42f, 0f, Mathf.Sin(angle) * Radius * .42f));
                        if (flare) flare.transform.localScale = Vector3.Scale(flare.transform.localScale, new Vector3(1f, Reduced ? .2f : .25f, 1f)); }
                    break;
                }
            }
        }
        /// <summary>
        /// Tint is compared every frame. The restart check below only runs every 1.2 s.
        /// </summary>
        void Update() {
            // follows tint changes
            if (Tint != previousTint) { previousTint = Tint; foreach (var effect in effects) if (effect) effect.SetTint(Tint); }
            // restart a sustained loop only once its particles have died out
            if (!sustain || Time.time < nextRestart) return;
            nextRestart = Time.time + 1.2f;
            // Effects still showing particles are left alone, so a loop is only restarted after it
            // has fully died out.
            foreach (var effect in effects) if (effect && effect.AliveParticleCount == 0) effect.Restart();
        }
    }
}
