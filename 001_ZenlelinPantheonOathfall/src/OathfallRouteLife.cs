/*
 * Places small static plant clusters and occasional broken-relic pieces on the shoulders of
 * generated ground routes, then merges them into at most two renderer-only meshes under one child
 * object. Build creates the host object, and Create runs two passes over the routes: regular
 * stations first, then a few extra gap-fill stations. Each candidate site must pass a raycast onto
 * the route's own ridge collider, a slope and height test, spacing from earlier sites, a clearance
 * check against routes, pads and landmarks, and a sphere test for free space. Accepted sites add
 * triangles to the shared Sculpt builders, which become meshes with a generated palette material.
 * Every generated asset is tracked so OnDestroy can release it.
 */
namespace Zenlelin.Pantheon.Oathfall;

using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

// A route shoulder is a fixed consequence of one generated road, not a set of
// scatter markers. No collider is generated.
internal sealed class OathfallRouteLife : MonoBehaviour {
    /// <summary>
    /// Running totals for logging; gapFillGroups also caps gap-fill sites at two, and vertices and
    /// triangles are summed by Attach.
    /// </summary>
    internal int groups, plants, relicFragments, vertices, triangles, gapFillGroups;
    /// <summary>
    /// Palette texture, material and meshes made here, destroyed in OnDestroy.
    /// </summary>
    internal readonly List<UnityEngine.Object> resources = new List<UnityEngine.Object>();
    /// <summary>
    /// Foot points of every accepted site across both passes and all routes, used for the 42-unit
    /// spacing test.
    /// </summary>
    internal readonly List<Vector3> anchors = new List<Vector3>();
    /// <summary>
    /// Route id and foot point of each gap-fill site; capacity matches the two-site cap.
    /// </summary>
    internal readonly List<KeyValuePair<string, Vector3>> gapFillLocations = new List<KeyValuePair<string, Vector3>>(2);
    /// <summary>
    /// Launch pads read by Clear; set only while Create runs and cleared afterwards.
    /// </summary>
    FullscaleDraft.DraftPad[] pads;

    /// <summary>
    /// Returns the existing child if one is already present, so repeated calls do not stack
    /// duplicates; returns null when either input is missing.
    /// </summary>
    internal static GameObject Build(GameObject geometry, Material nativeStone) {
        if (!geometry || !nativeStone) return null;
        Transform existing = geometry.transform.Find("OathfallRouteLife");
        if (existing) return existing.gameObject;
        GameObject root = new GameObject("OathfallRouteLife");
        root.transform.SetParent(geometry.transform, false);
        OathfallRouteLife life = root.AddComponent<OathfallRouteLife>();
        // If Create throws, for example when a Sculpt exceeds its vertex budget, the half-built
        // root is destroyed and the exception is rethrown to the caller.
        try { life.Create(geometry, nativeStone); return root; }
        catch { UnityEngine.Object.Destroy(root); throw; }
    }

