/*
 * Validates the Habeas character's skinning and its sword rift projectiles inside a running game,
 * reporting each result through Check and writing dumps, images and a JSON report under the
 * BepInEx root path. CaptureHabeasRefinement exports mesh and skin data for the current pose,
 * measures rigid binding and edge stretch, then renders the body with a temporary camera and
 * light. HabeasRiftFlightChecks is a coroutine that fires four projectile variants and samples
 * each flight at fixed ages, handing the live ghost to CheckCrescentOrientation and
 * CaptureCrescentDetail. Every global setting and renderer state the captures change is saved
 * first and put back in a finally block.
 */
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using EntityStates.VoidJailer.Weapon;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using HG;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using RoR2;
using RoR2.Projectile;
using RoR2.Orbs;
using Zenlelin.Habeas;
namespace Zenlelin.Pantheon;

internal sealed partial class Validation : MonoBehaviour
{
/// <summary>
/// Assumes the owner has a model transform carrying HabeasModelIdentity with a skinned renderer.
/// The owner is used as is: every lookup here is dereferenced without a null check.
/// </summary>
private void CaptureHabeasRefinement(CharacterBody owner, string label, bool scene)
{
    var model = owner.modelLocator.modelTransform.GetComponent<HabeasModelIdentity>();
    var body = model.Renderer;
    var modelAnimator = model.GetComponent<CharacterModel>();
    modelAnimator.visibility = (VisibilityLevel)5;
    // The refresh call is skipped when refreshCaptureMaterials is null.
    refreshCaptureMaterials?.Invoke(modelAnimator, null);

    CaptureRetarget(model.gameObject, "habeas", label);
    var baked = new Mesh();
    // BakeMesh writes the current posed vertices in the renderer's local space. The baked mesh is
    // a temporary that is destroyed in the finally block at the end.
    body.BakeMesh(baked);
    // skinned, rest and weights are indexed by the same vertex number, which the per-vertex
    // comparisons below rely on.
    var skinned = baked.vertices;
    var rest = body.sharedMesh.vertices;
    var weights = body.sharedMesh.boneWeights;
    var bones = body.bones;
    var bindposes = body.sharedMesh.bindposes;
    // A path prefix: each dump appends its own suffix, for example "pantheon-idle" becomes
    // "pantheon-idle.skin".
    var output = Path.Combine(Paths.BepInExRootPath, "pantheon-" + label);

    WriteModelMesh(output + ".rest.mesh", body.sharedMesh);
    WriteModelMesh(output + ".posed.mesh", baked);
    using (var writer = new BinaryWriter(File.Create(output + ".skin")))
    {
        // Layout is the bone count followed by 16 floats per bone.
        writer.Write(bones.Length);
        for (var row = 0; row < bones.Length; row++)
        {
            // Carries a rest-pose vertex into the renderer's local posed space. The bindpose takes
            // it to bone space, the bone's localToWorld takes it to world space, and worldToLocal
            // brings it back: the same frame BakeMesh uses.
            var matrix = body.transform.worldToLocalMatrix * bones[row].localToWorldMatrix *
                         bindposes[row];
            for (var column = 0; column < 4; column++)
            {
                for (var inner = 0; inner < 4; inner++)
                {
                    // Unity's Matrix4x4 indexer takes the row first, so the 16 values come out row
                    // by row.
                    writer.Write(matrix[column, inner]);
                }
            }
        }
    }

    using (var writer = new BinaryWriter(File.Create(output + ".used.weights")))
    {
        // Four-byte header, then the vertex count. Each record is four int indices followed by
        // four float weights, 32 bytes per vertex.
        writer.Write(new byte[] { (byte)'H', (byte)'W', (byte)'0', (byte)'1' });
        writer.Write(weights.Length);
        foreach (var vertex in weights)
        {
            writer.Write(vertex.boneIndex0);
            writer.Write(vertex.boneIndex1);
            writer.Write(vertex.boneIndex2);
            writer.Write(vertex.boneIndex3);
            writer.Write(vertex.weight0);
            writer.Write(vertex.weight1);
            writer.Write(vertex.weight2);
            writer.Write(vertex.weight3);
        }
    }

    // One name per line in bone-index order, so line N names the bone that index N refers to in
    // the .skin and .used.weights files.
    File.WriteAllText(output + ".bones.txt", string.Join(
        "\n", bones.Select(bone => bone.name)));

    // Vertices fully weighted to the right hand must follow that bone rigidly in the baked pose.
    var swordVertices = 0;
    var worstError = 0f;
    for (var vertex = 0; vertex < weights.Length; vertex++)
    {
        var weight = weights[vertex];
        // Only slot 0 is examined. A vertex whose full hand.r weight sits in another slot is not
        // counted.
        if (weight.weight0 > .999f && bones[weight.boneIndex0].name == "hand.r")
        {
            swordVertices++;
            // For a vertex carried entirely by one bone, linear blend skinning reduces to this
            // single matrix. Its distance from the baked position is therefore pure skinning
            // error.
            var matrix = body.transform.worldToLocalMatrix *
                         bones[weight.boneIndex0].localToWorldMatrix *
                         bindposes[weight.boneIndex0];
            worstError = Mathf.Max(worstError, Vector3.Distance(
                skinned[vertex], matrix.MultiplyPoint3x4(rest[vertex])));
        }
    }

    // Passes only with more than 10 such vertices and a worst deviation under 0.005, reported as
    // metres.
    Check(swordVertices > 10 && worstError < .005f,
        "Habeas: sword and gripping hand remain rigidly bound in " + label +
        " (vertices=" + swordVertices + ", error=" + worstError.ToString("F5") + "m)");

    // Holds every edge already measured, so an edge shared by two triangles is counted once.
    var edges = new HashSet<long>();
    var stretched = 0;
    var triangles = body.sharedMesh.triangles;
    for (var face = 0; face < triangles.Length; face += 3)
    {
        for (var side = 0; side < 3; side++)
        {
            var a = triangles[face + side];
            var b = triangles[face + (side + 1) % 3];
            // Packs the smaller index into the high 32 bits and the larger into the low bits. Edge
            // 7–3 and edge 3–7 both become (3<<32)|7. The uint cast stops the low half from
            // sign-extending over the high half.
            var key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
            if (!edges.Add(key))
            {
                continue;
            }

            var before = Vector3.Distance(rest[a], rest[b]);
            var after = Vector3.Distance(skinned[a], skinned[b]);
            // Both conditions are required. A rest length of 0.06 posed at 0.13 counts as
            // stretched. A rest length of 0.2 posed at 0.3 does not, because it is not doubled.
            if (after > .1f && after > before * 2f)
            {
                stretched++;
            }
        }
    }

    Check(stretched == 0,
        "Habeas: no severe skin stretch in " + label + " (edges=" + stretched + ")");

    // Outside a scene capture, every other enabled renderer and light is hidden so only the body
    // is captured.
    var others = scene
        ? Array.Empty<Renderer>()
        : UnityEngine.Object.FindObjectsOfType<Renderer>()
            .Where(r => r.enabled && r != body).ToArray();
    // Only lights that are currently enabled are collected, so the finally block re-enables
    // exactly those.
    var preview = scene
        ? Array.Empty<Light>()
        : UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.enabled).ToArray();
    var cameraObject = new GameObject("HabeasRefinementCamera");
    var camera = cameraObject.AddComponent<Camera>();
    var lightObject = new GameObject("HabeasRefinementLight");
    var light = lightObject.AddComponent<Light>();
    light.type = LightType.Directional;
    light.intensity = 1.5f;
    lightObject.transform.rotation = Quaternion.Euler(45f, -35f, 0f);
    // The 24-bit depth buffer is needed for the 3D render. The readback texture matches the
    // 1200×1000 target so ReadPixels can copy the full frame.
    var target = new RenderTexture(1200, 1000, 24);
    var image = new Texture2D(1200, 1000, TextureFormat.RGB24, false);
    // The active render texture and the body's two flags are saved so the finally block can
    // restore them.
    var active = RenderTexture.active;
    var wasEnabled = body.enabled;
    var wasForceOff = body.forceRenderingOff;
    try
    {
        foreach (var other in others)
        {
            other.enabled = false;
        }

        foreach (var other in preview)
        {
            other.enabled = false;
        }

        body.enabled = true;
        body.forceRenderingOff = false;
        // In a scene capture the camera aims 5 units ahead of and 2 above the feet. Otherwise it
        // aims at the baked bounds centre, converted from renderer-local to world space.
        var focus = scene
            ? owner.footPosition + Vector3.forward * 5f + Vector3.up * 2f
            : body.transform.TransformPoint(baked.bounds.center);
        camera.renderingPath = RenderingPath.DeferredShading;
        camera.orthographic = false;
        // The camera stays perspective. orthographicSize only serves as the half-height fed into
        // the field-of-view formula below. For a body it is 0.53 of the bounds diagonal, with a
        // floor of 1.8.
        camera.orthographicSize = scene
            ? 14f
            : Mathf.Max(1.8f, baked.bounds.size.magnitude * .53f);
        camera.transform.position = focus + (scene
            ? new Vector3(20f, 10f, -24f)
            : owner.transform.forward * 8f + owner.transform.right * 3f + Vector3.up * 1.3f);
        camera.transform.LookAt(focus);
        // 114.59156 is 2·180/π, so fov = 2·atan(halfHeight / distance) in degrees, framing that
        // half-height at the focus. For the scene, the distance is √(20²+10²+24²) ≈ 32.8.
        // atan(14/32.8) ≈ 0.403 rad, giving fov ≈ 46.2°.
        camera.fieldOfView = 114.59156f * Mathf.Atan(camera.orthographicSize /
            Vector3.Distance(camera.transform.position, focus));
        camera.nearClipPlane = .1f;
        camera.farClipPlane = 120f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(.055f, .065f, .09f);
        camera.targetTexture = target;
        // A scene capture also requires a native Reaver visual to be live and visible before
        // rendering.
        if (scene)
        {
            GameObject gameplayVisual = null;
            var native = false;
            // Labels ending in "charge" search for the body's own SingularityField projectile.
            // That visual counts as native only if its ghost came from
            // PolishedEffects.ReaverGhost.
            if (label.EndsWith("charge", StringComparison.Ordinal))
            {
                var field = UnityEngine.Object.FindObjectsOfType<SingularityField>()
                    .FirstOrDefault(f => f.GetComponent<ProjectileController>().owner == owner.gameObject);
                var controller = field ? field.GetComponent<ProjectileController>() : null;
                if (controller && controller.ghost)
                {
                    gameplayVisual = controller.ghost.gameObject;
                    native = controller.ghostPrefab == PolishedEffects.ReaverGhost;
                }
            }
            else
            {
                // Other labels take the first active implosion visual. It counts as native only
                // with a DoNotPool VFXAttributes, no explosion or damage component, and every
                // shake emitter, inactive children included, disabled.
                var implosion = UnityEngine.Object.FindObjectsOfType<ReaverImplosionVisualIdentity>()
                    .FirstOrDefault(effect => effect.gameObject.activeInHierarchy);
                if (implosion)
                {
                    gameplayVisual = implosion.gameObject;
                    var attributes = gameplayVisual.GetComponent<VFXAttributes>();
                    native = attributes && attributes.DoNotPool &&
                             !gameplayVisual.GetComponent<ProjectileExplosion>() &&
                             !gameplayVisual.GetComponent<ProjectileDamage>() &&
                             gameplayVisual.GetComponentsInChildren<ShakeEmitter>(true).All(s => !s.enabled);
                }
            }

            // Counts only active child renderers that are enabled and not forced off. A missing
            // visual yields 0, which fails the check.
            var activeRenderers = gameplayVisual
                ? gameplayVisual.GetComponentsInChildren<Renderer>().Count(r => r.enabled && !r.forceRenderingOff)
                : 0;
            Check(native && activeRenderers > 0,
                "Habeas: actual native Reaver visual rendered for " + label +
                " (instance=" + (gameplayVisual ? gameplayVisual.name : "none") +
                ", enabled renderers=" + activeRenderers + ")");
        }

        camera.Render();
        // ReadPixels copies from RenderTexture.active, so the target must be made active between
        // rendering and reading.
        RenderTexture.active = target;
        image.ReadPixels(new Rect(0, 0, 1200, 1000), 0, 0);
        image.Apply();
        File.WriteAllBytes(output + ".png", image.EncodeToPNG());
    }
    finally
    {
        foreach (var other in others)
        {
            // The Unity null test skips renderers or lights destroyed during the capture.
            if (other)
            {
                other.enabled = true;
            }
        }

        foreach (var other in preview)
        {
            if (other)
            {
                other.enabled = true;
            }
        }

        body.enabled = wasEnabled;
        body.forceRenderingOff = wasForceOff;
        RenderTexture.active = active;
        // Every temporary created above is destroyed here, whether the capture succeeded or threw.
        UnityEngine.Object.Destroy(cameraObject);
        UnityEngine.Object.Destroy(lightObject);
        UnityEngine.Object.Destroy(target);
        UnityEngine.Object.Destroy(image);
        UnityEngine.Object.Destroy(baked);
    }
}

