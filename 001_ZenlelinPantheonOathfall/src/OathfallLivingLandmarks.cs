/*
 * Decorates an existing level layout with generated meshes: three landmark sculptures on named
 * terrain zones, small animated shell creatures and eggs at nest sites, symbol inlays near secret
 * supports, and up to three rock cascades hanging off zone rims. Build attaches one child object
 * per geometry root and runs Create, which finds placement points by raycasting the level's named
 * MeshColliders. Create adds triangles to Sculpt buffers and turns each buffer into its own child
 * mesh through Add. Clear and Site reject any spot near the entry, the teleporter, navigation
 * anchors, routes or jump pad paths. Every texture, material and mesh created is listed in
 * resources and destroyed in OnDestroy. Update only rewrites the creature mesh from a stored copy
 * of its resting vertices.
 */
using System;
using System.Collections.Generic;
using RoR2;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall {
    /// <summary>Unique life attached to the final stable layout: three landmark sculptures, small animated
    /// shell beetles, nest remnants, secret clue inlays and supported rock cascades. Only the landmark
    /// sculptures carry colliders; the creatures never block movement or interaction.</summary>
    public sealed class OathfallLivingLandmarks : MonoBehaviour {
        /// <summary>
        /// Objects this component owns; OnDestroy destroys each one, so anything created at runtime
        /// must be added here.
        /// </summary>
        private readonly List<UnityEngine.Object> resources = new List<UnityEngine.Object>();
        /// <summary>
        /// One entry per creature, each naming a contiguous vertex range inside critterMesh.
        /// </summary>
        private readonly List<Beetle> beetles = new List<Beetle>();
        /// <summary>
        /// Set only when at least one creature was placed; Update does nothing while it is null.
        /// </summary>
        private Mesh critterMesh;
        /// <summary>
        /// rest holds the creature mesh's resting vertices and animated is a buffer of the same
        /// length reused on every tick. Their indices match Beetle.first because Add keeps vertices
        /// in Sculpt order.
        /// </summary>
        private Vector3[] rest, animated;
        /// <summary>
        /// Time.time after which Update may run again; it throttles the creature animation.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// When true, creature animation, dynamic mesh marking and the cascade flow component are
        /// skipped, and the flag is passed to the water material.
        /// </summary>
        private bool reduced;
        /// <summary>
        /// Counters filled during Create and reported in its log line. waterfalls also caps
        /// BuildFalls at three cascades.
        /// </summary>
        public int landmarks, waterfalls, clueGroups, critterCount, triangles, vertices;
        /// <summary>
        /// Set only when BuildFalls accepts the route-facing patch. Eye is the viewing point found
        /// by TryRouteFacingCascade, and Aim is the patch's middle (fourth) contact.
        /// </summary>
        public bool RouteFacingCascadeAccepted { get; private set; }
        public Vector3 RouteFacingCascadeEye { get; private set; }
        public Vector3 RouteFacingCascadeAim { get; private set; }

        /// <summary>
        /// Returns null if either input is missing. Returns the existing child if this geometry was
        /// already decorated, so repeated calls build nothing new.
        /// </summary>
        public static GameObject Build(GameObject geometry, Material nativeStone, bool reducedEffects = false) {
            if (!geometry || !nativeStone) {
                return null;
            }
            // Transform.Find with a plain name searches direct children only, so a decoration
            // nested deeper would not be found.
            Transform existing = geometry.transform.Find("OathfallLivingLandmarks");
            if (existing) {
                return existing.gameObject;
            }
            GameObject owner = new GameObject("OathfallLivingLandmarks");
            owner.transform.SetParent(geometry.transform, false);
            OathfallLivingLandmarks behaviour = owner.AddComponent<OathfallLivingLandmarks>();
            // Must be set before Create runs, because Create and Add read it to choose dynamic
            // meshes and cascade effects.
            behaviour.reduced = reducedEffects;
            try {
                behaviour.Create(geometry, nativeStone);
                return owner;
            } catch {
                // On any failure the partly built owner and its children are destroyed and the
                // exception is rethrown, so the caller never receives a half-built decoration.
                UnityEngine.Object.Destroy(owner);
                throw;
            }
        }

        private void Create(GameObject geometry, Material source) {
            // Six colours per palette, matching the count of 6 that Sculpt passes to
            // OathfallDetailPalette.UV, so the colour indices used below range from 0 to 5.
            Color[] patina = {
                new Color(0.45f, 0.48f, 0.44f), new Color(0.28f, 0.37f, 0.39f), new Color(0.62f, 0.45f, 0.23f),
                new Color(0.30f, 0.23f, 0.18f), new Color(0.20f, 0.37f, 0.42f), new Color(0.71f, 0.72f, 0.62f)
            };
            Color[] warm = {
                new Color(0.64f, 0.64f, 0.54f), new Color(0.47f, 0.57f, 0.56f), new Color(0.74f, 0.59f, 0.34f),
                new Color(0.48f, 0.41f, 0.30f), new Color(0.43f, 0.58f, 0.58f), new Color(0.81f, 0.80f, 0.70f)
            };
            Texture2D palette = OathfallDetailPalette.Create("Oathfall-landmark-patina", patina, warm);
            resources.Add(palette);
            // Works on a new material built from the source, so the property changes below do not
            // alter the level's own stone material.
            Material mat = new Material(source) { name = "Oathfall-native-landmark-patina" };
            resources.Add(mat);
            OathfallDetailPalette.Bind(mat, palette);
            // Each override applies only when the shader exposes that property. This turns
            // emission off and lowers specular for the patina copy.
            if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 0.0f);
            if (mat.HasProperty("_EmTex")) mat.SetTexture("_EmTex", Texture2D.blackTexture);
            if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", Color.black);
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.13f);
            // The true argument includes inactive children, so zones on disabled objects can still
            // be found by name.
            MeshCollider[] sources = geometry.GetComponentsInChildren<MeshCollider>(true);
            // Each landmark is skipped without error if its zone collider is missing or no flat,
            // clear site is found. landmarks therefore counts only those actually built.
            MakeLandmark(sources, "east-shard-flats", 0, "Split-crystal-orchard", mat);
            MakeLandmark(sources, "west-rib", 1, "Collapsed-oath-shrine", mat);
            MakeLandmark(sources, "outer-geode", 2, "Petrified-root-cathedral", mat);
            // Eggs and creatures go into separate buffers so that Update rewrites only the
            // creature mesh, while the eggs stay in a static mesh.
            OathfallLivingLandmarks.Sculpt shell = new OathfallLivingLandmarks.Sculpt(transform);
            OathfallLivingLandmarks.Sculpt nestFaceShell = new OathfallLivingLandmarks.Sculpt(transform);
            string[] nestSites = { "west-rift-yard", "underroot-gallery", "stem-fork" };
            foreach (string site in nestSites) {
                MeshCollider support = Find(sources, site);
                // A site needs a 4 m clearance here, which is far smaller than the 10 m used for
                // landmarks.
                if (!support || !Site(support, site, 4.0f, out Vector3 center)) continue;
                for (int egg = 0; egg < 5; egg++) {
                    // Five small egg tubes spread along x from -0.30 to 0.34 in 0.16 steps. For
                    // egg 2 this gives x = 0.02 and z = sin(3.4) × 0.23 ≈ -0.059.
                    Vector3 point = center + new Vector3(egg * 0.16f - 0.3f, 0.06f, Mathf.Sin(egg * 1.7f) * 0.23f);
                    shell.Tube(point, point + new Vector3(0.35f, 0.08f, 0.17f), 0.035f, 0.020f, 3, 6);
                }
                for (int n = 0; n < 3; n++) {
                    // Three probes at x offsets -0.52, 0 and +0.52. A creature is placed only if
                    // the ground below and 0.5 m to either side all hit and lie within 0.04 m in
                    // height, so each body sits on level ground.
                    Vector3 probe = center + new Vector3((n - 1) * 0.52f, 0.10f, 0.40f);
                    if (!Sample(support, probe, out RaycastHit ground) ||
                        !Sample(support, probe + Vector3.right * 0.5f, out RaycastHit beside) ||
                        !Sample(support, probe - Vector3.right * 0.5f, out RaycastHit left) ||
                        Mathf.Abs(beside.point.y - ground.point.y) > 0.04f ||
                        Mathf.Abs(left.point.y - ground.point.y) > 0.04f) continue;
                    Vector3 p = ground.point + Vector3.up * 0.10f;
                    // Records where this creature's vertices begin in the buffer. The count taken
                    // after its body, head and legs forms its Beetle range.
                    int first = nestFaceShell.points.Count;
                    nestFaceShell.Shell(p, new Vector3(0.15f, 0.10f, 0.22f), 1);
                    nestFaceShell.Shell(p + Vector3.forward * 0.22f, new Vector3(0.08f, 0.055f, 0.09f), 2);
                    // Six legs, three on each side, each a thin tube running from under the body
                    // down to a foot 0.065 below its centre.
                    for (int side = -1; side <= 1; side += 2) {
                        for (int leg = 0; leg < 3; leg++) {
                            Vector3 foot = p + new Vector3(side * 0.24f, -0.065f, (leg - 1) * 0.13f);
                            nestFaceShell.Tube(p + new Vector3(side * 0.1f, 0.0f, (leg - 1) * 0.1f), foot, 0.018f, 0.009f, 3, 6);
                        }
                    }
                    // The motion direction is converted to local space because the buffer stores
                    // local points. The phase n × 1.9 + critterCount desynchronises creatures; the
                    // first creature at a second site after three placed gets phase 0 + 3 = 3.
                    beetles.Add(new Beetle{ first = first, count = nestFaceShell.points.Count - first,
                        direction = transform.InverseTransformVector(Vector3.right * 0.3f), phase = n * 1.9f + critterCount });
                    critterCount++;
                }
            }
            Add("Nest-remnants-and-approach-clues", shell, mat, false, false);
            // The creature mesh is marked dynamic only when effects are not reduced. If no
            // creature was placed, Add returns null and the animation stays off.
            critterMesh = Add("Local-shell-beetles", nestFaceShell, mat, false, !reduced);
            if (critterMesh) {
                // Mesh.vertices returns a new array, so rest is a copy that Update can add offsets
                // to without drifting.
                rest = critterMesh.vertices;
                animated = new Vector3[rest.Length];
            }
            BuildClues(geometry, mat);
            BuildFalls(sources, mat);
            Debug.Log("[Oathfall] Living landmarks=" + landmarks + " smallBeetles=" + critterCount +
                " supportedRockCascades=" + waterfalls + " secretClueGroups=" + clueGroups +
                " vertices=" + vertices + " triangles=" + triangles + " reducedEffects=" + reduced);
        }

        /// <summary>
        /// Builds one landmark on the named zone using a 10 m clearance. kind 0 makes leaning
        /// crystals, 1 a shrine with fallback blocks, and any other value a ring of root ribs. Only
        /// this method adds a solid mesh.
        /// </summary>
        private void MakeLandmark(MeshCollider[] sources, string zoneName, int kind, string label, Material material) {
            MeshCollider support = Find(sources, zoneName);
            if (!support || !Site(support, zoneName, 10.0f, out Vector3 center)) return;
            OathfallLivingLandmarks.Sculpt sculpt = new OathfallLivingLandmarks.Sculpt(transform);
            if (kind == 0) {
                // Five crystals at x offsets -4.2 to 4.2 in 2.1 m steps. Their z alternates
                // between -1.0 and 1.4 through (crystal % 2) × 2.4 - 1.0.
                float[] heights = { 3.8f, 2.2f, 4.5f, 1.3f, 3.1f };
                for (int crystal = 0; crystal < 5; crystal++) {
                    float j = (crystal - 2) * 2.10f, k = (crystal % 2) * 2.4f - 1.0f;
                    if (!Sample(support, center + new Vector3(j, 0.0f, k), out RaycastHit hit)) continue;
                    // The base is sunk 0.08 m below the sampled surface so no gap shows under the
                    // sweep.
                    Vector3 bottom = hit.point - Vector3.up * 0.08f;
                    float height = heights[crystal];
                    Vector3[] centers = new Vector3[7];
                    float[] radii = new float[7];
                    // Seven stations lean the trunk back along -x and -z quadratically while the
                    // radius shrinks from 0.48 toward 0.02. At station 3, u = 0.5, the centre is
                    // offset (-0.155, 0.5 × height, -0.05) and the radius is about 0.48 - 0.46 ×
                    // 0.5^0.83 ≈ 0.221.
                    for (int station = 0; station < 7; station++) {
                        float u = station / 6.0f;
                        centers[station] = bottom + new Vector3(-0.62f * u * u, height * u, -0.20f * u * u);
                        radii[station] = Mathf.Lerp(0.48f, 0.020f, Mathf.Pow(u, 0.83f));
                    }
                    sculpt.Sweep(centers, radii, 1, 7);
                    Vector3[] crown = new Vector3[5];
                    float[] crownRadii = new float[5];
                    // A side crown starts at 43% of the crystal height and rises to 88% while
                    // bending toward +x, tapering from 0.235 to 0.015.
                    for (int station = 0; station < 5; station++) {
                        float u = station / 4.0f;
                        crown[station] = bottom + new Vector3(0.75f * u * u, height * (0.43f + 0.45f * u), 0.13f * u);
                        crownRadii[station] = Mathf.Lerp(0.235f, 0.015f, u);
                    }
                    sculpt.Sweep(crown, crownRadii, 1, 7);
                    // The end radius of 0 makes this a cone leaning outward from the crystal's
                    // foot.
                    sculpt.Tube(bottom + new Vector3(-0.15f, 0.08f, 0.40f), bottom + new Vector3(-0.65f, 0.75f, 0.75f), 0.24f, 0.0f, 2, 5);
                }
            } else if (kind == 1) {
                // When the native shrine cannot be built, three solid accents stand in for it.
                if (!OathfallNativeLandmarkArt.TryBuildShrine(base.transform.parent.gameObject, support, center, out _, out string nativeReason)) {
                    // The fallback blocks are added only when TryBuildShrine fails. Its geometry
                    // argument is this object's parent, which Build set to the geometry root.
                    Debug.Log("[Oathfall] Native shrine replacement rejected; original three solid accents retained: " + nativeReason);
                    sculpt.Box(center + new Vector3(-3.0f, 1.7f, 0), new Vector3(0.85f, 3.4f, 1.2f), Quaternion.Euler(0, -8, 0), 0);
                    sculpt.Box(center + new Vector3(-3.0f, 3.55f, 0), new Vector3(1.25f, 0.38f, 1.5f), Quaternion.identity, 5);
                    sculpt.Box(center + new Vector3(0.7f, 0.48f, 1.2f), new Vector3(5.8f, 0.8f, 1.2f), Quaternion.Euler(5, 21, -7), 0);
                }
                // The low slab, spikes and drops below are added whether or not the shrine was
                // built.
                sculpt.Box(center + new Vector3(0.0f, 0.32f, -1.7f), new Vector3(2.7f, 0.55f, 1.6f), Quaternion.Euler(-7, 0, 3), 0);
                for (int spike = 0; spike < 5; spike++)
                    sculpt.Box(center + new Vector3((spike - 2) * 0.43f, 0.65f, -1.7f), new Vector3(0.11f, 0.05f, 0.60f), Quaternion.Euler(0, spike % 2 == 0 ? 25.0f : -25.0f, 0), 2);
                for (int drop = 0; drop < 4; drop++) {
                    Vector3 p = center + new Vector3(drop * 0.44f - 1.2f, 0.09f, -3.0f);
                    sculpt.Tube(p, p + Vector3.up * (0.22f + drop * 0.04f), 0.12f, 0.09f, 2, 6);
                }
            } else {
                // Six ribs are placed: three columns at z -2.9, 0 and 2.9, each with one rib at x
                // = -3 and one at x = +3. A rib whose ground sample misses is skipped.
                for (int column = 0; column < 3; column++) {
                    for (int side = -1; side <= 1; side += 2) {
                        if (!Sample(support, center + new Vector3(side * 3.0f, 0, (column - 1) * 2.9f), out RaycastHit hit)) continue;
                        Vector3 p = hit.point - Vector3.up * 0.12f;
                        // Each column has its own height and inward reach; the middle column rises
                        // 5.05 m and leans 2.2 m.
                        float crown = column == 1 ? 5.05f : (column == 0 ? 4.65f : 5.6f);
                        float outward = column == 1 ? 2.2f : (column == 0 ? 1.75f : 2.65f);
                        Vector3[] rib = new Vector3[9];
                        float[] radii = new float[9];
                        for (int j = 0; j < 9; j++) {
                            float u = j / 8.0f;
                            // Each rib leans toward the centre, opposite its side, as u², while
                            // its height follows 1 - (1 - u)^1.45 and climbs steeply before
                            // flattening. At u = 0.5 on the middle column this gives x = -side ×
                            // 0.55 and y ≈ 0.634 × 5.05 ≈ 3.20.
                            rib[j] = p + new Vector3(-side * outward * u * u,
                                crown * (1.0f - Mathf.Pow(1.0f - u, 1.45f)), 0.0f);
                            radii[j] = Mathf.Lerp(0.67f, 0.045f, Mathf.Pow(u, 0.80f));
                        }
                        sculpt.Sweep(rib, radii, 0, 8);
                        Vector3[] branches = new Vector3[4];
                        float[] branchRadii = new float[4];
                        for (int branch = 0; branch < 4; branch++) {
                            float u = branch / 3.0f;
                            branches[branch] = p + new Vector3(side * 1.3f * (1f - u) * (1f - u),
                                0.02f + 1.68f * u, -0.6f * (1f - u));
                            branchRadii[branch] = Mathf.Lerp(0.18f, 0.27f, u);
                        }
                        sculpt.Sweep(branches, branchRadii, 0, 6);
                    }
                }
                sculpt.Box(center + new Vector3(0.0f, 0.24f, 0.0f), new Vector3(1.4f, 0.45f, 2.2f), Quaternion.Euler(0, 14, 0), 5);
            }
            // The only solid Add call, so landmark sculptures are the only generated meshes that
            // cast shadows and get a MeshCollider.
            Add(label, sculpt, material, true, false);
            landmarks++;
        }

        private void BuildClues(GameObject geometry, Material material) {
            // Place symbols just off each secret support's sampled stone surface, skipping steep slopes.
            Vector3[] anchors = { new Vector3(182.30f, 36.00f, -168.05f), new Vector3(-113.40f, 62.00f, 29.26f), new Vector3(-201.62f, 108.00f, 241.01f) };
            OathfallLivingLandmarks.Sculpt shapes = new OathfallLivingLandmarks.Sculpt(transform);
            // Each secret support is looked up among the geometry's direct children by name and
            // paired with the anchor of the same index. Supports that are missing or have no
            // MeshCollider are skipped.
            for (int index = 0; index < OathfallSecrets.Supports.Length; index++) {
                Transform support = geometry.transform.Find(OathfallSecrets.Supports[index]);
                MeshCollider hull = support ? support.GetComponent<MeshCollider>() : null;
                if (!hull) continue;
                bool added = false;
                for (int symbol = 0; symbol < 3; symbol++) {
                    // Three symbol spots lie along +x at 2.7, 3.5 and 4.3 m from the anchor.
                    Vector3 desired = anchors[index] + Vector3.right * (2.7f + symbol * 0.8f);
                    // A normal.y below 0.72 means a slope steeper than about 44 degrees, and such
                    // spots are skipped.
                    if (!Sample(hull, desired, out RaycastHit hit) || hit.normal.y < 0.72f) continue;
                    // The symbol is lifted 0.025 m off the surface along its normal so it does not
                    // sink into the rock.
                    Vector3 p = hit.point + hit.normal * 0.025f;
                    // On flat ground Cross(up, forward) is +x, so the 0.4 m bar runs across the
                    // slope. A tapered spike then points 0.15–0.30 m toward +z.
                    Vector3 d = Vector3.Cross(hit.normal, Vector3.forward).normalized;
                    shapes.Tube(p - d * 0.20f, p + d * 0.20f, 0.026f, 0.026f, 2, 5);
                    shapes.Tube(p + Vector3.forward * 0.15f, p + Vector3.forward * 0.30f, 0.04f, 0.010f, 5, 5);
                    added = true;
                }
                // A group counts once per support that received at least one symbol.
                if (added) clueGroups++;
            }
            Add("Weathered-secret-inlay-traces", shapes, material, false, false);
        }

        /// <summary>
        /// Walks the draft zones in order and stops after three cascades. Each zone gets at most
        /// one cascade, taken from the first rim direction that passes every test. The plain
        /// cascades go into the wet and rock buffers; the route-facing variant is used for the
        /// underroot zone only.
        /// </summary>
        private void BuildFalls(MeshCollider[] sources, Material material) {
            OathfallLivingLandmarks.Sculpt rock = new OathfallLivingLandmarks.Sculpt(transform);
            OathfallLivingLandmarks.Sculpt wet = new OathfallLivingLandmarks.Sculpt(transform);
            bool cascadeApproachAttempted = false;
            foreach (FullscaleDraft.DraftZone zone in Zenlelin.Pantheon.Oathfall.FullscaleDraft.OathfallDraftTerrain.Zones) {
                if (waterfalls >= 3) {
                    break;
                }
                MeshCollider source = Find(sources, zone.id);
                if (!source) continue;
                for (int slot = 0; slot < 24; slot++) {
                    // 24 slots at π/12 give 15-degree steps; slot 6 faces +z. The rim point sits
                    // at 98.5% of the zone's elliptical radii.
                    float angle = slot * Mathf.PI / 12.0f;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    Vector3 rim = zone.center + new Vector3(direction.x * zone.radius.x * 0.985f, 0, direction.z * zone.radius.y * 0.985f);
                    // The rim must be hit and keep a 4 m clearance from routes, pads and anchors.
                    if (!Sample(source, rim, out RaycastHit contact) || !Clear(contact.point, 4.0f)) continue;
                    // Only rims with a real drop beyond them can carry a cascade.
                    if (Sample(source, contact.point + direction * 4.0f, out RaycastHit behind) && behind.point.y > contact.point.y - 2.0f) continue;
                    List<Vector3> freshContacts = new List<Vector3>();
                    List<Vector3> freshNormals = new List<Vector3>();
                    for (int robe = 0; robe < 12; robe++) {
                        // Survey the native wall face downward from outside the rim, stopping at the first
                        // station without steep, even backing.
                        Vector3 outside = contact.point + direction * 8.0f - Vector3.up * (0.5f + robe * 0.8f);
                        // Rays go horizontally back toward the zone from 8 m outside, one station
                        // every 0.8 m starting 0.5 m below the rim. A miss within 12 m, or a
                        // surface with |normal.y| above 0.88, ends the survey.
                        if (!source.Raycast(new Ray(outside, -direction), out RaycastHit wall, 12.0f) || Mathf.Abs(wall.normal.y) > 0.88f) break;
                        Vector3 offset = Vector3.Cross(Vector3.up, direction).normalized * 0.58f;
                        // Probes 0.58 m to either side must hit within 0.2 m of the centre
                        // distance, so each station has about 1.16 m of even wall behind it.
                        if (!source.Raycast(new Ray(outside - offset, -direction), out RaycastHit left, 12.0f) ||
                            !source.Raycast(new Ray(outside + offset, -direction), out RaycastHit right, 12.0f) ||
                            Mathf.Abs(left.distance - wall.distance) > 0.2f || Mathf.Abs(right.distance - wall.distance) > 0.2f) break;
                        // Contacts are pushed 0.045 m off the wall along its normal, and the bare
                        // normals are kept for the wet backing.
                        freshContacts.Add(wall.point + wall.normal * 0.045f);
                        freshNormals.Add(wall.normal);
                    }
                    // A cascade needs at least seven stations, so its wall must reach at least 5.3
                    // m below the rim (0.5 + 6 × 0.8).
                    if (freshContacts.Count < 7) continue;
                    Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
                    bool accepted = false;
                    // The route-facing patch is tried only once, and only after the
                    // underroot-gallery zone has produced a qualifying cascade of its own.
                    if (!cascadeApproachAttempted && zone.id == "underroot-gallery") {
                        cascadeApproachAttempted = true;
                        List<Vector3> approachContacts, approachNormals;
                        Vector3 approachSide, approachEye;
                        string approachReason;
                        if (TryRouteFacingCascade(sources, out approachContacts, out approachNormals,
                                out approachSide, out approachEye, out approachReason)) {
                            // A successful candidate has exactly seven contacts and this group has
                            // at least seven, so the candidate replaces the group without adding
                            // vertices.
                            if (approachContacts.Count > freshContacts.Count) {
                                throw new InvalidOperationException("Route seep would increase existing cascade mesh budget");
                            }
                            // The route-facing patch replaces the underroot contacts without adding a group.
                            freshContacts = approachContacts;
                            freshNormals = approachNormals;
                            side = approachSide;
                            accepted = true;
                            RouteFacingCascadeAccepted = true;
                            RouteFacingCascadeEye = approachEye;
                            RouteFacingCascadeAim = freshContacts[3];
                            Debug.Log("[Oathfall] Route-facing cascade accepted: " + approachReason +
                                " eye=" + approachEye.ToString("F6") + " aim=" + RouteFacingCascadeAim.ToString("F6") +
                                " replaces=underroot-gallery totalGroupsUnchanged=True nativeVisibilityStillRequiresFrame=True");
                        } else {
                            Debug.LogWarning("[Oathfall] Route-facing cascade REJECTED; original underroot group retained: " + approachReason);
                        }
                    }
                    // The accepted patch uses the tapered rivulet. Otherwise each step gets a 0.55
                    // m half-width wet ribbon 0.02 m behind the contacts, a flow ribbon whose
                    // half-width cycles 0.16, 0.195, 0.23, and on even steps a thin strip offset
                    // 0.31 m sideways.
                    if (accepted) AddRouteRivulet(wet, rock, freshContacts, freshNormals, side);
                    else for (int sample = 1; sample < freshContacts.Count; sample++) {
                        wet.Ribbon(freshContacts[sample - 1] - freshNormals[sample - 1] * 0.020f,
                            freshContacts[sample] - freshNormals[sample] * 0.020f, side * 0.55f, 1);
                        // The rock buffer holds the flowing sheets and is later drawn with the
                        // water material; wet holds the darker backing in the stone material.
                        rock.Ribbon(freshContacts[sample - 1], freshContacts[sample], side * (0.16f + 0.035f * (sample % 3)), 4);
                        if (sample % 2 == 0) rock.Ribbon(freshContacts[sample - 1] + side * 0.31f, freshContacts[sample] + side * 0.31f, side * 0.045f, 5);
                    }
                    // Counted once per zone; the break moves on to the next zone after the first
                    // accepted slot.
                    waterfalls++;
                    break;
                }
            }
            if (!cascadeApproachAttempted) {
                Debug.LogWarning("[Oathfall] Route-facing cascade NOT ATTEMPTED: no qualifying original underroot group; original selection retained, candidateAccepted=False");
            }
            // wet and rock are filled together, so an empty rock buffer means no cascade was
            // placed and the water material is never created.
            if (rock.points.Count == 0) return;
            Add("Wet-rock-cascade-backing", wet, material, false, false);
            Material water = OathfallWaterSurface.Create("Oathfall-native-rock-cascade-flow", reduced, true);
            resources.Add(water);
            // Replaces the palette UVs from Tri with a world-space projection that the water
            // material can scroll. A vertex at world (10, 5, 0) gets UV (3.1, 1.1).
            for (int i = 0; i < rock.points.Count; i++) {
                Vector3 world = transform.TransformPoint(rock.points[i]);
                rock.uv[i] = new Vector2(world.x * 0.31f + world.z * 0.43f, world.y * 0.22f);
            }
            Mesh generatedMesh = Add("Distant-rock-contact-cascades", rock, water, false, false);
            // Finds the child by the name Add just gave it.
            Transform child = transform.Find("Distant-rock-contact-cascades");
            // The flow component is added only on an active network client with a real graphics
            // device and with effects not reduced.
            if (generatedMesh && child && !reduced && NetworkClient.active &&
                SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
                child.gameObject.AddComponent<OathfallCascadeFlow>().Initialize(generatedMesh, water);
            }
        }

        /// <summary>
        /// The water parameter receives BuildFalls' rock buffer. Every segment i joins station i -
        /// 1 to i. The wet ribbon sits 0.02 m behind the flow ribbon, and on i = 2, 4 and 6 a thin
        /// thread is drawn from 18% to 78% of the segment.
        /// </summary>
        private static void AddRouteRivulet(OathfallLivingLandmarks.Sculpt wet, OathfallLivingLandmarks.Sculpt water,
            List<Vector3> contacts, List<Vector3> normals, Vector3 side) {
            // Seven stations with fixed lateral offsets; the wet half-width tapers from 0.015 up to 0.22 and
            // recedes to 0.012. The flow sheet sits just above a separate, darker wet backing.
            if (contacts.Count != 7 || normals.Count != 7) {
                // Both lists must hold seven entries because the offset and width tables are
                // indexed by station.
                throw new InvalidOperationException("Route rivulet requires its exact seven accepted backing stations");
            }
            float[] offsets = { 0.0f, 0.035f, -0.025f, 0.045f, -0.015f, -0.035f, 0.0f };
            float[] wetHalf = { 0.015f, 0.085f, 0.16f, 0.22f, 0.115f, 0.065f, 0.012f };
            float[] flowHalf = { 0.025f, 0.12f, 0.085f, 0.16f, 0.10f, 0.13f, 0.02f };
            for (int i = 1; i < 7; i++) {
                int a = i - 1;
                Vector3 start = contacts[a] + side * offsets[a], end = contacts[i] + side * offsets[i];
                Vector3 startSide = side * wetHalf[a], endSide = side * wetHalf[i];
                wet.TaperedRibbon(start - normals[a] * 0.020f, end - normals[i] * 0.020f, startSide, endSide, 1);
                water.TaperedRibbon(start, end, side * flowHalf[a], side * flowHalf[i], 4);
                if (i % 2 == 0) {
                    // Threads sit on alternating sides: i = 2 runs from +0.105 to +0.108, i = 4
                    // from -0.125 to -0.096, and i = 6 from +0.145 to +0.084 times side.
                    float sign = i == 4 ? -1.0f : 1.0f;
                    Vector3 start2 = Vector3.Lerp(start, end, 0.18f) + side * (sign * (0.085f + 0.010f * i));
                    Vector3 end2 = Vector3.Lerp(start, end, 0.78f) + side * (sign * (0.12f - 0.006f * i));
                    water.TaperedRibbon(start2, end2, side * 0.004f, side * 0.010f, 5);
                }
            }
            // The fixed figures match the geometry drawn: 6 wet and 9 flow tapered ribbons at 4
            // triangles each give 60 triangles and 180 vertices. The largest wet reach is 0.22 +
            // 0.045 = 0.265.
            Debug.Log("[Oathfall] Route rivulet silhouette stations=7 wetSegments=6 flowSegments=6 interruptedThreads=3 wetMaxHalfExtent=0.265 previousScreenedHalfExtent=0.55 triangles=60 vertices=180 existingMaterials=True nativeVisualAcceptancePending=True");
        }

        /// <summary>
        /// Checks a fixed wall patch against the current level: standing spot, body and camera
        /// room, wall shape, facing, lines of sight, walking routes and every pad trajectory. The
        /// first failure sets reason and returns false; outputs are set first so every exit leaves
        /// them defined.
        /// </summary>
        private bool TryRouteFacingCascade(MeshCollider[] sources, out List<Vector3> contacts, out List<Vector3> normals,
            out Vector3 side, out Vector3 eye, out string reason) {
            contacts = new List<Vector3>();
            normals = new List<Vector3>();
            eye = side = Vector3.zero;
            reason = "unverified";
            // Use only the named native wall and tread supports.
            MeshCollider wall = Find(sources, "west-middle-upper-carved-root-shell");
            MeshCollider tread = Find(sources, "west-middle-upper-mineral-ridge");
            if (!wall || !tread) {
                reason = "current named wall/tread unavailable";
                return false;
            }
            // Syncs moved transforms into the physics scene so the raycasts and capsule checks
            // below see the current collider positions.
            Physics.SyncTransforms();
            Vector3 floorProbe = new Vector3(-35.4628f, 69.7041f, 131.4395f);
            // A 2 m downward ray from 1 m above the probe must hit the tread on a floor flatter
            // than normal.y 0.90, no more than 0.3 m from the probe height.
            if (!tread.Raycast(new Ray(floorProbe + Vector3.up, Vector3.down), out RaycastHit foot, 2.0f) ||
                foot.normal.y < 0.90f || Mathf.Abs(foot.point.y - floorProbe.y) > 0.3f) {
                reason = "recorded natural route station66 no longer supported";
                return false;
            }
            // The eye sits 1.7 m above the foot. The body capsule (radius 0.65, from 0.72 to 1.92
            // m) and a thinner camera capsule up to the eye must not touch world geometry.
            eye = foot.point + Vector3.up * 1.7f;
            if (Physics.CheckCapsule(foot.point + Vector3.up * 0.72f, foot.point + Vector3.up * 1.92f, 0.65f,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                Physics.CheckCapsule(foot.point + Vector3.up * 0.55f, eye, 0.25f,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                reason = "actual route survivor/camera capsule obstructed";
                return false;
            }

            // This fixed horizontal direction serves as the expected wall normal; side is the
            // horizontal axis across the patch.
            Vector3 towardEye = new Vector3(-0.9813823f, 0, -0.1920646f);
            Vector3 wallNormal = towardEye.normalized;
            side = Vector3.Cross(Vector3.up, wallNormal).normalized;
            float worstFootDepth = 0.0f, worstWallFacing = 1.0f;
            // Seven stations step down 0.8 m each from y 75.3 to 70.5. Each ray starts 1 m out and
            // travels up to 2 m back toward the wall.
            for (int station = 0; station < 7; station++) {
                Vector3 fabricCenter = new Vector3(-22.219065f, 75.3f - station * 0.8f, 134.10844f);
                Vector3 start = fabricCenter - wallNormal * 0.045f, end = fabricCenter + wallNormal;
                // The centre hit must be near vertical (|normal.y| ≤ 0.10), within about 14
                // degrees of the expected normal (dot ≥ 0.97) and within 0.2 m of the expected
                // surface point.
                if (!wall.Raycast(new Ray(end, -wallNormal), out RaycastHit middle, 2.0f) ||
                    Mathf.Abs(middle.normal.y) > 0.10f || Vector3.Dot(middle.normal, wallNormal) < 0.97f ||
                    Vector3.Distance(middle.point, start) > 0.20f) {
                    reason = "current wall center/normal changed at station " + station;
                    return false;
                }
                // Side rays 0.58 m out must agree with the centre within 0.2 m of distance and
                // have matching normals, the same width test BuildFalls applies to its own walls.
                if (!wall.Raycast(new Ray(end - side * 0.58f, -wallNormal), out RaycastHit left, 2.0f) ||
                    !wall.Raycast(new Ray(end + side * 0.58f, -wallNormal), out RaycastHit right, 2.0f) ||
                    Mathf.Abs(left.distance - middle.distance) > 0.20f ||
                    Mathf.Abs(right.distance - middle.distance) > 0.20f ||
                    Vector3.Dot(left.normal, middle.normal) < 0.97f || Vector3.Dot(right.normal, middle.normal) < 0.97f) {
                    reason = "current wall backing width/normal failed at station " + station;
                    return false;
                }
                worstFootDepth = Mathf.Max(worstFootDepth, Mathf.Max(Mathf.Abs(left.distance - middle.distance),
                    Mathf.Abs(right.distance - middle.distance)));
                Vector3 contact = middle.point + middle.normal * 0.045f;
                Vector3 contactNormal = middle.normal;
                Vector3 observerDirection = eye - contact;
                float facing = Vector3.Dot(contactNormal, observerDirection.normalized);
                worstWallFacing = Mathf.Min(worstWallFacing, facing);
                // facing is the cosine between the wall normal and the direction to the eye; 0.85
                // allows about 32 degrees off straight-on.
                if (facing < 0.85f) {
                    reason = "wall patch is not route-facing at station " + station;
                    return false;
                }
                contacts.Add(contact);
                normals.Add(middle.normal);
            }

            // Nine lines of sight from the eye to the top, middle and bottom of the patch must be clear of
            // world geometry.
            foreach (int station in new[] { 0, 3, 6 }) {
                foreach (float width in new[] { -0.58f, 0, 0.58f }) {
                    // Targets sit 0.025 m in front of the wall (0.045 out, 0.02 back), and each
                    // ray stops 0.01 m short, so only geometry between eye and patch can block it.
                    Vector3 target = contacts[station] - normals[station] * 0.02f + side * width;
                    Vector3 aim = eye;
                    Vector3 ray = target - aim;
                    if (Physics.Raycast(aim, ray.normalized, out RaycastHit blocker, Mathf.Max(0.0f, ray.magnitude - 0.01f),
                        RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        reason = "top/middle/bottom whole-patch LOS blocked at " + station + "/" + width + " by " + blocker.collider.name;
                        return false;
                    }
                }
            }

            // Keep the patch clear of the walking routes and of every pad's approach, flight and landing.
            FullscaleNavDraft.FullscaleNavPlan navigation = OathfallStageTerrain.Plan;
            if (navigation == null || navigation.walkingRoutes == null) {
                reason = "current authored route plan unavailable";
                return false;
            }
            // The patch is treated as the segment from its top contact to its bottom contact for
            // every clearance test below.
            Vector3 rainTop = contacts[0];
            Vector3 rainBottom = contacts[6];
            foreach (Vector3[] route in navigation.walkingRoutes) {
                for (int i = 1; i < route.Length; i++) {
                    // Route points are raised 1.25 m to the body centre, and the patch must stay
                    // at least 2 m from every route segment.
                    float distance = CascadeSegmentDistance(rainTop, rainBottom, route[i - 1] + Vector3.up * 1.25f,
                        route[i] + Vector3.up * 1.25f);
                    if (distance < 2.0f) {
                        reason = "patch enters conservative current walking-body volume";
                        return false;
                    }
                }
            }

            float worstPad = float.PositiveInfinity;
            int padCount = 0;
            foreach (FullscaleDraft.DraftPad pad in OathfallStageTerrain.AllPads) {
                padCount++;
                float flightTime = pad.flightTime;
                if (flightTime <= 0.0f) {
                    reason = "invalid current pad flight time";
                    return false;
                }
                // Sample the ballistic flight derived from the pad's endpoints, flight time and gravity.
                Vector3 initialVelocity = (pad.destination - pad.origin) / flightTime - Physics.gravity * (flightTime * 0.5f);
                Vector3 previousFlightPoint = pad.origin + Vector3.up * 0.06f;
                for (int step = 1; step <= 64; step++) {
                    float elapsed = flightTime * step / 64.0f;
                    Vector3 flightPoint = pad.origin + Vector3.up * 0.06f + initialVelocity * elapsed + Physics.gravity * (0.5f * elapsed * elapsed);
                    // The arc is tested as 64 straight chords. Each chord distance is reduced by
                    // |g|·dt²/8, the largest gap between a parabola and its chord over one step,
                    // and must stay at least 6 m.
                    float distance = CascadeSegmentDistance(rainTop, rainBottom, previousFlightPoint, flightPoint)
                        - Physics.gravity.magnitude * (flightTime / 64.0f) * (flightTime / 64.0f) * 0.125f;
                    worstPad = Mathf.Min(worstPad, distance);
                    if (distance < 6.0f) {
                        reason = "patch too close to continuous current pad flight " + pad.id;
                        return false;
                    }
                    previousFlightPoint = flightPoint;
                }
                // The approach run, from approach point to pad origin at body height, must stay 3
                // m from the patch.
                if (CascadeSegmentDistance(rainTop, rainBottom, pad.approach + Vector3.up * 1.25f,
                        pad.origin + Vector3.up * 1.25f) < 3.0f) {
                    reason = "patch enters current pad approach " + pad.id;
                    return false;
                }
                // Horizontal landing velocity sets a stopping distance of speed² / 160 along its
                // direction; a 20 m/s landing gives 400 / 160 = 2.5 m, and the patch must stay 4 m
                // from that run.
                Vector3 destinationVelocity = initialVelocity + Physics.gravity * flightTime;
                destinationVelocity.y = 0.0f;
                Vector3 stoppingPoint = pad.destination + (destinationVelocity.sqrMagnitude > 0.00001f
                    ? destinationVelocity.normalized * (destinationVelocity.sqrMagnitude / 160.0f) : Vector3.zero);
                if (CascadeSegmentDistance(rainTop, rainBottom, pad.destination + Vector3.up * 1.25f,
                        stoppingPoint + Vector3.up * 1.25f) < 4.0f) {
                    reason = "patch enters current pad landing/stopping corridor " + pad.id;
                    return false;
                }
            }
            // Success requires exactly eight pads to have been checked.
            if (padCount != 8) {
                reason = "expected all eight current pad anchors";
                return false;
            }

            reason = "nativeWall=" + wall.name + " stations=7 widthDepthMax=" + worstFootDepth +
                " facingMin=" + worstWallFacing + " routeFoot=" + foot.point.ToString("F6") +
                " pad3DMinimum=" + worstPad + " capsuleAndNineLOS=True";
            return true;
        }

        /// <summary>
        /// Returns the shortest distance between segment p–q and segment a–b, with s and t as
        /// parameters along each. Zero-length segments are handled as points, near-parallel ones
        /// start at s = 0, and a clamped t recomputes s. For p (0,0,0), q (0,2,0), a (1,1,-1), b
        /// (1,1,1): s = t = 0.5, closest points (0,1,0) and (1,1,0), distance 1.
        /// </summary>
        private static float CascadeSegmentDistance(Vector3 p, Vector3 q, Vector3 a, Vector3 b) {
            Vector3 u = q - p, v = b - a, w = p - a;
            float uu = Vector3.Dot(u, u), uv = Vector3.Dot(u, v), vv = Vector3.Dot(v, v);
            float uw = Vector3.Dot(u, w), vw = Vector3.Dot(v, w), s, t;
            if (uu < 0.0000001f) {
                s = 0.0f;
                t = vv > 0.0000001f ? Mathf.Clamp01(vw / vv) : 0.0f;
            } else if (vv < 0.0000001f) {
                t = 0.0f;
                s = Mathf.Clamp01(-uw / uu);
            } else {
                float denominator = uu * vv - uv * uv;
                s = denominator > 0.0000001f ? Mathf.Clamp01((uv * vw - vv * uw) / denominator) : 0.0f;
                t = (uv * s + vw) / vv;
                if (t < 0.0f) { t = 0.0f; s = Mathf.Clamp01(-uw / uu); }
                else if (t > 1.0f) { t = 1.0f; s = Mathf.Clamp01((uv - uw) / uu); }
            }
            return ((w + u * s) - v * t).magnitude;
        }

        /// <summary>
        /// Linear search returning the first collider with exactly this name, or null.
        /// </summary>
        private static MeshCollider Find(MeshCollider[] sources, string name) {
            foreach (MeshCollider source in sources) if (source.name == name) return source;
            return null;
        }

        /// <summary>
        /// Casts straight down from 14 m above the point over 28 m against this one collider only,
        /// so it finds surfaces up to 14 m above or below the point.
        /// </summary>
        private static bool Sample(MeshCollider source, Vector3 point, out RaycastHit hit) {
            return source.Raycast(new Ray(point + Vector3.up * 14.0f, Vector3.down), out hit, 28.0f);
        }

        /// <summary>
        /// Looks for a flat, clear spot inside the zone whose id matches; if several zones share
        /// the id, the last one wins. Probes lie on an ellipse at 69% of the zone radii and are
        /// spread by the golden angle, 2.399963 rad, about 137.5 degrees. The first probe that
        /// passes is returned.
        /// </summary>
        private static bool Site(MeshCollider support, string id, float radius, out Vector3 point) {
            point = Vector3.zero;
            FullscaleDraft.DraftZone zone = null;
            foreach (FullscaleDraft.DraftZone candidate in FullscaleDraft.OathfallDraftTerrain.Zones) if (candidate.id == id) zone = candidate;
            if (zone == null) return false;
            for (int i = 0; i < 64; i++) {
                float a = i * 2.399963f + 0.7f;
                Vector3 probe = zone.center + new Vector3(Mathf.Cos(a) * zone.radius.x * 0.69f, 0.0f, Mathf.Sin(a) * zone.radius.y * 0.69f);
                // The centre must be flatter than normal.y 0.96 and pass Clear with the requested
                // radius.
                if (!Sample(support, probe, out RaycastHit hit) || hit.normal.y < 0.96f || !Clear(hit.point, radius)) continue;
                bool flat = true;
                for (int ring = 0; ring < 12; ring++) {
                    // Twelve ring samples at 65% of the radius, 6.5 m for a 10 m site, must each
                    // be flatter than 0.93 and within 0.25 m of the centre height.
                    Vector3 g = new Vector3(Mathf.Cos(ring * Mathf.PI / 6.0f), 0.0f, Mathf.Sin(ring * Mathf.PI / 6.0f)) * radius * 0.65f;
                    if (!Sample(support, hit.point + g, out RaycastHit sample) || sample.normal.y < 0.93f || Mathf.Abs(sample.point.y - hit.point.y) > 0.25f) { flat = false; break; }
                }
                if (!flat) continue;
                point = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Horizontal distance from p to segment a–b, with every y dropped. Segments shorter than
        /// about 0.03 m, including a == b, are treated as point a.
        /// </summary>
        private static float Distance(Vector3 p, Vector3 a, Vector3 b) {
            p.y = a.y = b.y = 0.0f;
            Vector3 segment = b - a;
            return (p - a - segment * (segment.sqrMagnitude < 0.001f ? 0.0f : Mathf.Clamp01(Vector3.Dot(p - a, segment) / segment.sqrMagnitude))).magnitude;
        }

        /// <summary>
        /// Rejects p when its horizontal distance to any protected feature is under that feature's
        /// margin plus r. With r = 4 that means within 39 m of the entry, 46 m of the teleporter,
        /// 18 m of a navigation anchor or 12 m of a walking route.
        /// </summary>
        private static bool Clear(Vector3 p, float r) {
            if (Distance(p, FullscaleDraft.OathfallDraftTerrain.Entry, FullscaleDraft.OathfallDraftTerrain.Entry) < 35.0f + r ||
                Distance(p, FullscaleDraft.OathfallDraftTerrain.TeleporterCenter, FullscaleDraft.OathfallDraftTerrain.TeleporterCenter) < 42.0f + r) return false;
            foreach (FullscaleDraft.DraftZone zone in FullscaleDraft.OathfallDraftTerrain.Zones) {
                if (Distance(p, zone.navigationAnchor, zone.navigationAnchor) < 14.0f + r) return false;
            }
            foreach (FullscaleDraft.DraftRoute route in FullscaleDraft.OathfallDraftTerrain.GroundRoutes) {
                for (int i = 1; i < route.points.Length; i++) {
                    if (Distance(p, route.points[i - 1], route.points[i]) < route.width * 0.5f + 6.0f + r) return false;
                }
            }
            foreach (Vector3[] route in OathfallStageTerrain.WalkingRoutes) {
                for (int i = 1; i < route.Length; i++) if (Distance(p, route[i - 1], route[i]) < 8.0f + r) return false;
            }
            foreach (FullscaleDraft.DraftPad pad in OathfallStageTerrain.AllPads) {
                if (Distance(p, pad.origin, pad.destination) < 20.0f + r || Distance(p, pad.approach, pad.origin) < 20.0f + r) return false;
                // The landing run uses the pad's horizontal average velocity, displacement over
                // flight time, with the same speed² / 160 stopping length as
                // TryRouteFacingCascade.
                Vector3 v = (pad.destination - pad.origin) / pad.flightTime;
                v.y = 0.0f;
                if (Distance(p, pad.destination, pad.destination + v.normalized * (v.sqrMagnitude / 160.0f)) < 20.0f + r) return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a Sculpt buffer into a child object and returns its mesh, or null with no object
        /// created when the buffer is empty. Sculpt's 48000-vertex cap keeps each mesh within the
        /// 65535-vertex range of Unity's default 16-bit index format.
        /// </summary>
        private Mesh Add(string name, OathfallLivingLandmarks.Sculpt s, Material material, bool solid, bool dynamic) {
            if (s.points.Count == 0) return null;
            Mesh mesh = new Mesh { name = "Oathfall-" + name };
            resources.Add(mesh);
            mesh.SetVertices(s.points);
            mesh.SetTriangles(s.indices, 0);
            mesh.SetUVs(0, s.uv);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Creature offsets are at most 0.3 m, since direction has length 0.3 and wander stays
            // within ±1, so the 0.8 m bounds growth keeps moving vertices inside the culling
            // bounds.
            if (dynamic) {
                mesh.MarkDynamic();
                Bounds b = mesh.bounds;
                b.Expand(0.8f);
                mesh.bounds = b;
            }
            // Every generated child uses the world layer. Only solid children also get a collider
            // and cast shadows.
            GameObject child = new GameObject(name) { layer = RoR2.LayerIndex.world.intVal };
            child.transform.SetParent(transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = solid ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            if (solid) child.AddComponent<MeshCollider>().sharedMesh = mesh;
            // The counters add up every mesh built, including the creature mesh and the cascades.
            triangles += s.indices.Count / 3;
            vertices += s.points.Count;
            return mesh;
        }

        private void Update() {
            // Runs only on an active client with effects on and a creature mesh present, at most
            // once per 0.125 s.
            if (!NetworkClient.active || reduced || !critterMesh || Time.time < nextTick) return;
            // Eight updates per second and no per-frame allocation.
            nextTick = Time.time + 0.125f;
            foreach (Beetle beetle in beetles) {
                float phase = Time.time * 0.6f + beetle.phase;
                // sin(phase) gives the swing, scaled by a smoothstep gate that is 0 whenever
                // sin(0.7·phase) ≤ 0 and 1 once it reaches 0.5, so each creature rests about half
                // the time. When sin(0.7·phase) = 0.25 the gate is smoothstep(0.5) = 0.5.
                float wander = Mathf.Sin(phase) * Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(Mathf.Sin(phase * 0.7f) * 2.0f));
                // Every vertex of the creature buffer belongs to some creature's range, so each
                // tick overwrites the whole animated array before it is assigned.
                for (int i = beetle.first; i < beetle.first + beetle.count; i++) animated[i] = rest[i] + beetle.direction * wander;
            }
            critterMesh.vertices = animated;
        }

        /// <summary>
        /// Unity's null check skips resources already destroyed elsewhere. Clearing the list and
        /// the mesh reference makes Update stop.
        /// </summary>
        private void OnDestroy() {
            foreach (UnityEngine.Object resource in resources) {
                if (resource) UnityEngine.Object.Destroy(resource);
            }
            resources.Clear();
            critterMesh = null;
        }

        /// <summary>
        /// A creature's vertex range in critterMesh, its local motion offset at full swing, and its
        /// time offset.
        /// </summary>
        private sealed class Beetle { internal int first, count; internal Vector3 direction; internal float phase; }

        /// <summary>
        /// Collects an unindexed triangle list: each Tri appends three fresh vertices in the root's
        /// local space. With no shared vertices, RecalculateNormals gives flat faces, and vertices,
        /// indices and uv always stay the same length.
        /// </summary>
        private sealed class Sculpt {
            private readonly Transform root;
            internal readonly List<Vector3> points = new List<Vector3>();
            internal readonly List<int> indices = new List<int>();
            internal readonly List<Vector2> uv = new List<Vector2>();
            internal Sculpt(Transform root) { this.root = root; }
            private void Tri(Vector3 a, Vector3 b, Vector3 c, int color) {
                // Throws before adding, so a buffer can never grow past 48000 vertices; a Sculpt
                // that would exceed this aborts the whole Build.
                if (points.Count + 3 > 48000) throw new InvalidOperationException("Landmark mesh budget exceeded");
                foreach (Vector3 p in new[] { a, b, c }) {
                    indices.Add(points.Count);
                    points.Add(root.InverseTransformPoint(p));
                    // The first UV coordinate selects one of the six palette slots, and the second
                    // repeats with world height every 1 / 0.17 ≈ 5.9 m.
                    uv.Add(OathfallDetailPalette.UV(color, 6, 0.5f, Mathf.Repeat(p.y * 0.17f, 1f)));
                }
            }
            /// <summary>
            /// A quad from a to b, 2 × side wide, drawn twice: the last two triangles repeat the
            /// first two with reversed winding so the strip shows from both faces.
            /// </summary>
            internal void Ribbon(Vector3 a, Vector3 b, Vector3 side, int color) {
                Tri(a - side, b - side, a + side, color);
                Tri(a + side, b - side, b + side, color);
                Tri(a + side, b - side, a - side, color);
                Tri(b + side, b - side, a + side, color);
            }
            /// <summary>
            /// The same double-sided quad, but with separate half-widths at each end to allow
            /// tapering.
            /// </summary>
            internal void TaperedRibbon(Vector3 a, Vector3 b, Vector3 sideA, Vector3 sideB, int color) {
                Tri(a - sideA, b - sideB, a + sideA, color);
                Tri(a + sideA, b - sideB, b + sideB, color);
                Tri(a + sideA, b - sideB, a - sideA, color);
                Tri(b + sideB, b - sideB, a + sideA, color);
            }
            /// <summary>
            /// A capped frustum with one quad per side plus triangle fans at both ends, 4 × sides
            /// triangles in total; a radius of 0 turns that end into a point. The frame is built
            /// from the up axis, or from forward when the tube is nearly vertical.
            /// </summary>
            internal void Tube(Vector3 a, Vector3 b, float ra, float rb, int color, int sides = 6) {
                Vector3 n = (b - a).normalized;
                Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up).normalized, v = Vector3.Cross(n, u);
                for (int i = 0; i < sides; i++) {
                    float a0 = i * Mathf.PI * 2.0f / sides, a1 = (i + 1) * Mathf.PI * 2.0f / sides;
                    Vector3 c0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0), c1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                    Tri(a + c0 * ra, a + c1 * ra, b + c0 * rb, color);
                    Tri(a + c1 * ra, b + c1 * rb, b + c0 * rb, color);
                    Tri(a, a + c1 * ra, a + c0 * ra, color);
                    Tri(b, b + c0 * rb, b + c1 * rb, color);
                }
            }
            /// <summary>
            /// A tube along a polyline of 2 to 9 stations with 5 to 8 sides. Tangents use central
            /// differences, and each ring's frame is the previous ring's u projected onto the new
            /// tangent's plane, so rings do not twist. It yields (stations - 1) × sides × 2 side
            /// triangles plus 2 × sides cap triangles, 98 for a 7-station, 7-sided crystal.
            /// </summary>
            internal void Sweep(Vector3[] centers, float[] radii, int color, int sides) {
                if (centers.Length < 2 || centers.Length > 9 || centers.Length != radii.Length || sides < 5 || sides > 8) {
                    throw new InvalidOperationException("Bounded growth sweep invalid");
                }
                Vector3[,] ring = new Vector3[centers.Length, sides];
                Vector3 previous = Vector3.zero;
                for (int station = 0; station < centers.Length; station++) {
                    Vector3 tangent = (centers[Mathf.Min(station + 1, centers.Length - 1)] - centers[Mathf.Max(0, station - 1)]).normalized;
                    Vector3 u = station == 0 ? Vector3.Cross(tangent, Mathf.Abs(tangent.y) > 0.9f ? Vector3.forward : Vector3.up).normalized
                        : Vector3.ProjectOnPlane(previous, tangent).normalized;
                    // Throws when neighbouring stations coincide (zero tangent), when the carried
                    // axis lines up with a new tangent, or when a radius is not positive.
                    if (tangent.sqrMagnitude < 0.9f || u.sqrMagnitude < 0.9f || radii[station] <= 0.0f) {
                        throw new InvalidOperationException("Degenerate growth sweep");
                    }
                    Vector3 v = Vector3.Cross(tangent, u);
                    previous = u;
                    for (int side = 0; side < sides; side++) {
                        float angle = side * Mathf.PI * 2.0f / sides;
                        ring[station, side] = centers[station] + (u * Mathf.Cos(angle) + v * Mathf.Sin(angle)) * radii[station];
                    }
                }
                for (int station = 0; station < centers.Length - 1; station++) {
                    for (int side = 0; side < sides; side++) {
                        int next = (side + 1) % sides;
                        // Side texture coordinates run along the sweep axis; the caps use its end values.
                        float axisA = (float)station / (centers.Length - 1), axisB = (float)(station + 1) / (centers.Length - 1);
                        GrowthTri(ring[station, side], ring[station, next], ring[station + 1, side], color, axisA, axisA, axisB);
                        GrowthTri(ring[station, next], ring[station + 1, next], ring[station + 1, side], color, axisA, axisB, axisB);
                    }
                }
                int last = centers.Length - 1;
                for (int side = 0; side < sides; side++) {
                    int next = (side + 1) % sides;
                    GrowthTri(centers[0], ring[0, next], ring[0, side], color, 0f, 0f, 0f);
                    GrowthTri(centers[last], ring[last, side], ring[last, next], color, 1f, 1f, 1f);
                }
            }
            /// <summary>
            /// Overwrites the three UVs Tri just wrote, so the palette coordinate follows progress
            /// along the sweep instead of world height.
            /// </summary>
            private void GrowthTri(Vector3 a, Vector3 b, Vector3 c, int color, float ta, float tb, float tc) {
                Tri(a, b, c, color);
                int first = uv.Count - 3;
                uv[first] = OathfallDetailPalette.UV(color, 6, 0.5f, ta);
                uv[first + 1] = OathfallDetailPalette.UV(color, 6, 0.5f, tb);
                uv[first + 2] = OathfallDetailPalette.UV(color, 6, 0.5f, tc);
            }
            internal void Box(Vector3 p, Vector3 size, Quaternion rotation, int color) {
                Vector3[] c = new Vector3[8];
                // Corner i takes its x sign from bit 0, y from bit 1 and z from bit 2; corner 5
                // (binary 101) is (+½, -½, +½) of size, rotated about p. The index table gives
                // twelve triangles, two per face.
                for (int i = 0; i < 8; i++) c[i] = p + rotation * Vector3.Scale(size, new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
                int[] f = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                for (int i = 0; i < f.Length; i += 3) Tri(c[f[i]], c[f[i + 1]], c[f[i + 2]], color);
            }
            /// <summary>
            /// An eight-sided double pyramid with 16 triangles: its top apex is size.y above p, its
            /// bottom apex half that below, and its rim an ellipse of radii size.x and size.z.
            /// </summary>
            internal void Shell(Vector3 p, Vector3 size, int color) {
                Vector3 a = p + Vector3.up * size.y, b = p - Vector3.up * size.y * 0.5f;
                for (int i = 0; i < 8; i++) {
                    float t0 = i * Mathf.PI / 4.0f, t1 = (i + 1) * Mathf.PI / 4.0f;
                    Vector3 e0 = p + new Vector3(Mathf.Cos(t0) * size.x, 0, Mathf.Sin(t0) * size.z), e1 = p + new Vector3(Mathf.Cos(t1) * size.x, 0, Mathf.Sin(t1) * size.z);
                    Tri(a, e1, e0, color);
                    Tri(b, e0, e1, color);
                }
            }
        }
    }
}