    /// <summary>
    /// Both Sculpts are parented to this object, so every route adds to the same two meshes.
    /// </summary>
    void Create(GameObject geometry, Material source) {
        pads = OathfallStageTerrain.AllPads;
        Sculpt plantMesh = new Sculpt(transform), relicMesh = new Sculpt(transform);
        Dictionary<string, int> adjacentGroups = new Dictionary<string, int>();
        // Pass 0 places regular stations and records how many groups each route got; pass 1 tries
        // only the gap-fill stations and continues that count.
        for (int pass = 0; pass < 2; pass++) {
        // Counts only routes that reach the station loop, so skipped routes do not shift side
        // alternation, habitat kind or relic rhythm; it restarts at zero in each pass.
        int routeStation = 0;
        foreach (FullscaleDraft.DraftRoute r in FullscaleDraft.OathfallDraftTerrain.GroundRoutes) {
            if (r.id.StartsWith("arrival-", StringComparison.Ordinal) || r.id.EndsWith("-covered", StringComparison.Ordinal)) continue;
            Transform ridgeTransform = geometry.transform.Find(r.id + "-mineral-ridge");
            MeshCollider support = ridgeTransform ? ridgeTransform.GetComponent<MeshCollider>() : null;
            if (!support || !support.sharedMesh) continue;
            // Stations are distances along the polyline measured with this length.
            float total = Length(r.points);
            int start = 0;
            bool routeGap = false;
            List<float> preferred = new List<float>();
            int primaryEnd;
            // Regular stations sit every 76 units from 38, stopping 20 short of the end; for a
            // 200-unit route that gives 38 and 114, since 190 is past 180.
            for (float station = 38f; station < total - 20f; station += 76f) preferred.Add(station);
            primaryEnd = preferred.Count;
            // Two route-specific gap-filler station lists.
            foreach (float gap in r.id == "west-lower-middle" ? new[] { 98f, 114f, 130f } :
                r.id == "west-middle-upper" ? new[] { 38f, 66f } : Array.Empty<float>())
                // Never add a station already reserved by the regular distribution.
                if (gap < total - 20f && !preferred.Contains(gap)) preferred.Add(gap);
            // Keeps only the regular stations on pass 0. On pass 1 only the gap entries remain:
            // for the 200-unit west-lower-middle route, 114 is already taken, so the list becomes
            // 98 and 130.
            if (pass == 0) preferred.RemoveRange(primaryEnd, preferred.Count - primaryEnd);
            else {
                preferred.RemoveRange(0, primaryEnd);
                // Resumes the route's group count from pass 0, so the start < 4 limit caps each
                // route at four groups across both passes.
                adjacentGroups.TryGetValue(r.id, out start);
            }
            // The loop ends early once a route holds four groups.
            for (int index = 0; index < preferred.Count && start < 4; index++) {
                float station = preferred[index];
                bool gapFill = pass == 1;
                // Fill at most one site per route and at most two in total.
                if (gapFill && (routeGap || gapFillGroups >= 2)) continue;
                Vector3 tangent, center = At(r.points, station, out tangent);
                // Horizontal normal to the route; tangent from At has no vertical part.
                Vector3 outward = Vector3.Cross(Vector3.up, tangent).normalized;
                // The preferred side alternates with the groups already on this route and with the
                // route's order; the opposite side is tried if the first fails.
                int side = (start + routeStation) % 2 == 0 ? 1 : -1;
                for (int sideCandidate = 0; sideCandidate < 2; sideCandidate++) {
                int actualSide = sideCandidate == 0 ? side : -side;
                // The probe sits 1.25 beyond the tread edge, so the anchor lies outside the route
                // in plan.
                Vector3 probe = center + outward * (actualSide * (r.width * .5f + 1.25f));
                RaycastHit anchor;
                // Rejects faces steeper than a normal.y of 0.3, feet more than 3.5 above or below
                // the road centre, and points Clear refuses.
                if (!Support(support, probe, out anchor) || anchor.normal.y < .3f ||
                    Mathf.Abs(anchor.point.y - center.y) > 3.5f || !Clear(anchor.point, r)) continue;
                // Keep placed groups apart.
                bool separated = false;
                // Any earlier site within 42 units, on any route or pass, rejects this side.
                foreach (Vector3 placed in anchors) if ((placed - anchor.point).sqrMagnitude < 42f * 42f) { separated = true; break; }
                if (separated) continue;
                // Two grounded samples beside the primary sample reject holes,
                // lips and edges.
                RaycastHit[] supportSamples = new RaycastHit[3];
                bool stableSupport = true;
                for (int sample = 0; sample < 3; sample++) {
                    // Samples lie 0.72 units behind, at, and ahead of the anchor along the road;
                    // each must be grounded, not steep, within 0.6 height of the anchor, and
                    // clear.
                    Vector3 corner = anchor.point + tangent * ((sample - 1) * 0.72f);
                    if (!Support(support, corner, out supportSamples[sample]) ||
                        supportSamples[sample].normal.y < 0.3f ||
                        Mathf.Abs(supportSamples[sample].point.y - anchor.point.y) > 0.6f ||
                        !Clear(supportSamples[sample].point, r)) { stableSupport = false; break; }
                    // Sphere query only; no collider, trigger or gameplay object
                    // is instantiated for a route habitat.
                    for (int clearance = 0; clearance < 3; clearance++) {
                        // Three spheres of radius 0.18 are stacked along the surface normal at
                        // 0.28, 0.56 and 0.84; any world-layer hit, triggers ignored, rejects the
                        // site.
                        Vector3 stemCenter = supportSamples[sample].point + supportSamples[sample].normal * (0.28f + clearance * 0.28f);
                        if (Physics.CheckSphere(stemCenter, 0.18f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                            stableSupport = false; break;
                        }
                    }
                    if (!stableSupport) break;
                }
                if (!stableSupport) continue;
                // Build narrow static stems on each sampled support point, their
                // root buried only slightly.
                Sculpt target = plantMesh;
                // The habitat kind depends only on the route's order, so every group on one route
                // gets the same kind.
                int habitat = routeStation % 3;
                for (int sample = 0; sample < 3; sample++) {
                    Vector3 stem = supportSamples[sample].point - supportSamples[sample].normal * 0.025f, nrm = supportSamples[sample].normal;
                    // The middle stem is full size; the outer stems are 0.66 and 0.82.
                    float plantScale = sample == 1 ? 1f : 0.66f + sample * 0.08f;
                    if (habitat == 0) {
                        // A short stem carrying two flat shelves.
                        target.Tube(stem, stem + nrm * 0.48f * plantScale, 0.075f * plantScale, 0.035f * plantScale, 0);
                        target.Shelf(stem + nrm * 0.45f * plantScale, nrm, tangent, 0.32f * plantScale, 0);
                        target.Shelf(stem + nrm * 0.24f * plantScale, nrm, outward * (float)actualSide, 0.22f * plantScale, 0);
                    } else if (habitat == 1)
                        // Three thin stalks, each tipped with a pod.
                        for (int bracket = 0; bracket < 3; bracket++) {
                            Vector3 point = stem + nrm * (0.47f + bracket * 0.14f) * plantScale + tangent * ((bracket - 1) * 0.17f);
                            target.Tube(stem, point, 0.035f, 0.015f, 1);
                            target.Pod(point, nrm, 0.10f * plantScale, 0.17f * plantScale, 1);
                        }
                    else {
                        // Two narrow spines.
                        target.Tube(stem, stem + nrm * 0.79f * plantScale, 0.14f * plantScale, 0, 2, 5);
                        target.Tube(stem + tangent * 0.12f, stem + nrm * 0.43f * plantScale + tangent * 0.23f, 0.075f * plantScale, 0, 2, 5);
                    }
                    plants++;
                }
                // Regular sites occasionally add a small broken relic beside the plants.
                if (!gapFill && (groups - gapFillGroups + routeStation) % 3 == 1) {
                    // With gapFillGroups removed, the count is regular groups only. On the first
                    // counted route, the first regular group gives 0 and gets no relic, and the
                    // second gives 1 and gets one.
                    Vector3 rest = supportSamples[1].point, norm = supportSamples[1].normal;
                    relicMesh.Tube(rest + norm * 0.045f - tangent * 0.22f, rest + norm * 0.07f + tangent * 0.2f, 0.045f, 0.035f, 3);
                    relicMesh.Tube(rest + norm * 0.07f + tangent * 0.2f, rest + norm * 0.15f + tangent * 0.28f, 0.035f, 0.015f, 3);
                    relicMesh.Tube(rest + norm * 0.025f - tangent * 0.27f, rest + norm * 0.18f - tangent * 0.32f, 0.07f, 0.025f, 4);
                    relicFragments++;
                }
                // The anchor is recorded only after all geometry for the site has been added.
                anchors.Add(anchor.point);
                groups++; start++;
                if (gapFill) {
                    gapFillGroups++;
                    routeGap = true;
                    gapFillLocations.Add(new KeyValuePair<string, Vector3>(r.id, anchor.point));
                }
                Debug.Log("LIVING POI kind=route-colony route=" + r.id + " station=" + station.ToString("F2") +
                          " side=" + actualSide + " support=" + support.name + " triangle=" + anchor.triangleIndex +
                          " foot=" + anchor.point.ToString("F4") + " gapFill=" + gapFill +
                          " fullTreadPreserved=True visibilityUnverified=True");
                // One group per station at most: the first side that passes wins.
                break;
                }
            }
            // Saves how many regular groups this route got, so pass 1 resumes from there.
            if (pass == 0) adjacentGroups[r.id] = start;
            // Reached only by routes that have a ridge collider.
            routeStation++;
        }
        }
        // With nothing placed, no palette, material or mesh is created.
        if (groups == 0) {
            Debug.Log("[Oathfall] Route life skipped: no safely grounded shoulder sites; no forced fallback");
            pads = null; return;
        }
        // Muted plant and relic palette. No glow material.
        Color[] sat = { new Color(.26f, .39f, .35f), new Color(.45f, .42f, .27f), new Color(.35f, .43f, .45f), new Color(.48f, .33f, .16f), new Color(.63f, .65f, .57f) };
        Color[] ill = { new Color(.44f, .51f, .39f), new Color(.58f, .51f, .31f), new Color(.59f, .62f, .57f), new Color(.65f, .48f, .26f), new Color(.78f, .77f, .65f) };
        // Five colour pairs: indices 0 to 2 are the habitat kinds, and 3 and 4 are the relic
        // parts.
        Texture2D palette = OathfallDetailPalette.Create("Oathfall-route-shoulder-habitats", sat, ill);
        resources.Add(palette);
        // A copy of the source material, so the property changes below do not touch the source.
        Material material = new Material(source) { name = "Oathfall-native-static-route-habitats" };
        resources.Add(material);
        OathfallDetailPalette.Bind(material, palette);
        // Emission and specular are changed only when the shader exposes those properties.
        if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0);
        if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
        if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.08f);
        Attach("Sparse-shoulder-habitats", plantMesh, material);
        Attach("Broken-traveler-bindings", relicMesh, material);
        // Released here because Clear depends on pads only during placement.
        pads = null;
        Debug.Log("[Oathfall] Route life groups=" + groups + " plants=" + plants + " gapFillGroups=" + gapFillGroups +
                  " fragmentGroups=" + relicFragments + " vertices=" + vertices + " triangles=" + triangles +
                  " staticBatchesAtMost=2 noColliders=True noMotion=True visibilityUnverified=True");
    }

    /// <summary>
    /// Returns false when p is too close in plan (XZ) to protected spots. Passing the same point
    /// twice to FlatDistance gives the plain horizontal distance to that point.
    /// </summary>
    bool Clear(Vector3 p, FullscaleDraft.DraftRoute own) {
        // Arrival and teleporter margins.
        if (FlatDistance(p, FullscaleDraft.OathfallDraftTerrain.Entry, FullscaleDraft.OathfallDraftTerrain.Entry) < 105f ||
            FlatDistance(p, FullscaleDraft.OathfallDraftTerrain.TeleporterCenter, FullscaleDraft.OathfallDraftTerrain.TeleporterCenter) < 46f) return false;
        // Keep all route treads clear: only a shallow shoulder sample is allowed.
        foreach (FullscaleDraft.DraftRoute o in FullscaleDraft.OathfallDraftTerrain.GroundRoutes) {
            if (o.id.EndsWith("-covered", StringComparison.Ordinal)) continue;
            // The own route uses 0.7 because its anchors sit 1.25 past its edge; 2 would reject
            // every site. Other routes, including arrival routes, keep the wider margin.
            float margin = ReferenceEquals(o, own) ? .7f : 2f; if (Near(p, o.points, o.width * .5f + margin)) return false; }
        foreach (FullscaleDraft.DraftRoute o in OathfallLivingRoutes.Shortcuts)
            if (Near(p, o.points, o.width * .5f + 2f)) return false;
        // Approach path, a fixed point and the launch pad lanes.
        if (Near(p, OathfallNewtApproach.Path, 8f) || FlatDistance(p, new Vector3(47, 91, 42), new Vector3(47, 91, 42)) < 12f) return false;
        // Each pad protects the origin-to-destination lane and the approach-to-origin lane.
        foreach (FullscaleDraft.DraftPad pad in pads) {
            if (FlatDistance(p, pad.origin, pad.destination) < 24f ||
                FlatDistance(p, pad.approach, pad.origin) < 24f) return false;
            // Average horizontal velocity of the flight, from the displacement over flightTime.
            Vector3 horizontal = (pad.destination - pad.origin) / pad.flightTime; horizontal.y = 0;
            // Also protects a strip beyond the destination along the flight direction. Its length
            // is the squared horizontal speed over 160, so a speed of 40 gives 10 units.
            if (FlatDistance(p, pad.destination, pad.destination + horizontal.normalized * (horizontal.sqrMagnitude / 160f)) < 24f) return false;
        } return true;
    }

    static bool Support(MeshCollider collider, Vector3 point, out RaycastHit hit) {
        // Casts only against this collider, from 5 above down 10, so a hit lies within 5 units
        // above or below the point.
        return collider.Raycast(new Ray(point + Vector3.up * 5f, Vector3.down), out hit, 10f);
    }

    static float Length(Vector3[] points) {
        float total = 0;
        // Returns 0 for fewer than two points.
        for (int i = 1; i < points.Length; i++) total += Vector3.Distance(points[i - 1], points[i]);
        return total;
    }

    static Vector3 At(Vector3[] points, float station, out Vector3 direction) {
        // Walks the segments, subtracting each length, until the station falls inside one; the
        // direction is that segment flattened to horizontal.
        for (int i = 1; i < points.Length; i++) {
            Vector3 span = points[i] - points[i - 1];
            float length = span.magnitude;
            if (station <= length) {
                direction = span; direction.y = 0; direction.Normalize();
                return Vector3.Lerp(points[i - 1], points[i], length < .001f ? 0 : station / length);
            }
            station -= length;
        }
        // Stations past the end clamp to the last point, with the last segment's direction; at
        // least two points are needed.
        direction = points[points.Length - 1] - points[points.Length - 2]; direction.y = 0; direction.Normalize();
        return points[points.Length - 1];
    }

    static bool Near(Vector3 p, Vector3[] points, float radius) {
        for (int i = 1; i < points.Length; i++) if (FlatDistance(p, points[i - 1], points[i]) < radius) return true;
        return false;
    }

    static float FlatDistance(Vector3 p, Vector3 a, Vector3 b) {
        // Flattens to XZ and projects p onto segment ab with the parameter clamped to 0..1; a
        // near-zero segment falls back to the distance from a.
        p.y = a.y = b.y = 0; Vector3 ab = b - a; float t = ab.sqrMagnitude < .0001f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return (p - a - ab * t).magnitude;
    }

    void Attach(string name, Sculpt source, Material material) {
        // An empty Sculpt yields no mesh or object.
        if (source.points.Count == 0) return;
        Mesh mesh = new Mesh { name = "Oathfall-" + name }; resources.Add(mesh);
        // No vertices are shared, so RecalculateNormals gives each triangle flat shading.
        mesh.SetVertices(source.points); mesh.SetTriangles(source.indices, 0); mesh.SetUVs(0, source.uv);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        // Only a filter and a renderer are added; the object is on the world layer but has no
        // collider.
        GameObject o = new GameObject(name) { layer = LayerIndex.world.intVal };
        o.transform.SetParent(transform, false);
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Shadow casting is off for these small meshes, but they still receive shadows.
        MeshRenderer r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = true;
        vertices += source.points.Count; triangles += source.indices.Count / 3;
    }

    /// <summary>
    /// Releases the generated palette, material and meshes when the host object goes away,
    /// including after a failed Build.
    /// </summary>
    void OnDestroy() { foreach (UnityEngine.Object r in resources) if (r) Destroy(r); resources.Clear(); }

    /// <summary>
    /// Accumulates world-space triangles as local-space vertices of root, with palette UVs chosen
    /// by a colour index.
    /// </summary>
    sealed class Sculpt {
        readonly Transform root;
        internal readonly List<Vector3> points = new List<Vector3>();
        internal readonly List<int> indices = new List<int>();
        internal readonly List<Vector2> uv = new List<Vector2>();
        internal Sculpt(Transform root) { this.root = root; }
        void Tri(Vector3 a, Vector3 b, Vector3 c, int color) {
            // Keep the route habitat mesh within a fixed budget.
            if (points.Count + 3 > 24000) throw new InvalidOperationException("Route habitat fixed mesh budget exceeded");
            // Each triangle appends three new vertices; nothing is shared or welded.
            foreach (Vector3 p in new[] { a, b, c }) {
                indices.Add(points.Count); points.Add(root.InverseTransformPoint(p));
                uv.Add(OathfallDetailPalette.UV(color, 5, .48f, .6f));
            }
        }
        internal void Tube(Vector3 a, Vector3 b, float ra, float rb, int color, int sides = 6) {
            // Builds a ring frame perpendicular to the axis, using forward as the reference when
            // the axis is near vertical so the cross product stays valid.
            Vector3 d = (b - a).normalized, f = d, u = Vector3.Cross(f, Mathf.Abs(f.y) > .9f ? Vector3.forward : Vector3.up).normalized, r = Vector3.Cross(d, u);
            for (int i = 0; i < sides; i++) {
                float t0 = i * Mathf.PI * 2 / sides, t1 = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 d0 = u * Mathf.Cos(t0) + r * Mathf.Sin(t0), d1 = u * Mathf.Cos(t1) + r * Mathf.Sin(t1);
                // Two triangles form each side quad between the ring of radius ra at a and radius
                // rb at b.
                Tri(a + d0 * ra, a + d1 * ra, b + d0 * rb, color); Tri(a + d1 * ra, b + d1 * rb, b + d0 * rb, color);
                // Only the b end is capped; with rb of 0 the tube is a cone and this cap is
                // degenerate. Six sides make 18 triangles.
                Tri(b, b + d0 * rb, b + d1 * rb, color);
            }
        }
        // A flat shelf: a wide, thin fan with a raised apex and a root point.
        internal void Shelf(Vector3 center, Vector3 up, Vector3 forward, float size, int color) {
            const int sides = 8;
            // Rebuilds forward perpendicular to up so the rim lies in the shelf plane.
            Vector3 side = Vector3.Cross(up, forward).normalized;
            forward = Vector3.Cross(side, up).normalized;
            Vector3 apex = center + up * 0.09f, root = center - up * 0.045f;
            for (int i = 0; i < sides; i++) {
                float t0 = i * Mathf.PI / 4, t1 = (i + 1) * Mathf.PI / 4;
                // Eight steps of PI/4 close the circle, and the radius varies by up to 13% with
                // sin(i*2.1); rest1 for step i equals rest0 for step i+1, so the rim has no gaps.
                Vector3 rest0 = center + (side * Mathf.Cos(t0) + forward * Mathf.Sin(t0))
                    * (size * (1 + 0.13f * Mathf.Sin(i * 2.1f)));
                Vector3 rest1 = center + (side * Mathf.Cos(t1) + forward * Mathf.Sin(t1))
                    * (size * (1 + 0.13f * Mathf.Sin((i + 1) * 2.1f)));
                // Faces above the rim meet at the raised apex and faces below meet at the root,
                // giving a thin lens visible from both sides.
                Tri(apex, rest1, rest0, color);
                Tri(root, rest0, rest1, color);
            }
        }
        // A low pod built from two tapered tubes.
        internal void Pod(Vector3 center, Vector3 up, float radius, float height, int color) {
            // The lower tube widens from 0.3 of the radius to the full radius over 0.45 of the
            // height; the upper cone closes to a point over the remaining 0.55.
            Tube(center - up * height * .45f, center, radius * .3f, radius, color, 5);
            Tube(center, center + up * height * .55f, radius, 0, color, 5);
        }
    }
}