// Fires both sword projectiles, level and pitched with reduced effects, samples each live flight at
// fixed ages and writes the samples to a report.
private IEnumerator HabeasRiftFlightChecks(Vector3 origin)
{
    // Collects every sample taken; the finally block writes it to the JSON report.
    var rows = new List<RiftFlightSample>();
    var master = Spawn(Habeas.Content.Body, origin, TeamIndex.Player);
    var owner = master.GetBody();
    // Keeps the test body alive through the whole run.
    owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
    yield return new WaitForSeconds(1f);
    Freeze(owner);
    owner.inputBank.aimDirection = Vector3.forward;
    owner.characterDirection.forward = Vector3.forward;
    // The Void Jailer death bomb serves as the reference for the flight audio the orb projectile
    // must match.
    var nativeRift = Habeas.Content.Load<GameObject>("RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab")
        .GetComponent<ProjectileController>();
    // Requires the native projectile to have a flight sound and the orb projectile to share
    // exactly that value.
    Check(Habeas.Content.FlightSound(nativeRift) && Habeas.Content.FlightSound(
        Habeas.Content.OrbProjectile.GetComponent<ProjectileController>()) ==
            Habeas.Content.FlightSound(nativeRift), "Habeas rift audio: M2 and native Jailer retain their original flight audio");
    Check(new[] {
        Habeas.Content.RiftProjectile, Habeas.LightContent.Wave, Habeas.LightContent.Spear
    }.All(p => !Habeas.Content.FlightSound(p.GetComponent<ProjectileController>())),
          "Habeas rift audio: straight sword projectiles do not inherit Jailer death/bodyfall loop");
    var previousReduced = Plugin.ReducedEffects.Value;
    var previousScale = Time.timeScale;
    var previousRate = Time.captureFramerate;
    Time.timeScale = 1f;
    // With captureFramerate at 60, Time.time advances 1/60 s per frame whatever the real frame
    // time, so sample ages step in about 16.7 ms. The launch deadline below uses
    // realtimeSinceStartup, so it stays a real 30 seconds.
    Time.captureFramerate = 60;
    try
    {
        // Variant 0 is void level, 1 light level, 2 void pitched with reduced effects, 3 light
        // pitched with reduced effects. (0, 0.5, 0.866) is a unit vector 30° above forward.
        for (var variant = 0; variant < 4; variant++)
        {
            var void0 = variant % 2 == 0;
            Plugin.ReducedEffects.Value = variant >= 2;
            owner.inputBank.aimDirection = variant >= 2
                ? new Vector3(0f, .5f, .86602539f)
                : Vector3.forward;
            var label = (void0 ? "void" : "light") + (variant >= 2 ? "-pitched-reduced" : "");

            // Instance IDs of projectiles already present are recorded, so only a newly spawned
            // one can be accepted.
            var before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                .Select(p => p.GetInstanceID()));
            // First throws if the body has no state machine named "Weapon".
            var machine = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            EntityStates.EntityState state = void0
                ? new Habeas.CosmicSlash()
                : new Habeas.RadiantSeverance();
            machine.SetNextState(state);
            ProjectileController projectile = null;
            var deadline = Time.realtimeSinceStartup + 30f;
            // Polls once per frame until an owned projectile with a RiftWave appears or 30 real
            // seconds pass.
            while (!projectile && Time.realtimeSinceStartup < deadline)
            {
                projectile = UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                    .FirstOrDefault(p => p.owner == owner.gameObject &&
                                        p.GetComponent<RiftWave>() &&
                                        !before.Contains(p.GetInstanceID()));
                yield return null;
            }

            Check(projectile, "Habeas rift flight: " + label +
                              " actual M1 launches an owner-linked projectile");
            if (!projectile)
            {
                continue;
            }

            Check(!Habeas.Content.FlightSound(projectile) && string.IsNullOrEmpty(projectile.startSound),
                "Habeas rift audio: " + label + " live projectile has no inherited launch or flight cue");
            // born is taken on the first frame the projectile is seen, so ages count from
            // discovery rather than from spawn.
            var born = Time.time;
            var launched = projectile.transform.position;
            GameObject ghost = null;
            // Each age waits until it is reached or the projectile is gone. The image name uses
            // milliseconds, so 0.06 becomes "-60.png" and 1.05 becomes "-1050.png".
            foreach (var age in new[] { .06f, .25f, .6f, 1.05f })
            {
                while (projectile && Time.time - born < age)
                {
                    yield return null;
                }

                Check(projectile && projectile.ghost, "Habeas rift flight: " + label +
                                                     " projectile/ghost exists at " + age + "s");
                // Once the projectile or its ghost is gone, the remaining ages for this variant
                // are skipped.
                if (!projectile || !projectile.ghost)
                {
                    break;
                }

                ghost = projectile.ghost.gameObject;
                // Includes inactive particle systems, so particleCount is summed over every system
                // under the ghost.
                var flamePuffs = ghost.GetComponentsInChildren<ParticleSystem>(true);
                var flowSample = new RiftFlightSample {
                    variant = label,
                    age = Time.time - born,
                    distance = Vector3.Distance(launched, projectile.transform.position),
                    ghostDistance = Vector3.Distance(ghost.transform.position, projectile.transform.position),
                    aliveParticles = flamePuffs.Sum(p => p.particleCount),
                    file = "pantheon-rift-" + label + "-" + Mathf.RoundToInt(age * 1000) + ".png"
                };
                var visiblePixels = CaptureRiftFlight(owner, ghost, flowSample.file);
                flowSample.visiblePixels = visiblePixels;
                rows.Add(flowSample);
                // Passes with at least one live particle, at least 12 visible pixels from the
                // flight capture, and the ghost within 2 of the projectile.
                Check(flowSample.aliveParticles > 0 && visiblePixels >= 12 &&
                      flowSample.ghostDistance < 2f, "Habeas rift flight: " + label +
                                            " visible and attached at " + flowSample.age.ToString("F2") +
                                            "s / " + flowSample.distance.ToString("F1") + "m (particles=" +
                                            flowSample.aliveParticles + ", pixels=" + visiblePixels + ")");
                Check(flamePuffs.All(p => p.main.simulationSpace == ParticleSystemSimulationSpace.Local),
                      "Habeas rift flight: " + label + " particles travel in ghost-local space");
                CheckCrescentOrientation(projectile, ghost, label);
                // Exact float comparison is sound here because age is the same array literal.
                // Detail shots are taken only at the first sample.
                if (age == .06f)
                {
                    CaptureCrescentDetail(ghost, label + "-overhead", true);
                    CaptureCrescentDetail(ghost, label + "-quarter", false);
                }
            }

            // Half a second after the last sample, both objects must be destroyed or inactive. The
            // Unity null test treats a destroyed object as gone.
            yield return new WaitForSeconds(.5f);
            Check((!projectile || !projectile.gameObject.activeInHierarchy) &&
                  (!ghost || !ghost.activeInHierarchy), "Habeas rift flight: " + label +
                                               " projectile and visible ghost expire or return inactive to native pool together");
            projectile = null;
            ghost = null;
        }
    }
    finally
    {
        // Runs whether the loop finishes or throws: restores the captured settings, removes the
        // test body and master, and writes whatever samples were collected.
        Plugin.ReducedEffects.Value = previousReduced;
        Time.timeScale = previousScale;
        Time.captureFramerate = previousRate;
        master.DestroyBody();
        NetworkServer.Destroy(master.gameObject);
        // The timestamp uses the round-trip "o" format, and the JSON is pretty-printed.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "pantheon-habeas-rift-flight.json"),
            JsonUtility.ToJson(new RiftFlightReport {
                capturedAtUtc = DateTime.UtcNow.ToString("o"),
                samples = rows.ToArray()
            }, true));
    }
}

