/*
 * Diagnostic helpers that write text reports and a file trace for checking rendering and
 * network-clock behaviour. OathfallValidationNativeLighting builds lines about ambient lighting,
 * active lights, global shader textures, and probe and material state, and passes each one to a
 * writer the caller supplies. Snapshot gathers renderers from an optional actor, the teleporter
 * and two named geometry children, then hands each one to Inspect. OathfallValidationPadClockTrace
 * is turned on by a command-line flag and can be claimed once per process through Begin. It
 * buffers up to 640 clock and interpolation samples through Record for ten seconds, then writes
 * them as a tab-separated file on Dispose. OathfallWaterSurface copies the native depth-fade water
 * material with adjusted settings and checks that a material and mesh still match those settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// Every report line starts with "ART NATIVE", so the output can be filtered from other log
    /// text.
    /// </summary>
    internal static class OathfallValidationNativeLighting
    {
        /// <summary>
        /// Picks the body nearest to near whose name contains "golem" in any case, comparing
        /// squared distances. Equal distances fall back to instance ID, so repeated calls pick the
        /// same body. Returns null when nothing matches. The b &amp;&amp; test uses Unity's bool
        /// conversion to drop destroyed objects.
        /// </summary>
        internal static CharacterBody SelectActor(Vector3 near)
        {
            return UnityEngine.Object.FindObjectsOfType<CharacterBody>().Where(
                b => b && b.name.IndexOf("golem", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(
                b => (b.transform.position - near).sqrMagnitude).ThenBy(b => b.GetInstanceID()).FirstOrDefault();
        }
        /// <summary>
        /// Reports in this order: global textures, ambient settings, the stable actor, up to 16
        /// lights, then per-renderer detail. stableActor is optional. When it is null, the actor
        /// line shows available=False with zero or none placeholders, and no model renderers are
        /// gathered.
        /// </summary>
        internal static void Snapshot(string label, Action<string> write, CharacterBody stableActor = null)
        {
            if (write == null) throw new ArgumentNullException("write");
            SnapshotGlobalTextures(label, write);
            // The ambient probe is the scene-wide spherical-harmonics light, summarised by
            // Describe next to the three gradient colours.
            UnityEngine.Rendering.SphericalHarmonicsL2 global = RenderSettings.ambientProbe;
            write("ART NATIVE LIGHTING " + label + " frame=" + Time.frameCount +
                " ambientMode=" + RenderSettings.ambientMode + " intensity=" +
                RenderSettings.ambientIntensity + " probeCount=" + (LightmapSettings.lightProbes ?
                LightmapSettings.lightProbes.count : 0) + " sky=" + RenderSettings.ambientSkyColor +
                " equator=" + RenderSettings.ambientEquatorColor + " ground=" +
                RenderSettings.ambientGroundColor + " global=" + Describe(global));
            List<Renderer> targets = new List<Renderer>();
            CharacterBody body = stableActor;
            write("ART NATIVE STABLE ACTOR " + label + " available=" + ((bool)body) +
                " frame=" + Time.frameCount + " bodyInstanceId=" +
                (body ? body.GetInstanceID() : 0) + " netId=" + (body ?
                body.netId.ToString() : "none") + " position=" + (body ?
                body.transform.position : Vector3.zero));
            if (body)
            {
                // Uses the model transform from modelLocator when both exist, otherwise the body's
                // own transform, so renderers are searched under the visible model.
                Transform model = body.modelLocator && body.modelLocator.modelTransform ?
                    body.modelLocator.modelTransform : body.transform;
                write("ART NATIVE STABLE MODEL " + label + " instanceId=" +
                    model.GetInstanceID() + " position=" + model.position);
                // Passing true includes inactive children. Particle renderers are skipped, and
                // only the first three found are kept.
                targets.AddRange(model.GetComponentsInChildren<Renderer>(true).Where(
                    r => !(r is ParticleSystemRenderer)).Take(3));
            }
            // Sorting by instance ID before the 16-light cap keeps the chosen set stable between
            // snapshots of the same scene. Inactive or disabled lights are removed before the cap
            // is applied.
            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>().Where(
                l => l && l.isActiveAndEnabled).OrderBy(l => l.GetInstanceID()).Take(16).ToArray();
            write("ART NATIVE LIGHT INVENTORY " + label + " listed=" + lights.Length +
                " cap=16 sunInstanceId=" + (RenderSettings.sun ? RenderSettings.sun.GetInstanceID() : 0));
            // towardSource negates forward, giving the direction from a lit surface back toward
            // the light. includesDefault tests bit 0 of the culling mask, and includesWorld tests
            // the world layer's mask.
            foreach (Light light in lights)
                write("ART NATIVE LIGHT " + label + " path=" + Path(light.transform) + " instanceId=" +
                    light.GetInstanceID() + " type=" + light.type + " color=" + light.color +
                    " intensity=" + light.intensity + " towardSource=" + (-light.transform.forward) +
                    " cullingMask=" + light.cullingMask + " includesDefault=" + ((light.cullingMask & 1) != 0) +
                    " includesWorld=" + ((light.cullingMask & LayerIndex.world.mask) != 0) + " shadows=" +
                    light.shadows + " shadowStrength=" + light.shadowStrength + " shadowBias=" +
                    light.shadowBias + " shadowNormalBias=" + light.shadowNormalBias + " renderMode=" +
                    light.renderMode + " range=" + light.range);
            // Unlike the actor's renderers, teleporter renderers must be active in the hierarchy,
            // and at most five are taken.
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (teleporter)
                targets.AddRange(teleporter.GetComponentsInChildren<Renderer>(true).Where(
                    r => r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)).Take(5));
            // Each name is looked up directly under the geometry root. Find returns null for a
            // missing name, and such entries are skipped, as are children without a Renderer.
            if (OathfallPlugin.Geometry)
                foreach (string name in new[] { "split-crown", "west-lower-middle-carved-root-shell" })
                {
                    Transform child = OathfallPlugin.Geometry.transform.Find(name);
                    Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                    if (renderer) targets.Add(renderer);
                }
            // Distinct makes a renderer gathered by two sources get inspected only once.
            foreach (Renderer renderer in targets.Distinct().Take(24)) Inspect(label, renderer, write);
        }
        /// <summary>
        /// Reports three global shader textures by property name. An unset global reads as null, so
        /// its line shows alive=False, name=none and zero size.
        /// </summary>
        internal static void SnapshotGlobalTextures(string label, Action<string> write)
        {
            if (write == null) throw new ArgumentNullException("write");
            foreach (string property in new[] { "_GlobalWarpRamp", "_EliteRamp", "_SnowMicrofacetNoise" })
            {
                Texture texture = Shader.GetGlobalTexture(property);
                write("ART NATIVE GLOBAL TEXTURE " + label + " property=" + property + " alive=" +
                    ((bool)texture) + " name=" + (texture ? texture.name : "none") + " instanceId=" +
                    (texture ? texture.GetInstanceID() : 0) + " width=" + (texture ? texture.width : 0) +
                    " height=" + (texture ? texture.height : 0));
            }
        }
        private static void Inspect(string label, Renderer renderer, Action<string> write)
        {
            // The sample point is the probe anchor when one is set, otherwise the centre of the
            // renderer's world bounds.
            Vector3 probe = renderer.probeAnchor ? renderer.probeAnchor.position : renderer.bounds.center;
            UnityEngine.Rendering.SphericalHarmonicsL2 independent;
            // Passing the renderer lets Unity reuse that renderer's cached probe lookup, while
            // null forces a fresh search at the same point. independent is logged as rendererProbe
            // and dedicated as independentProbe, so the two results can be compared.
            LightProbes.GetInterpolatedProbe(probe, renderer, out independent);
            UnityEngine.Rendering.SphericalHarmonicsL2 dedicated;
            LightProbes.GetInterpolatedProbe(probe, null, out dedicated);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            write("ART NATIVE RENDERER " + label + " frame=" + Time.frameCount + " path=" +
                Path(renderer.transform) + " rendererInstanceId=" + renderer.GetInstanceID() +
                " type=" + renderer.GetType().Name + " active=" + renderer.gameObject.activeInHierarchy +
                " enabled=" + renderer.enabled + " layer=" + renderer.gameObject.layer +
                " lightProbeUsage=" + renderer.lightProbeUsage + " reflectionProbeUsage=" +
                renderer.reflectionProbeUsage + " probeAnchor=" +
                (renderer.probeAnchor ? Path(renderer.probeAnchor) : "none-bounds-center") +
                " probePosition=" + probe + " lightmapIndex=" + renderer.lightmapIndex +
                " realtimeLightmapIndex=" + renderer.realtimeLightmapIndex + " shadowCasting=" +
                renderer.shadowCastingMode + " receiveShadows=" + renderer.receiveShadows +
                " propertyBlockEmpty=" + block.isEmpty + " rendererProbe=" + Describe(independent) +
                " independentProbe=" + Describe(dedicated));
            // The block is dumped only when it holds overrides. Names the block lacks read back as
            // zero, so a zero here does not show that the property was set.
            if (!block.isEmpty)
            {
                string values = "";
                foreach (string name in new[] { "_Color", "_EmColor", "_TintColor" })
                    values += " " + name + "=" + block.GetVector(name);
                values += " _EmPower=" + block.GetFloat("_EmPower");
                write("ART NATIVE MPB rawOptionalZeroMayMeanAbsent path=" + Path(renderer.transform) + values);
            }
            // sharedMaterials reads the assets without creating per-renderer instances. Only slots
            // 0 to 3 are logged, and a null slot gets a short line before moving on.
            Material[] materials = renderer.sharedMaterials;
            for (int slot = 0; slot < materials.Length && slot < 4; ++slot)
            {
                Material material = materials[slot];
                if (!material) { write("ART NATIVE MATERIAL slot=" + slot + " null=True"); continue; }
                string values = "";
                // Every read is guarded by HasProperty, so a shader lacking a property omits it
                // instead of logging a default.
                foreach (string name in new[] { "_Color", "_TintColor", "_EmColor" })
                    if (material.HasProperty(name)) values += " " + name + "=" + material.GetColor(name);
                foreach (string name in new[] { "_RampChoice", "_RampInfo", "_EmPower", "_NormalStrength",
                    "_SpecularStrength", "_Smoothness", "_Cull", "_SplatmapOn", "_ColorsOn" })
                    if (material.HasProperty(name)) values += " " + name + "=" + material.GetFloat(name);
                // Textures log as name[widthxheight]; for example, a 512 by 256 texture named rock
                // prints rock[512x256]. A declared but empty slot prints null.
                foreach (string name in new[] { "_MainTex", "_EmTex", "_NormalTex", "_BumpMap", "_RemapTex" })
                    if (material.HasProperty(name))
                    {
                        Texture texture = material.GetTexture(name);
                        values += " " + name + "=" + (texture ? texture.name + "[" + texture.width + "x" +
                            texture.height + "]" : "null");
                    }
                write("ART NATIVE MATERIAL path=" + Path(renderer.transform) + " slot=" + slot + " name=" +
                    material.name + " shader=" + (material.shader ? material.shader.name : "none") +
                    " keywords=" + string.Join(",", material.shaderKeywords) + values);
            }
        }
        /// <summary>
        /// Summarises the harmonics two ways. First, the constant L0 coefficient per colour
        /// channel, read as sh[channel, 0]. Second, the colour evaluated along the six axis
        /// directions, each printed to four decimals and joined with '|'.
        /// </summary>
        private static string Describe(UnityEngine.Rendering.SphericalHarmonicsL2 sh)
        {
            Vector3[] axes = { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            Color[] samples = new Color[6];
            sh.Evaluate(axes, samples);
            return "L0=" + new Vector3(sh[0, 0], sh[1, 0], sh[2, 0]) + " axesUpDownRightLeftForwardBack=" +
                string.Join("|", samples.Select(c => c.ToString("F4")).ToArray());
        }
        /// <summary>
        /// Builds a slash-separated hierarchy path, climbing at most 12 parents, so deeper objects
        /// get a path that starts below the root. Example: Light under Lamp under Room yields
        /// Room/Lamp/Light.
        /// </summary>
        private static string Path(Transform transform)
        {
            string path = transform.name;
            for (int i = 0; transform.parent && i < 12; ++i)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }
    }
    /// <summary>
    /// One-shot trace of an observed CharacterNetworkTransform. Rows build up in a fixed array
    /// during play and are written to disk only in Dispose.
    /// </summary>
    internal sealed class OathfallValidationPadClockTrace : IDisposable
    {
        private const string Flag = "--oathfall-pad-clock-trace";
        private const int MaximumRows = 640;
        /// <summary>
        /// Evaluated once when the type initialises, so the flag must be on the command line at
        /// launch.
        /// </summary>
        private static readonly bool Requested =
            Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0;
        /// <summary>
        /// Static, so at most one trace is claimed per process, even when construction fails.
        /// </summary>
        private static bool claimed;
        private readonly RoR2.Networking.CharacterNetworkTransform network;
        private readonly RoR2.Networking.NetworkManagerSystem manager;
        /// <summary>
        /// The transform's own snapshot list, read through reflection, so Record sees the live
        /// queue contents each time.
        /// </summary>
        private readonly List<RoR2.Networking.CharacterNetworkTransform.Snapshot> snapshots;
        private readonly System.Reflection.FieldInfo rawClock;
        private readonly System.Reflection.FieldInfo smoothedClock;
        private readonly System.Reflection.FieldInfo clockRate;
        /// <summary>
        /// Preallocated so Record allocates no array per sample. MaximumRows caps the file at 640
        /// data rows.
        /// </summary>
        private readonly Sample[] samples = new Sample[MaximumRows];
        private readonly string path;
        private readonly double deadline;
        private int count;
        private bool disposed;

        private struct Sample
        {
            internal int Frame, QueueCount;
            internal long WallTicks, CaptureTicks;
            internal float FixedTime, FrameDelta, Raw, Smoothed, Rate, RttContribution;
            internal float Combined, Delay, A, B, Alpha;
            internal Vector3 Foot, APosition, BPosition;
        }
        /// <summary>
        /// Resolves every reflected field up front, so a missing or retyped field throws here,
        /// inside Begin's try, instead of during capture.
        /// </summary>
        private OathfallValidationPadClockTrace(RoR2.Networking.CharacterNetworkTransform network,
            RoR2.Networking.NetworkManagerSystem manager, string phase)
        {
            this.network = network;
            this.manager = manager;
            rawClock = RequireField(typeof(RoR2.Networking.NetworkManagerSystem), "_unpredictedServerFixedTime", typeof(float));
            smoothedClock = RequireField(typeof(RoR2.Networking.NetworkManagerSystem), "_unpredictedServerFixedTimeSmoothed", typeof(float));
            clockRate = RequireField(typeof(RoR2.Networking.NetworkManagerSystem), "unpredictedServerFixedTimeVelocity", typeof(float));
            snapshots = (List<RoR2.Networking.CharacterNetworkTransform.Snapshot>)RequireField(
                typeof(RoR2.Networking.CharacterNetworkTransform), "snapshots",
                typeof(List<RoR2.Networking.CharacterNetworkTransform.Snapshot>)).GetValue(network);
            if (snapshots == null) throw new InvalidOperationException("Native snapshot queue is missing");
            // '|' is not allowed in Windows file names, so it is replaced. The GUID in "N" form,
            // 32 hex digits, keeps each run's file distinct.
            path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,
                "oathfall-pad-clock-" + phase.Replace('|', '_') + "-" + Guid.NewGuid().ToString("N") + ".tsv");
            // Stopwatch time in seconds plus 10, which gives a ten-second capture window starting
            // at construction.
            deadline = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency + 10.0;
        }
        /// <summary>
        /// Returns null unless every gate passes: flag present, not yet claimed, a live transform
        /// without effective authority, a NetworkManagerSystem singleton, and a matching phase. For
        /// example, "full-pad-|east|2|server" qualifies but "full-pad-|east|1|server" does not.
        /// </summary>
        internal static OathfallValidationPadClockTrace Begin(RoR2.Networking.CharacterNetworkTransform network, string phase)
        {
            if (!Requested || claimed || !network || network.hasEffectiveAuthority ||
                !RoR2.Networking.NetworkManagerSystem.singleton || !phase.StartsWith("full-pad-|", StringComparison.Ordinal) ||
                !phase.EndsWith("|2|server", StringComparison.Ordinal)) return null;
            // Set before construction, so a failed attempt still uses up the single trace.
            claimed = true;
            try { return new OathfallValidationPadClockTrace(network, RoR2.Networking.NetworkManagerSystem.singleton, phase); }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("OATHFALL private pad clock UNOBSERVED " + exception.Message); return null; }
        }
        /// <summary>
        /// The caller passes the foot position per call. Calls are ignored after disposal, once 640
        /// rows are full, past the deadline, or when either object has been destroyed.
        /// </summary>
        internal void Record(Vector3 foot)
        {
            if (disposed || count >= samples.Length || !network || !manager) return;
            long wall = Stopwatch.GetTimestamp();
            if (wall / (double)Stopwatch.Frequency >= deadline) return;
            try
            {
                // raw comes from the public serverFixedTime, while the Raw column reads the
                // private field. The interpolation target is raw minus the transform's delay.
                float raw = manager.serverFixedTime;
                float delay = network.interpolationDelay;
                float target = raw - delay;
                float smoothed = (float)smoothedClock.GetValue(manager);
                Sample sample = new Sample { Frame = Time.frameCount, WallTicks = wall, FixedTime = Time.fixedTime,
                    FrameDelta = Time.deltaTime, Foot = foot, QueueCount = snapshots.Count,
                    Raw = (float)rawClock.GetValue(manager), Smoothed = smoothed,
                    Rate = (float)clockRate.GetValue(manager), RttContribution = raw - smoothed,
                    Combined = raw, Delay = delay, A = float.NaN, B = float.NaN, Alpha = float.NaN };
                // Finds the first pair of snapshots whose server times bracket the target. If no
                // pair does, the scan stops at the last pair, so alpha can fall outside 0..1.
                // Example: times 1.0, 1.1, 1.2 with target 1.15 give pair 1.1/1.2 and alpha 0.5;
                // target 1.5 gives the same pair and alpha 4. With fewer than two snapshots, A, B
                // and Alpha stay NaN.
                if (snapshots.Count >= 2)
                {
                    int index = 0;
                    while (index < snapshots.Count - 2 && !(snapshots[index].serverTime <= target &&
                        target <= snapshots[index + 1].serverTime)) ++index;
                    RoR2.Networking.CharacterNetworkTransform.Snapshot a = snapshots[index], b = snapshots[index + 1];
                    sample.A = a.serverTime; sample.B = b.serverTime;
                    sample.Alpha = (target - a.serverTime) / (b.serverTime - a.serverTime);
                    sample.APosition = a.position; sample.BPosition = b.position;
                }
                // Stopwatch ticks spent taking this sample.
                sample.CaptureTicks = Stopwatch.GetTimestamp() - wall;
                samples[count++] = sample;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("OATHFALL private pad clock capture ended UNOBSERVED " + exception.Message);
                // Any reflection or read failure ends the trace and writes out the rows gathered
                // so far.
                Dispose();
            }
        }
        /// <summary>
        /// Only the first call writes the file. Later calls return at once, and a write failure is
        /// logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try
            {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(path, false))
                {
                    // Records Stopwatch.Frequency so the tick columns can be converted to seconds.
                    writer.WriteLine("# observer-sample clock and inferred bracket; wallFrequency=" + Stopwatch.Frequency);
                    writer.WriteLine("frame\twallTicks\tcaptureTicks\tfixedTime\tframeDelta\trawFixed\tsmoothedFixed\tfixedRate\trttContribution\tcombined\tdelay\tqueueCount\tbracketA\tbracketB\talpha\taX\taY\taZ\tbX\tbY\tbZ\tfootX\tfootY\tfootZ");
                    // Column order must match the header line, with each vector expanded to three
                    // columns through V.
                    for (int index = 0; index < count; ++index)
                    {
                        Sample s = samples[index];
                        writer.WriteLine(s.Frame + "\t" + s.WallTicks + "\t" + s.CaptureTicks + "\t" + F(s.FixedTime) + "\t" + F(s.FrameDelta) + "\t" + F(s.Raw) + "\t" + F(s.Smoothed) + "\t" + F(s.Rate) + "\t" + F(s.RttContribution) + "\t" + F(s.Combined) + "\t" + F(s.Delay) + "\t" + s.QueueCount + "\t" + F(s.A) + "\t" + F(s.B) + "\t" + F(s.Alpha) + "\t" + V(s.APosition) + "\t" + V(s.BPosition) + "\t" + V(s.Foot));
                    }
                }
            }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("OATHFALL private pad clock output UNOBSERVED " + exception.Message); }
        }
        /// <summary>
        /// Finds an instance field of any visibility and requires its exact declared type,
        /// otherwise throws MissingFieldException.
        /// </summary>
        private static System.Reflection.FieldInfo RequireField(Type type, string name, Type fieldType)
        {
            System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field == null || field.FieldType != fieldType) throw new MissingFieldException(type.FullName, name);
            return field;
        }
        /// <summary>
        /// Round-trip "R" formatting with invariant culture keeps full float precision and '.'
        /// decimals regardless of locale.
        /// </summary>
        private static string F(float value) { return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
        private static string V(Vector3 value) { return F(value.x) + "\t" + F(value.y) + "\t" + F(value.z); }
    }
    internal static class OathfallWaterSurface
    {
        internal const string NativeKey = "RoR2/Base/golemplains/matGPWater_opt.mat";
        /// <summary>
        /// The shader name Create requires the loaded native material to use.
        /// </summary>
        internal const string NativeShader = "Hopoo Games/Optimized/Switch/Environment/WaterDepthFade";
        /// <summary>
        /// Throws unless the native material is loaded, uses NativeShader and has a wave normal
        /// texture. Works on a copy, so the native asset keeps its values. Sets depth fade to 0.08,
        /// metallic to zero and a blue-green albedo. Vertical surfaces get opacity 0.55, and
        /// reduced ones set normal power to zero.
        /// </summary>
        internal static Material Create(string name, bool reduced, bool vertical = false)
        {
            Material source = OathfallPlugin.ShallowWaterNativeMaterial;
            if (!source || !source.shader || source.shader.name != NativeShader ||
                !source.HasProperty("_Waves_N") || !source.GetTexture("_Waves_N"))
                throw new InvalidOperationException("Oathfall shallow water requires the native depth-fade water material");
            Material material = new UnityEngine.Material(source);
            material.name = name;
            material.SetFloat("_DepthPower", 0.08f);
            material.SetFloat("_Metallic", 0f);
            material.SetColor("_AlbedoColor", new Color(0.28f, 0.50f, 0.55f, 1f));
            if (vertical) material.SetFloat("_Opacity", 0.55f);
            if (reduced) material.SetFloat("_NormalPower", 0f);
            UnityEngine.Debug.Log("[Oathfall] Water surface shader=" + material.shader.name +
                " normal=" + material.GetTexture("_Waves_N").name +
                " depthFade=" + material.GetFloat("_DepthPower") + " opacity=" + material.GetFloat("_Opacity") +
                " reduced=" + reduced + " transparent=True nativeAssetUnmodified=True");
            return material;
        }
        /// <summary>
        /// True only for a copy distinct from the native material that shares its shader and wave
        /// texture. The material must also sit in render queue 3000, Unity's Transparent queue, and
        /// keep a depth power within 0.00001 of Create's 0.08. The mesh must have one tangent per
        /// vertex; a mesh without tangents returns an empty array and fails.
        /// </summary>
        internal static bool Valid(Material material, Mesh mesh)
        {
            Material native = OathfallPlugin.ShallowWaterNativeMaterial;
            return material && native && material != native && material.shader == native.shader &&
                material.renderQueue == 3000 &&
                material.GetTexture("_Waves_N") == native.GetTexture("_Waves_N") &&
                Mathf.Abs(material.GetFloat("_DepthPower") - 0.08f) < 0.00001f && mesh &&
                mesh.tangents.Length == mesh.vertexCount;
        }
    }
}
