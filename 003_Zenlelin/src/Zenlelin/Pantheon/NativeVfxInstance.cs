/*
 * Manages one spawned effect instance: it clones its renderers' materials, retunes particle
 * systems, and drives tint, brightness, restarts, fade-out and self-destruction. Initialize must
 * run first, because it gathers the particle systems and renderers and applies the first tint. One
 * frame later, Start adopts any materials that appeared since, reapplies the last tint and starts
 * idle systems. Later calls reshape or stop the effect. Update destroys the object once its
 * deadline passes, and OnDestroy frees the cloned materials and lowers the shared live-instance
 * count.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Zenlelin.Pantheon
{
 public sealed class NativeVfxInstance : MonoBehaviour
 {
  /// <summary>
  /// Per-instance material copies created here; OnDestroy destroys each of them.
  /// </summary>
  readonly List<Material> ownedMaterials = new List<Material>();
  /// <summary>
  /// For each owned material, the original _TintColor and _Color values; every tint and fade is
  /// computed from these, so repeated tinting never compounds.
  /// </summary>
  readonly Dictionary<Material, Dictionary<string, Color>> baseColors = new Dictionary<Material, Dictionary<string, Color>>();
  float materialIntensity = 1f;
  ParticleSystem[] particles;
  Renderer[] renderers;
  Color lastTint;
  /// <summary>
  /// until stays 0 (no self-destruction) until OwnLifetime or StopAndFade sets it; fadeDuration
  /// stays 0 unless StopAndFade runs.
  /// </summary>
  float until, fadeDuration;
  /// <summary>
  /// counted ensures the live-instance counter drops only once, and only for instances that went
  /// through Initialize.
  /// </summary>
  bool counted, fieldWisps;

  public string Address { get; private set; }
  public bool Reduced { get; private set; }
  public int ParticleSystemCount => particles == null ? 0 : particles.Count(p => p && p.gameObject.activeInHierarchy && p.emission.enabled);
  public int RendererCount => renderers == null ? 0 : renderers.Count(r => r && r.enabled && r.gameObject.activeInHierarchy);
  public int AliveParticleCount => particles == null ? 0 : particles.Where(p => p).Sum(p => p.particleCount);
  public int PlayingParticleSystemCount => particles == null ? 0 : particles.Count(p => p && p.gameObject.activeInHierarchy && p.isPlaying);
  public float ParticleClock => particles == null ? 0 : particles.Where(p => p).Sum(p => p.time);
  /// <summary>
  /// Counts enabled renderers with at least one material whose _MainTex is set and is not the plain
  /// white texture.
  /// </summary>
  public int TexturedRendererCount => renderers == null ? 0 : renderers.Count(r => r && r.enabled && r.sharedMaterials.Any(m => m && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") && m.GetTexture("_MainTex") != Texture2D.whiteTexture));
  public int UnsafeComponentCount => GetComponentsInChildren<Component>(true).Count(c => c && !NativeVfx.IsSafe(c));

  internal void Initialize(string address, Color tint, bool reduced)
  {
   Address = address;
   Reduced = reduced;
   // Inactive children are included so they are tuned too, even if activated later.
   particles = GetComponentsInChildren<ParticleSystem>(true);
   renderers = GetComponentsInChildren<Renderer>(true);
   OwnRendererMaterials();
   foreach (ParticleSystem system in particles)
   {
    var main = system.main;
    main.playOnAwake = false;
    // Zero start delay and AlwaysSimulate make systems start and advance immediately, even off
    // screen.
    main.startDelayMultiplier = 0;
    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
    // Caps particle count at 48 when reduced and 192 otherwise, and never raises an existing lower
    // cap.
    main.maxParticles = Mathf.Min(main.maxParticles, reduced ? 48 : 192);
    var emission = system.emission;
    if (!reduced) continue;
    // Reduced mode keeps 35% of continuous emission.
    emission.rateOverTimeMultiplier *= 0.35f;
    emission.rateOverDistanceMultiplier *= 0.35f;
    var bursts = new ParticleSystem.Burst[emission.burstCount];
    emission.GetBursts(bursts);
    for (var index = 0; index < bursts.Length; index++)
    {
     var burst = bursts[index];
     // Bursts keep 40% with a floor of 1; a 10–20 burst becomes 4–8, and a 1–2 burst becomes 1–1.
     burst.count = new ParticleSystem.MinMaxCurve(Mathf.Max(1, burst.minCount * 0.4f), Mathf.Max(1, burst.maxCount * 0.4f));
     bursts[index] = burst;
    }
    emission.SetBursts(bursts);
   }
   // Also stores the tint, so Start can reapply it after the next frame.
   SetTint(tint);
   counted = true;
   NativeVfx.LiveInstances++;
  }

  /// <summary>
  /// Warm tints (red above 0.9, blue below 0.4) on a material whose name contains the swipe name
  /// get the full tint and a warm remap ramp instead of a blend.
  /// </summary>
  static bool WarmSlash(Material material, Color tint)
  {
   return tint.r > 0.9f
    && tint.b < 0.4f
    && material.name.IndexOf("MercSwipe", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>
  /// Clamped to 0–1; because whole colours are scaled, alpha dims too.
  /// </summary>
  public void SetIntensity(float intensity) { materialIntensity = Mathf.Clamp01(intensity); SetTint(lastTint); }

  public void SetTint(Color tint)
  {
   lastTint = tint;
   foreach (var material in baseColors)
   {
    if (!material.Key) continue;
    var warmRemap = WarmSlash(material.Key, tint);
    if (warmRemap && material.Key.HasProperty("_RemapTex")) material.Key.SetTexture("_RemapTex", NativeVfx.WarmRamp);
    foreach (var property in material.Value)
    {
     // Blends 52% toward the tint; base red (1,0,0) with tint blue (0,0,1) gives (0.48,0,0.52),
     // and the original alpha is kept.
     var color = warmRemap ? tint : Color.Lerp(property.Value, tint, 0.52f);
     color.a = property.Value.a;
     material.Key.SetColor(property.Key, color * materialIntensity);
    }
   }
  }

  void OwnRendererMaterials()
  {
   foreach (var renderer in renderers)
   {
    if (!renderer) continue;
    var materials = renderer.sharedMaterials;
    for (var i = 0; i < materials.Length; i++)
    {
     // Materials already in the owned list are skipped, so a second pass never clones a clone.
     if (!materials[i] || ownedMaterials.Contains(materials[i])) continue;
     materials[i] = new Material(materials[i]);
     ownedMaterials.Add(materials[i]);
     var values = new Dictionary<string, Color>();
     foreach (var property in new[] { "_TintColor", "_Color" })
      if (materials[i].HasProperty(property)) values[property] = materials[i].GetColor(property);
     baseColors[materials[i]] = values;
    }
    // The array is assigned back, because editing the returned copy alone does not change the
    // renderer.
    renderer.sharedMaterials = materials;
   }
  }

  IEnumerator Start()
  {
   // Waits one frame so components added or enabled after Initialize are picked up.
   yield return null;
   OwnRendererMaterials();
   SetTint(lastTint);
   foreach (var system in particles)
    if (system && system.gameObject.activeInHierarchy && !system.isPlaying && system.time == 0)
     system.Play(false);
  }

  /// <summary>
  /// Replays the effect from its start, clearing trails and scale curves and restarting each active
  /// particle system.
  /// </summary>
  public void Restart()
  {
   if (particles == null) return;
   foreach (var trail in GetComponentsInChildren<TrailRenderer>(true)) trail.Clear();
   foreach (var curve in GetComponentsInChildren<ObjectScaleCurve>(true)) curve.Reset();
   foreach (var system in particles)
   {
    if (!system || !system.gameObject.activeInHierarchy) continue;
    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    // Advances 0.005s with restart and a fixed time step, so each system begins from a freshly
    // reset state before Play.
    system.Simulate(0.005f, false, true, true);
    system.Play(false);
   }
  }

  /// <summary>
  /// Sets a self-destruct time at least 0.05s away; calling it again replaces the earlier deadline.
  /// </summary>
  public void OwnLifetime(float seconds) { until = Time.time + Mathf.Max(0.05f, seconds); }

  /// <summary>
  /// Throws for any other prefab address; otherwise it turns the effect upright, simulates in local
  /// space so particles travel with the object, and fades alpha over the last 10% of a 1.35s
  /// lifetime.
  /// </summary>
  public void ConfigureTravellingSlash()
  {
   if (Address != "RoR2/Base/Merc/MercSwordSlash.prefab")
    throw new InvalidOperationException("Travelling slash requires the inspected Merc swipe");
   transform.localRotation = Quaternion.Euler(-90, 0, 0);
   foreach (var system in particles)
   {
    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    var main = system.main;
    main.simulationSpace = ParticleSystemSimulationSpace.Local;
    main.startLifetime = 1.35f;
    var fade = system.colorOverLifetime;
    var gradient = new Gradient();
    gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
     new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 0.9f), new GradientAlphaKey(0, 1) });
    fade.enabled = true;
    fade.color = gradient;
   }
   Restart();
  }

  public void ConfigureFieldWisps(float worldRadius)
  {
   // A second call returns at once, since particles has already been reduced to the kept systems.
   if (fieldWisps) return;
   if (Address != "RoR2/Base/LunarSkillReplacements/LunarSecondaryGhost.prefab")
    throw new InvalidOperationException("Field wisp selection requires the inspected lunar source");
   fieldWisps = true;
   // Only looping systems are kept; others stop, lose emission, and drop out of particles, which
   // narrows every later count, restart and fade.
   var keep = particles.Where(p => p && p.main.loop).ToArray();
   foreach (var system in particles)
    if (system && !keep.Contains(system)) { system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); var emission = system.emission; emission.enabled = false; }
   foreach (var renderer in renderers)
    if (renderer) renderer.enabled = renderer is ParticleSystemRenderer p && p && keep.Contains(p.GetComponent<ParticleSystem>());
   particles = keep;
   // worldRadius 3 becomes 2.4, and 0.5 becomes 0.8.
   worldRadius = Mathf.Clamp(worldRadius, 0.8f, 2.4f);
   foreach (var system in particles)
   {
    // The largest absolute lossy-scale axis, floored at 0.01, converts world sizes into local
    // values under Hierarchy scaling; at scale 0.5 and radius 2.4, a Glow system starts at
    // 4.8–6.72 local size.
    var localScale = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(system.transform.lossyScale.x), Mathf.Max(Mathf.Abs(system.transform.lossyScale.y), Mathf.Abs(system.transform.lossyScale.z))));
    var main = system.main;
    main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f / localScale, 0.65f / localScale);
    var emphasis = system.name.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0;
    var sparks = system.name.IndexOf("Sparks", StringComparison.OrdinalIgnoreCase) >= 0;
    // Glow systems get 1–1.4× the radius, Sparks get 0.18–0.32×, and all others get 0.65–1.05×.
    var x = emphasis ? 1f : sparks ? 0.18f : 0.65f;
    var y = emphasis ? 1.4f : sparks ? 0.32f : 1.05f;
    main.startSize = new ParticleSystem.MinMaxCurve(worldRadius * x / localScale, worldRadius * y / localScale);
    main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.0f);
    var size = system.sizeOverLifetime;
    size.enabled = true; size.separateAxes = false;
    size.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(new Keyframe(0, 0.65f), new Keyframe(0.15f, 1), new Keyframe(1, 0.4f)));
    var shape = system.shape;
    shape.enabled = true;
    shape.shapeType = ParticleSystemShapeType.Sphere;
    shape.radiusThickness = 1;
    shape.radius = worldRadius / localScale;
    var emission = system.emission;
    // Ensures at least 6 particles per second (3 when reduced) without lowering a higher rate.
    emission.rateOverTimeMultiplier = Mathf.Max(emission.rateOverTimeMultiplier, Reduced ? 3 : 6);
   }
   Restart();
   // An immediate emit of 4 particles (2 when reduced) makes the field visible before rate
   // emission builds up.
   foreach (var system in particles) system.Emit(Reduced ? 2 : 4);
  }

  public void StopAndFade(float seconds)
  {
   fadeDuration = Mathf.Max(0.05f, seconds);
   until = Time.time + fadeDuration;
   // StopEmitting leaves live particles to finish while Update fades the material alpha.
   foreach (var system in particles) if (system) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
  }

  void Update()
  {
   if (fadeDuration > 0)
   {
    // Remaining time over duration; with a 2s fade and 0.5s elapsed, alpha is 0.75.
    var alpha = Mathf.Clamp01((until - Time.time) / fadeDuration);
    foreach (var material in baseColors)
     if (material.Key)
      foreach (var property in material.Value)
      {
       var color = WarmSlash(material.Key, lastTint) ? lastTint : Color.Lerp(property.Value, lastTint, 0.52f);
       color.a = property.Value.a * alpha;
       material.Key.SetColor(property.Key, color * materialIntensity);
      }
   }
   // Runs only after a deadline was set; destroying the object triggers OnDestroy cleanup.
   if (until > 0 && Time.time >= until) Destroy(gameObject);
  }

  void OnDestroy()
  {
   if (counted) { NativeVfx.LiveInstances--; counted = false; }
   foreach (var material in ownedMaterials) if (material) Destroy(material);
  }
 }
}
