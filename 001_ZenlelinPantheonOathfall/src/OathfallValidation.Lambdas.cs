/*
 * Predicates, projections and small captured-state holder classes used by the OathfallValidation
 * component as LINQ filters, sort keys and engine callbacks. They select renderers, lights,
 * bodies, camera rigs, traversal fixtures, sprout meshes and colour samples. The holder classes
 * each keep one or a few captured values, such as a local user, a body, a point or a zone, so that
 * an instance method can be passed as a delegate. PadLandingProbe gathers callback flags until it
 * can record a body's first real touchdown after a pad launch. AmbientSHProbe checks that an
 * expected ambient spherical-harmonics state survives across verification passes and camera render
 * callbacks, and keeps the first failure reason in `unsupported`.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HG.BlendableTypes;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;

namespace Zenlelin.Pantheon.Oathfall
{
    sealed partial class OathfallValidation : MonoBehaviour
    {
        sealed partial class Lambdas
        {
            /// <summary>
            /// Uses Unity's implicit bool conversion, so this is true while the reference is
            /// non-null and the object is not destroyed. Health is not consulted.
            /// </summary>
            internal bool IsBodyAlive(CharacterBody b) { return b; }

            internal bool IsDirectorActive(CombatDirector d) { return d && d.enabled; }

            /// <summary>
            /// Checks the body and its team component before reading the team index, so destroyed
            /// bodies and bodies without a TeamComponent are excluded rather than throwing.
            /// </summary>
            internal bool IsMonsterBody(CharacterBody b) { return b && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster; }

            /// <summary>
            /// A rig qualifies only when it has a local user viewer and a live scene camera.
            /// </summary>
            internal bool HasLocalSceneCamera(CameraRigController r) { return r && r.localUserViewer != null && r.sceneCam; }

            internal bool IsLightActive(Light l) { return l && l.isActiveAndEnabled; }

            /// <summary>
            /// Sort and compare key with no null check, so callers must filter out destroyed lights
            /// first.
            /// </summary>
            internal int LightId(Light l) { return l.GetInstanceID(); }

            internal AmbientSHLight CaptureLight(Light l) { return new AmbientSHLight(l); }

            /// <summary>
            /// Keeps enabled renderers that are active in the hierarchy and are not particle
            /// renderers. At least one shared material must use a shader whose name starts, by
            /// ordinal comparison, with "Hopoo Games/Deferred/". Null materials and null shaders
            /// fail the inner test instead of throwing.
            /// </summary>
            internal bool IsDeferredOpaque(Renderer r)
            {
                return r && r.enabled && r.gameObject.activeInHierarchy &&
                    !(r is ParticleSystemRenderer) &&
                    r.sharedMaterials.Any(m => m && m.shader && m.shader.name.StartsWith("Hopoo Games/Deferred/", StringComparison.Ordinal));
            }

            internal int RendererId(Renderer r) { return r.GetInstanceID(); }

            /// <summary>
            /// Needs an exact MeshRenderer name and at least one material named exactly
            /// matTeleporterClean, and both comparisons are case-sensitive.
            /// </summary>
            internal bool IsTeleporterBase(Renderer r) { return r is MeshRenderer && r.name == "TeleporterBaseMesh" && r.sharedMaterials.Any(m => m && m.name == "matTeleporterClean"); }

            /// <summary>
            /// Appends the instance ID, so two materials that share a name still give different
            /// labels. A null or destroyed material yields "null".
            /// </summary>
            internal string MaterialLabel(Material m) { return m ? m.name + "#" + m.GetInstanceID() : "null"; }

            internal int RendererOrderId(Renderer r) { return r.GetInstanceID(); }

            /// <summary>
            /// True for every probe usage other than BlendProbes.
            /// </summary>
            internal bool UsesLightProbes(Renderer r) { return r.lightProbeUsage != LightProbeUsage.BlendProbes; }

            /// <summary>
            /// Builds a material fingerprint of the form "materialID/shaderID/keyword;keyword" for
            /// each slot, with the slots joined by commas. For example, one material with IDs 12
            /// and 34 and keywords A and B, followed by an empty slot, gives "12/34/A;B,null".
            /// AmbientSHProbe.Verify rebuilds this exact format inline to compare against its saved
            /// snapshot.
            /// </summary>
            internal string RendererMaterialIds(Renderer r)
            {
                return string.Join(",", r.sharedMaterials.Select(m => m
                    ? m.GetInstanceID() + "/" + m.shader.GetInstanceID() + "/" + string.Join(";", m.shaderKeywords)
                    : "null"));
            }

            /// <summary>
            /// Same per-material format as RendererMaterialIds, so its output equals one
            /// comma-separated element of that string.
            /// </summary>
            internal string MaterialId(Material m) { return m ? m.GetInstanceID() + "/" + m.shader.GetInstanceID() + "/" + string.Join(";", m.shaderKeywords) : "null"; }

            internal bool IsLightActiveAfter(Light l) { return l && l.isActiveAndEnabled; }

            internal int LightIdAfter(Light l) { return l.GetInstanceID(); }

            internal int LightIdForCompare(Light l) { return l.GetInstanceID(); }

            /// <summary>
            /// A saved light whose Light has been destroyed contributes 0 instead of throwing.
            /// </summary>
            internal int SavedLightId(AmbientSHLight s) { return s.light ? s.light.GetInstanceID() : 0; }

            internal float HitDistance(RaycastHit h) { return h.distance; }

            /// <summary>
            /// Sums the segment lengths between consecutive points. For example, (0,0,0) to (3,4,0)
            /// to (3,4,12) gives 5 + 12 = 17. A single point gives 0, and an empty array makes
            /// Enumerable.Range receive a count of -1, which throws ArgumentOutOfRangeException.
            /// </summary>
            internal float RouteLength(Vector3[] r)
            {
                return Enumerable.Range(1, r.Length - 1)
                    .Sum(i => Vector3.Distance(r[i - 1], r[i]));
            }

            /// <summary>
            /// Pending means the master exists and either has no OathfallFixtureInputOwner or that
            /// owner has not yet reported NativeBodyStarted. A missing master counts as not
            /// pending.
            /// </summary>
            internal bool IsInputOwnerPending(TraversalFixture f) { return f.master && (!f.master.GetComponent<OathfallFixtureInputOwner>() ||
                        !f.master.GetComponent<OathfallFixtureInputOwner>().NativeBodyStarted); }

            /// <summary>
            /// Besides a started input owner, every BaseAI on the master must be disabled. A master
            /// with no BaseAI components passes, because All over an empty set is true.
            /// </summary>
            internal bool IsInputOwnerNative(TraversalFixture f) { return f.master && f.master.GetComponent<OathfallFixtureInputOwner>() &&
                        f.master.GetComponent<OathfallFixtureInputOwner>().NativeBodyStarted &&
                        f.master.GetComponents<BaseAI>().All(ai => !ai.enabled); }

            internal bool IsFixtureRunning(TraversalFixture f) { return f.body && !f.failed && !f.complete; }

            /// <summary>
            /// Dereferences body and characterMotor without checks, so it is only usable while the
            /// fixture body and its motor exist.
            /// </summary>
            internal string DescribeFixture(TraversalFixture f) { return f.label + " point=" + f.point + " nativeSpeed=" +
                        f.body.moveSpeed + " actualVelocity=" + f.body.characterMotor.velocity.magnitude; }

            internal string DescribeCollider(Collider c) { return c.name + " root=" + c.transform.root.name + " layer=" +
                        c.gameObject.layer + " bounds=" + c.bounds; }

            /// <summary>
            /// The point index acts as route progress, and point == route.Length means the route is
            /// exhausted. Unlike IsFixtureRunning, this test ignores the complete flag.
            /// </summary>
            internal bool IsFixtureOnRoute(TraversalFixture f) { return f.body && !f.failed && f.point < f.route.Length; }

            /// <summary>
            /// Ordinal prefix match; the probe value is whatever follows the '='.
            /// </summary>
            internal bool IsSettingsProbeArg(string a) { return a.StartsWith("--oathfall-settings-probe=", StringComparison.Ordinal); }

            internal bool HasLocalSceneCameraForSettings(CameraRigController r) { return r && r.localUserViewer != null && r.sceneCam; }

            internal bool HasLocalSceneCameraForCapture(CameraRigController r) { return r && r.localUserViewer != null && r.sceneCam; }

            internal IEnumerable<Material> RendererMaterials(Renderer r) { return r.sharedMaterials; }

            internal bool IsRegionalGroundBlend(Material m) { return m && m.name == "OathfallArt-RegionalGroundBlend"; }

            /// <summary>
            /// Anything other than a letter, a digit, '-' or '_' is rejected, including '.' and
            /// spaces. char.IsLetterOrDigit also accepts non-ASCII Unicode letters.
            /// </summary>
            internal bool IsUnsafeFileChar(char c) { return !char.IsLetterOrDigit(c) && c != '-' && c != '_'; }

            /// <summary>
            /// Stricter than HasLocalSceneCamera, because the scene camera's object must also carry
            /// a SceneCamera component.
            /// </summary>
            internal bool HasSceneCameraComponent(CameraRigController r) { return r && r.localUserViewer != null && r.sceneCam && r.sceneCam.GetComponent<SceneCamera>(); }

            /// <summary>
            /// Six decimals in the invariant culture, so 1.5f always becomes "1.500000" with a '.'
            /// separator, whatever the machine locale.
            /// </summary>
            internal string FormatFloat(float v) { return v.ToString("F6", CultureInfo.InvariantCulture); }

            /// <summary>
            /// Requires a loaded profile, a live cached body and effective authority over that
            /// body's object.
            /// </summary>
            internal bool HasLocalAuthority(LocalUser u) { return u.userProfile != null && u.cachedBody && Util.HasEffectiveAuthority(u.cachedBody.gameObject); }

            internal string CourtId(FullscaleCourt c) { return c.id; }

            /// <summary>
            /// No '=' in the prefix, so this matches the bare flag as well as any suffixed form.
            /// </summary>
            internal bool IsWalkBatchArg(string a) { return a.StartsWith("--oathfall-walk-batch", StringComparison.Ordinal); }

            internal float BatchRouteLength(Vector3[] r)
            {
                return Enumerable.Range(1, r.Length - 1)
                    .Sum(i => Vector3.Distance(r[i - 1], r[i]));
            }

            internal bool IsAIDisabled(BaseAI ai) { return !ai.enabled; }

            internal bool IsSprout(MeshFilter f) { return f.name.StartsWith("amber-sprout-", StringComparison.Ordinal); }

            internal string SproutName(MeshFilter f) { return f.name; }

            /// <summary>
            /// Exact name match picks out only the sprout numbered 00.
            /// </summary>
            internal bool IsFirstSprout(MeshFilter f) { return f.name == "amber-sprout-00"; }

            internal Mesh SproutMesh(MeshFilter f) { return f.sharedMesh; }

            internal Vector3[] MeshNormals(Mesh m) { return m.normals; }

            /// <summary>
            /// Expects a MeshRenderer on the same object as the filter.
            /// </summary>
            internal Material[] SproutMaterials(MeshFilter f) { return f.GetComponent<MeshRenderer>().sharedMaterials; }

            internal bool IsTrue(bool v) { return v; }

            internal bool IsTrueAgain(bool v) { return v; }

            internal bool IsSproutAgain(MeshFilter f) { return f.name.StartsWith("amber-sprout-", StringComparison.Ordinal); }

            /// <summary>
            /// Each component must pass VisualFinite; the 2D overload below applies the same rule
            /// to x and y.
            /// </summary>
            internal bool IsFiniteVector3(Vector3 p) { return VisualFinite(p.x) && VisualFinite(p.y) && VisualFinite(p.z); }

            internal bool IsFiniteVector2(Vector2 p) { return VisualFinite(p.x) && VisualFinite(p.y); }

            /// <summary>
            /// Requires the OathfallArt- name prefix, a _MainTex property and a texture actually
            /// assigned to it.
            /// </summary>
            internal bool HasArtTexture(Material m) { return m && m.name.StartsWith("OathfallArt-", StringComparison.Ordinal) &&
                        m.HasProperty("_MainTex") && m.GetTexture("_MainTex"); }

            /// <summary>
            /// Every channel must be finite and within [0,1], and r+g+b must lie within 0.002 of 1.
            /// Alpha is range-checked but left out of the sum. For example, (0.5, 0.3, 0.2, 0.9)
            /// passes, while (0.5, 0.3, 0.21) sums to 1.01 and fails.
            /// </summary>
            internal bool IsValidBlendWeight(Color c) { return VisualFinite(c.r) && VisualFinite(c.g) && VisualFinite(c.b) && VisualFinite(c.a) &&
                        c.r >= 0f && c.r <= 1f && c.g >= 0f && c.g <= 1f && c.b >= 0f && c.b <= 1f &&
                        c.a >= 0f && c.a <= 1f && Mathf.Abs(c.r + c.g + c.b - 1f) < 0.002f; }

            /// <summary>
            /// Takes the colour half of a position-to-colour sample; the numbered getters below
            /// read single channels from such colours.
            /// </summary>
            internal Color SampleColor(KeyValuePair<Vector3, Color> s) { return s.Value; }

            internal float Red0(Color c) { return c.r; }

            internal float Red1(Color c) { return c.r; }

            internal float Green0(Color c) { return c.g; }

            internal float Green1(Color c) { return c.g; }

            internal float Blue0(Color c) { return c.b; }

            internal float Blue1(Color c) { return c.b; }

            internal float Red2(Color c) { return c.r; }

            internal float Green2(Color c) { return c.g; }

            internal float Blue2(Color c) { return c.b; }

            internal Color SampleColorAgain(KeyValuePair<Vector3, Color> s) { return s.Value; }

            internal float Red3(Color c) { return c.r; }

            internal float Green3(Color c) { return c.g; }

            internal float Blue3(Color c) { return c.b; }

            /// <summary>
            /// Uses Unity's default Vector3 text form, not the six-decimal invariant form of
            /// FormatFloat.
            /// </summary>
            internal string FormatVector(Vector3 v) { return v.ToString(); }
        }

        /// <summary>
        /// Holds a LocalUser so that IsLocalNetworkUser can be passed as a predicate over network
        /// users. Null or destroyed network users are rejected.
        /// </summary>
        sealed class LocalUserMatch
        {
            public LocalUser local;
            internal bool IsLocalNetworkUser(NetworkUser u) { return u && u.localUser == local; }
        }

        /// <summary>
        /// Compares by reference. If the captured body is null, every local user without a cached
        /// body matches.
        /// </summary>
        sealed class BodyOwnerMatch
        {
            public CharacterBody body;
            internal bool OwnsBody(LocalUser u) { return u.cachedBody == body; }
        }

        /// <summary>
        /// Per-pad landing state, where separate callbacks raise the flags that OnHitGround later
        /// checks before it records a touchdown.
        /// </summary>
        sealed class PadLandingProbe
        {
            public OathfallPadInfo pad;
            public CharacterBody body;
            public bool callback;
            public bool owner, nativeTouchdown, launch, air;
            public float launchAt;
            public Vector3 nativeGroundPoint;
            public OathfallValidation validation;
            public string phase;
            public FullscaleCourt[] courts;
            internal bool CourtHoldsDestination(FullscaleCourt c) { return PadCourtContains(c, pad.anchor.destination); }
            /// <summary>
            /// Only the tracked body sets the flag, and callbacks for any other body are ignored.
            /// </summary>
            internal void OnBodyCallback(CharacterBody b)
            {
                if (b == body)
                    callback = true;
            }
            /// <summary>
            /// A contact is recorded only when owner, callback, launch and air are all set, no
            /// touchdown was recorded before, and more than 0.4 s of real time has passed since
            /// launchAt. For example, with launchAt = 10.0, a contact at 10.3 is ignored and one at
            /// 10.5 is recorded. After that, nativeTouchdown stays true, so later contacts are
            /// ignored. realtimeSinceStartup is unaffected by timeScale.
            /// </summary>
            internal void OnHitGround(ref CharacterMotor.HitGroundInfo hit)
            {
                if (!(!owner || nativeTouchdown || !callback || !launch || !air ||
                    Time.realtimeSinceStartup - launchAt <= .4f))
                {
                    nativeTouchdown = true;
                    nativeGroundPoint = hit.position;
                    validation.Write("PAD NATIVE FIRST CONTACT " + phase + " groundPoint=" + hit.position +
                        " velocity=" + hit.velocity + " renderFoot=" + body.footPosition +
                        " effectEligible=" + hit.isValidForEffect);
                }
            }
            /// <summary>
            /// The floor raycast runs only when some court contains the point, because of
            /// short-circuiting. The hit itself is discarded.
            /// </summary>
            internal bool IsCourtFloor(Vector3 point)
            { RaycastHit hit; return courts.Any(c => PadCourtContains(c, point)) && validation.PadFloor(point, body, out hit); }
        }

        sealed class CourtPointMatch { public Vector3 point; internal bool Contains(FullscaleCourt c) { return PadCourtContains(c, point); } }

        sealed class CourtFootMatch { public Vector3 foot;
            internal bool ContainsFoot(FullscaleCourt c) { return PadCourtContains(c, foot); }
            internal bool ContainsFootAgain(FullscaleCourt c) { return PadCourtContains(c, foot); } }

        /// <summary>
        /// Holds per-index reference arrays (indices, meshes, materials, allNormals) that the
        /// methods compare against by position. SequenceEqual on Vector3 uses exact Equals, so
        /// normals must match bit-for-bit rather than approximately. The target filter always
        /// passes NormalsMatch.
        /// </summary>
        sealed class SproutMeshCheck
        {
            public Mesh mesh;
            public int[][] indices;
            public Mesh[] meshes;
            public Material[][] materials;
            public MeshFilter target;
            public Vector3[][] allNormals;
            internal bool TrianglesMatch(int i) { return mesh.GetTriangles(i).SequenceEqual(indices[i]); }
            internal bool FilterMatches(MeshFilter f, int i) { return f.sharedMesh == meshes[i] &&
                        f.GetComponent<MeshRenderer>().sharedMaterials.SequenceEqual(materials[i]); }
            internal bool NormalsMatch(MeshFilter f, int i) { return f == target ||
                        f.sharedMesh.normals.SequenceEqual(allNormals[i]); }
        }

        sealed class GroundTextureCheck { public Material ground;
            /// <summary>
            /// Passes only when the property exists and a texture is assigned to it.
            /// </summary>
            internal bool HasTexture(string p) { return ground.HasProperty(p) && ground.GetTexture(p); } }

        sealed class ZoneSampleFilter { public DraftZone zone;
            /// <summary>
            /// A sample must lie within 3 units vertically of the navigation anchor and inside the
            /// ellipse whose semi-axes are radius.x along x and radius.y along z. For example, with
            /// centre (0,0) and radius (10,5), the point x=6, z=3 gives 0.36+0.36=0.72 and is
            /// inside, while x=8, z=4 gives 1.28 and is outside. A zero radius produces an infinite
            /// or NaN term, and the sample is then excluded.
            /// </summary>
            internal bool InZone(KeyValuePair<Vector3, Color> s) { return Mathf.Abs(s.Key.y - zone.navigationAnchor.y) < 3f &&
                        Mathf.Pow((s.Key.x - zone.center.x) / zone.radius.x, 2) +
                        Mathf.Pow((s.Key.z - zone.center.z) / zone.radius.y, 2) < 1f; } }

        sealed class BandSampleFilter { public Vector2 band;
            /// <summary>
            /// Half-open height band [band.x, band.y), so a sample exactly at band.y is excluded.
            /// </summary>
            internal bool InBand(KeyValuePair<Vector3, Color> s) { return s.Key.y >= band.x && s.Key.y < band.y; } }

        sealed class MaterialPropertyDump { public Material material;
            internal string DescribeColor(string p) { return p + "=" + material.GetColor(p); }
            internal string DescribeFloat(string p) { return p + "=" + material.GetFloat(p); }
            /// <summary>
            /// A texture is written as name/widthxheight, and an empty slot is written as "null".
            /// </summary>
            internal string DescribeTexture(string p) { var t=material.GetTexture(p); return p + "=" + (t ? t.name + "/" + t.width + "x" + t.height : "null"); } }

        /// <summary>
        /// Verify runs its checks in a fixed order: scene and teleporter, then non-SH guards, then
        /// global ambient, then each target renderer, then lights. The first failure writes
        /// `unsupported` and returns, so later checks are skipped. Light drift only raises
        /// lightDrift and never sets `unsupported`.
        /// </summary>
        sealed class AmbientSHProbe
        {
            public Scene scene;
            public GameObject geometry;
            public TeleporterInteraction tp;
            public bool sceneLost;
            public string unsupported;
            public AmbientSHGuard guards;
            public SphericalHarmonicsL2 expected;
            public OathfallValidation validation;
            public int state;
            public List<Renderer> targets;
            public Func<Renderer, bool> opaque;
            public string[] materialIds;
            public AmbientSHLight[] lightStates;
            public bool lightDrift;
            public Camera native;
            public bool armed;
            public Vector3[] eyes, aims;
            public Action<string, bool> retain;
            public bool capturing;
            public int lastFrame, captureCallbacks, postFrame, frames;
            public List<int> firstFrames;
            internal void Verify(string where, bool log)
            {
                if (SceneManager.GetActiveScene() != scene || !geometry || !tp || TeleporterInteraction.instance != tp)
                { sceneLost = true; unsupported = "owned-scene-or-original-TP-lost"; return; }
                if (!guards.Matches()) { unsupported = "non-SH-control-state-changed"; return; }
                // A tolerance of 0 demands that the global ambient probe equal the expected
                // coefficients exactly.
                bool global = AmbientSHMatches(RenderSettings.ambientProbe, expected, 0f);
                if (log) validation.Write("AMBIENTSH CPU state=" + state + " at=" + where + " frame=" + Time.frameCount +
                    " globalExact=" + global + " expected27=" + AmbientSHValues(expected) + " actual27=" +
                    AmbientSHValues(RenderSettings.ambientProbe));
                if (!global) { unsupported = "Trilight-or-engine-overwrote-global-SH"; return; }
                // targets and materialIds are parallel lists, and materialIds[i] is the
                // fingerprint taken for targets[i] in the RendererMaterialIds format.
                for (int i = 0; i < targets.Count; i++)
                {
                    var r = targets[i];
                    if (!r || !opaque(r)) { unsupported = "target-renderer-lost-or-no-longer-active-opaque"; return; }
                    if (string.Join(",", r.sharedMaterials.Select(m => m
                        ? m.GetInstanceID() + "/" + m.shader.GetInstanceID() + "/" + string.Join(";", m.shaderKeywords)
                        : "null")) != materialIds[i])
                    { unsupported = "material-or-keyword-identity-changed"; return; }
                    // Samples at the probe anchor when one is set and at the bounds centre
                    // otherwise.
                    Vector3 anchor = r.probeAnchor ? r.probeAnchor.position : r.bounds.center;
                    SphericalHarmonicsL2 renderer, independent;
                    LightProbes.GetInterpolatedProbe(anchor, r, out renderer);
                    LightProbes.GetInterpolatedProbe(anchor, null, out independent);
                    // Both the renderer-associated and the position-only interpolation must match
                    // within 1e-6.
                    bool followed = AmbientSHMatches(renderer, expected, 1e-6f) && AmbientSHMatches(independent, expected, 1e-6f);
                    if (log) validation.Write("AMBIENTSH PROBE state=" + state + " at=" + where + " frame=" + Time.frameCount +
                        " renderer=" + r.GetInstanceID() + " name=" + r.name + " followsExpected=" + followed +
                        " usage=" + r.lightProbeUsage + " position=" + anchor + " associated27=" +
                        AmbientSHValues(renderer) + " independent27=" + AmbientSHValues(independent));
                    if (!followed) { unsupported = "renderer-associated-or-independent-SH-did-not-follow"; return; }
                }
                // Active lights are collected again, ordered by instance ID and compared position
                // by position, so lightStates must hold the same lights in the same ascending-ID
                // order.
                Light[] after = FindObjectsOfType<Light>().Where(l => l && l.isActiveAndEnabled)
                    .OrderBy(l => l.GetInstanceID()).ToArray();
                if (after.Length != lightStates.Length || !after.Select(l => l.GetInstanceID())
                    .SequenceEqual(lightStates.Select(s => s.light ? s.light.GetInstanceID() : 0))) lightDrift = true;
                // Every saved light is still checked and logged after drift is found, because
                // lightDrift accumulates through |=.
                foreach (var s in lightStates)
                {
                    bool exact = s.Exact();
                    lightDrift |= !exact;
                    if (log) validation.Write("AMBIENTSH LIGHT state=" + state + " at=" + where + s.Drift() + " noSunPin=True");
                }
            }
            /// <summary>
            /// Once `unsupported` is set, all three camera callbacks return early, and any
            /// exception becomes a recorded reason instead of propagating out of the render
            /// callback.
            /// </summary>
            internal void OnPreCull(Camera c)
            {
                if (c != native || !armed || unsupported != null) return;
                try
                {
                    if (SceneManager.GetActiveScene() != scene) { sceneLost = true; unsupported = "scene-exited-before-cull"; return; }
                    // Places the native camera at eyes[1] looking toward aims[1], so both arrays
                    // need at least two entries. The expected probe is then written before
                    // culling, so the frame renders with it.
                    native.transform.SetPositionAndRotation(eyes[1], Quaternion.LookRotation(aims[1] - eyes[1]));
                    native.fieldOfView = 58f;
                    RenderSettings.ambientProbe = expected;
                    // The flag is true while capturing, or on every callback of a frame after the
                    // one stored in lastFrame.
                    retain("preCull-after-write", capturing || Time.frameCount != lastFrame);
                }
                catch (Exception ex) { unsupported = "preCull-exception:" + ex.GetType().Name + ":" + ex.Message; }
            }
            internal void OnPreRender(Camera c)
            {
                if (c != native || !armed || unsupported != null) return;
                try { retain("preRender", capturing || Time.frameCount != lastFrame); }
                catch (Exception ex) { unsupported = "preRender-exception:" + ex.GetType().Name + ":" + ex.Message; }
            }
            /// <summary>
            /// lastFrame changes only here. For a new frame 100 with lastFrame 99, pre-cull,
            /// pre-render and post-render all pass true, and then lastFrame becomes 100, frames
            /// goes from 0 to 1 and 100 is added to firstFrames. Only the first two such frames are
            /// recorded.
            /// </summary>
            internal void OnPostRender(Camera c)
            {
                if (c != native || !armed || unsupported != null) return;
                try
                {
                    retain("postRender", capturing || Time.frameCount != lastFrame);
                    if (capturing) { captureCallbacks++; postFrame = Time.frameCount; }
                    else if (Time.frameCount != lastFrame)
                    {
                        lastFrame = Time.frameCount;
                        if (frames < 2) { frames++; firstFrames.Add(lastFrame); }
                    }
                }
                catch (Exception ex) { unsupported = "postRender-exception:" + ex.GetType().Name + ":" + ex.Message; }
            }
        }

        sealed partial class OwnColliderFilter { public CapsuleCollider capsule; public CharacterBody body; public Func<Collider, bool> own;
            /// <summary>
            /// IsChildOf also counts the transform itself, so the body root and model root are
            /// treated as own colliders. The model transform is tested separately in case it sits
            /// outside the body hierarchy.
            /// </summary>
            internal bool IsOwnCollider(Collider c) { return c == capsule || c.transform.IsChildOf(body.transform) ||
                        (body.modelLocator && body.modelLocator.modelTransform && c.transform.IsChildOf(body.modelLocator.modelTransform)); } }
    }
}