// Checks the live crescent mesh particle in projectile space: the convex edge leads both horns along
// travel, and the horns lie level and spread horizontally.
private void CheckCrescentOrientation(ProjectileController projectile,
                                              GameObject ghost, string label)
{
    // Takes the first mesh-mode particle renderer that has a mesh, inactive ones included.
    var renderer = ghost.GetComponentsInChildren<ParticleSystemRenderer>(true)
        .FirstOrDefault(r => r.renderMode == ParticleSystemRenderMode.Mesh && r.mesh);
    Check(renderer, "Habeas rift arc: " + label + " retains the textured native crescent mesh");
    if (!renderer)
    {
        return;
    }
    var particle = renderer.GetComponent<ParticleSystem>();
    var particles = new ParticleSystem.Particle[particle.particleCount];
    particle.GetParticles(particles);
    // A live particle alone is not enough: the renderer must also align particles in local space.
    var hasCrescents = particles.Length > 0 && renderer.alignment == ParticleSystemRenderSpace.Local;
    Check(hasCrescents, "Habeas rift arc: " + label + " has a live locally oriented crescent");
    // Returns only when there are no particles. A non-local alignment is reported but still
    // measured.
    if (particles.Length == 0)
    {
        return;
    }

    // Only the first particle is measured.
    var sample = particles[0];
    var local = Quaternion.Euler(sample.rotation3D);
    var scale = sample.GetCurrentSize3D(particle);
    var bounds = renderer.mesh.bounds;
    // Scales a mesh-space point by the particle's 3D size, rotates it, and offsets it by the
    // particle position. That position is treated as local to the system's transform, matching the
    // local simulation space required by the caller. The result is then expressed in projectile
    // space, where +z is travel.
    Vector3 Project(Vector3 point) =>
        projectile.transform.InverseTransformPoint(particle.transform.TransformPoint(
            sample.position + local * Vector3.Scale(scale, point)));
    // The centre sample is the middle of the mesh's lowest-y edge. The two horns are the x
    // extremes at its highest y.
    var center = Project(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
    var left = Project(new Vector3(bounds.min.x, bounds.max.y, bounds.center.z));
    var right = Project(new Vector3(bounds.max.x, bounds.max.y, bounds.center.z));
    // The centre must sit at least 0.1 further along travel than each horn.
    Check(center.z > left.z + .1f && center.z > right.z + .1f,
        "Habeas rift arc: " + label + " convex cutting edge leads both horns along travel");
    // Horn heights must agree within 0.03, the centre must sit within 0.03 of their mean, and the
    // horns must be more than 1 apart in x. For example, horns at (−1.2, 0.01) and (1.2, 0.02)
    // with the centre at y 0.015 pass.
    Check(Mathf.Abs(left.y - right.y) < .03f &&
          Mathf.Abs(center.y - (left.y + right.y) * .5f) < .03f &&
          Mathf.Abs(left.x - right.x) > 1f, "Habeas rift arc: " + label +
                                      " spreads horizontally across the aimed flight plane");
}

// Offscreen only, and restored in finally. Native gameplay remains free of this temporary object.
private void CaptureCrescentDetail(GameObject ghost, string label, bool overhead)
{
    var cameraObject = new GameObject("CrescentDetailCamera");
    var camera = cameraObject.AddComponent<Camera>();
    var setup = new NativePresentationCamera(camera, false);
    var target = NativePresentationCamera.Target(800, 600);
    var image = new Texture2D(800, 600, TextureFormat.RGB24, false);
    var active = RenderTexture.active;
    try
    {
        camera.renderingPath = RenderingPath.DeferredShading;
        // Offsets are in the ghost's local space. The overhead shot sits 8 above and slightly
        // behind; the quarter shot sits 5 right, 6 up and 7 behind.
        camera.transform.position = ghost.transform.TransformPoint(overhead
            ? new Vector3(0f, 8f, -.1f)
            : new Vector3(5f, 6f, -7f));
        // Aims 0.8 ahead of the ghost and uses the ghost's forward as the up vector, so travel
        // points up in the image.
        camera.transform.LookAt(ghost.transform.position + ghost.transform.forward * .8f,
            ghost.transform.forward);
        camera.fieldOfView = 55f;
        camera.nearClipPlane = .05f;
        camera.farClipPlane = 100f;
        camera.targetTexture = target;
        camera.Render();
        // ReadPixels reads from the active render texture, so the target is activated after
        // rendering.
        RenderTexture.active = target;
        image.ReadPixels(new Rect(0, 0, 800, 600), 0, 0);
        image.Apply();
        File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath,
            "pantheon-rift-detail-" + label + ".png"), image.EncodeToPNG());
    }
    finally
    {
        // Restores the previous active texture before disposing the setup and destroying the
        // temporaries.
        RenderTexture.active = active;
        setup.Dispose();
        UnityEngine.Object.Destroy(cameraObject);
        UnityEngine.Object.Destroy(target);
        UnityEngine.Object.Destroy(image);
    }
}
}
