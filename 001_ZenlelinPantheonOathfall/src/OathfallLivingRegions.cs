/*
 * Builds render-only ecology detail on a stage's support meshes and then animates its water. It
 * places native plant colonies through OathfallNativeGroves, adds woven nests with holdfasts and
 * shell chips, and adds shallow pools with seep channels. Build makes a single child root, and
 * Create walks every draft zone, raycasting the zone's MeshCollider to find flat anchors away from
 * routes and pads. Create feeds the nest and water geometry into two Batch accumulators that
 * Attach turns into meshes. Generated textures, materials and meshes go into a shared owned list
 * that is destroyed with the component, and Update then drifts the water mesh UVs on clients every
 * 0.125 s.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// Sits on the "OathfallLivingRegions" child of the stage geometry. Its public counters are
    /// filled during Create and reported in the summary log.
    /// </summary>
    public sealed class OathfallLivingRegions : MonoBehaviour
    {
        /// <summary>
        /// Every asset created at runtime (the palette, both materials and the meshes) is kept here
        /// so that OnDestroy can release it.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Colony anchors are stored in this transform's local space, and each one is turned back
        /// into world space for the 25 m spacing test. The list index is also the colony id given
        /// to the groves and logged.
        /// </summary>
        readonly List<Vector3> colonyCenters = new List<Vector3>();
        /// <summary>
        /// Next Time.time at which Update may run again, which limits the water animation to eight
        /// updates per second.
        /// </summary>
        float nextTick;

        /// <summary>
        /// Set from the Build argument for construction, then overwritten on every Update tick from
        /// the current decorative-effects setting.
        /// </summary>
        bool reduced;
        Mesh basinMesh;
        Material basinSurface;
        /// <summary>
        /// Unmodified UVs of the water mesh. Each tick writes rest + drift into basinMotionUV, so
        /// the offset never builds up over time and the buffer is reused.
        /// </summary>
        Vector2[] basinRestUV;
        Vector2[] basinMotionUV;
        public int colonies;
        public int fronds;
        public int nativePlants;
        public int nests;
        public int pools;
        public int channels;
        public int birds;
        public int vertices;
        public int triangles;
        /// <summary>
        /// Counts nests placed without a ground fit. Those nests still get built, at the raw offset
        /// point with identity rotation.
        /// </summary>
        internal int unsupportedNestFits;
        internal int BasinMotionTicks { get; private set; }
        internal Mesh BasinMesh { get { return basinMesh; } }

        /// Builds the native plant colonies, woven nests and shallow water on the
        /// stage's support geometry.
        public static GameObject Build(GameObject geometry, Material matteStone, bool reducedEffects = false)
        {
            // Returns null when either input is missing. Calling it again returns the existing
            // child instead of building a second set.
            if (!geometry || !matteStone) return null;
            Transform existing = geometry.transform.Find("OathfallLivingRegions");
            if (existing) return existing.gameObject;
            // Records whether a grove root existed before this call, so that cleanup after a
            // failure removes only groves created by this attempt.
            Transform previousGroves = geometry.transform.Find("OathfallNativeGroves");
            GameObject root = new GameObject("OathfallLivingRegions");
            root.transform.SetParent(geometry.transform, false);
            OathfallLivingRegions regions = root.AddComponent<OathfallLivingRegions>();
            regions.reduced = reducedEffects;
            // A failure such as the Batch vertex budget exception destroys the half-built root,
            // whose OnDestroy then frees the owned assets. It also removes any newly created grove
            // root, and the exception is rethrown unchanged.
            try { regions.Create(geometry, matteStone); return root; }
            catch
            {
                UnityEngine.Object.Destroy(root);
                Transform groves = geometry.transform.Find("OathfallNativeGroves");
                if (!previousGroves && groves) UnityEngine.Object.Destroy(groves.gameObject);
                throw;
            }
        }

        void Create(GameObject geometry, Material source)
        {
            // Six paired dark and overlay colours make a six-column palette. The color argument of
            // Batch.Tri (0 to 5) selects the column, so nest tubes use column 3, shell chips
            // column 5 and water column 4.
            Color[] dark = { new Color(.42f,.61f,.35f), new Color(.57f,.59f,.29f), new Color(.54f,.46f,.63f), new Color(.30f,.25f,.20f), new Color(.18f,.32f,.36f), new Color(.62f,.65f,.54f) };
            Color[] overlay = { new Color(.67f,.74f,.45f), new Color(.78f,.73f,.43f), new Color(.77f,.67f,.78f), new Color(.49f,.41f,.29f), new Color(.37f,.49f,.48f), new Color(.76f,.74f,.62f) };
            Texture2D palette = OathfallDetailPalette.Create("Oathfall-regional-ecology", dark, overlay);
            owned.Add(palette);
            // Works on a copy so the shared source material is left unchanged. Each emission and
            // specular property is set only when the shader exposes it, which keeps the ecology
            // matte and unlit.
            Material natural = new Material(source) { name = "Oathfall-native-matte-ecology" };
            owned.Add(natural); OathfallDetailPalette.Bind(natural, palette);
            if (natural.HasProperty("_EmPower")) natural.SetFloat("_EmPower", 0f);
            if (natural.HasProperty("_EmColor")) natural.SetColor("_EmColor", Color.black);
            if (natural.HasProperty("_EmTex")) natural.SetTexture("_EmTex", Texture2D.blackTexture);
            if (natural.HasProperty("_SpecularStrength")) natural.SetFloat("_SpecularStrength", 0.08f);

            // Nest and water geometry are collected separately because Attach gives them different
            // materials.
            Batch woven = new Batch(this), water = new Batch(this);
            OathfallNativeGroves groves = OathfallNativeGroves.Build(geometry, reduced);
            MeshCollider[] colliders = geometry.GetComponentsInChildren<MeshCollider>(true);
            for (int zoneIndex = 0; zoneIndex < OathfallDraftTerrain.Zones.Length; zoneIndex++)
            {
                DraftZone zone = OathfallDraftTerrain.Zones[zoneIndex];
                MeshCollider support = null;
                // A zone's support surface is the MeshCollider whose name equals the zone id.
                // Zones with no such collider, or with no mesh on it, are skipped.
                foreach (MeshCollider c in colliders) if (c.name == zone.id) { support = c; break; }
                if (!support || !support.sharedMesh) continue;
                int placed = 0;
                // Makes up to 40 candidate positions and stops after two colonies in the zone, so
                // a zone gets zero, one or two colonies.
                for (int attempt = 0; attempt < 40 && placed < 2; attempt++)
                {
                    // 2.399963 rad is the golden angle, which spreads successive attempts around
                    // the zone. The zone index shifts the start angle so neighbouring zones do not
                    // line up.
                    float angle = zoneIndex * 0.83f + attempt * 2.399963f;
                    // attempt % 3 cycles the distance through 0.68, 0.745 and 0.81 of the zone's
                    // elliptical radius.
                    float ring = 0.68f + attempt % 3 * 0.065f;
                    Vector3 xz = zone.center + new Vector3(Mathf.Cos(angle) * zone.radius.x * ring, 0f, Mathf.Sin(angle) * zone.radius.y * ring);
                    // The anchor must hit the support, face almost straight up (normal.y at least
                    // 0.94) and pass Clear with a 9 m margin.
                    if (!Sample(support, xz, out RaycastHit anchorHit) || anchorHit.normal.y < 0.94f || !Clear(anchorHit.point, 9f)) continue;
                    // 625 is 25 squared, so no two colonies anywhere on the stage end up within 25
                    // m of each other in 3D.
                    bool crowded = false; foreach (Vector3 c in colonyCenters) if ((transform.TransformPoint(c) - anchorHit.point).sqrMagnitude < 625f) crowded = true;
                    if (crowded) continue;
                    bool flat = true;
                    // Eight probes on a 5 m ring each need slope normal.y of at least 0.92 and a
                    // height within 0.45 m of the anchor, or the candidate is dropped.
                    for (int side = 0; side < 8; side++)
                    {
                        Vector3 o = new Vector3(Mathf.Cos(side * Mathf.PI / 4f), 0f, Mathf.Sin(side * Mathf.PI / 4f)) * 5f;
                        if (!Sample(support, anchorHit.point + o, out RaycastHit sample) || sample.normal.y < 0.92f || Mathf.Abs(sample.point.y - anchorHit.point.y) > 0.45f) { flat = false; break; }
                    }
                    if (!flat) continue;
                    int colony = colonyCenters.Count;
                    colonyCenters.Add(transform.InverseTransformPoint(anchorHit.point));
                    colonies++; placed++;
                    // The plant family follows the zone centre height. For example, y = 40 gives
                    // family 1, below 25 gives 0, and 75 or more gives 2.
                    int family = zone.center.y < 25f ? 0 : zone.center.y < 75f ? 1 : 2;
                    for (int slot = 0; slot < 7; slot++)
                    {
                        float slotAngle = slot * 2.39996f + zoneIndex;
                        // Slot 0 is the centre plant at scale 1.3. The other slots use slot % 3
                        // for their spacing, so slot 1 goes at 2.9 m with scale 0.91, slot 2 at
                        // 3.7 m with 1.14, and slot 3 at 2.1 m with 0.68. A slot whose probe
                        // misses the support is skipped.
                        float slotRadius = slot == 0 ? 0f : 2.1f + slot % 3 * 0.8f;
                        Vector3 plantXZ = anchorHit.point + new Vector3(Mathf.Cos(slotAngle), 0f, Mathf.Sin(slotAngle)) * slotRadius;
                        if (!Sample(support, plantXZ, out RaycastHit plantHit)) continue;
                        float sizeScale = slot == 0 ? 1.3f : 0.68f + slot % 3 * 0.23f;
                        groves.AddPlant(plantHit.point, plantHit.normal, family, sizeScale, slotAngle, colony);
                        nativePlants++;
                    }

                    // The nest sits at a fixed horizontal offset from the anchor. The 0.16 m lift
                    // is kept only when the fit fails, because a successful fit replaces the
                    // height.
                    Vector3 nestPoint = anchorHit.point + new Vector3(1.5f, 0.16f, -1.3f);
                    // TryFitNest recomputes the same root and holdfast points as the loop below.
                    // If either copy of those constants changes, the other must change too, or the
                    // contact height will no longer match the geometry that is built.
                    if (TryFitNest(support, nestPoint, out Vector3 fittedNest, out Quaternion nestRotation, out string rejection))
                    {
                        nestPoint = fittedNest;
                        Debug.Log("LIVING NEST SOIL colony=" + colony + " fittedAnchor=" + nestPoint.ToString("F4") + " normal=" + (nestRotation * Vector3.up).ToString("F4") + " footprintSamples=9 baseSamples=42 contactGapMetres=0.002 fixedXZ=True");
                    }
                    else
                    {
                        unsupportedNestFits++;
                        nestRotation = Quaternion.identity;
                        Debug.LogWarning("[Oathfall] Nest soil fit unsupported colony=" + colony + " anchorXZ=" + nestPoint.ToString("F4") + " reason=" + rejection + " nestRetained=True contactNotClaimed=True");
                    }
                    // Seven rim points on a slightly wobbling ring of about 0.7 m are joined in a
                    // closed loop. Each rim point also gets a tube inward to a holdfast at 0.39 m
                    // radius, 2.576106 rad further round.
                    const int radialCount = 7;
                    for (int rootIndex = 0; rootIndex < radialCount; rootIndex++)
                    {
                        float rootAngle = rootIndex * Mathf.PI * 2f / radialCount;
                        float nextAngle = (rootIndex + 1) * Mathf.PI * 2f / radialCount;
                        float angularScale = 0.7f + 0.035f * Mathf.Sin(rootIndex * 2.1f);
                        float nextScale = 0.7f + 0.035f * Mathf.Sin((rootIndex + 1) * 2.1f);
                        Vector3 rootA = nestPoint + nestRotation * new Vector3(Mathf.Cos(rootAngle) * angularScale, -0.035f + 0.012f * Mathf.Sin(rootIndex * 1.4f), Mathf.Sin(rootAngle) * angularScale);
                        Vector3 rootB = nestPoint + nestRotation * new Vector3(Mathf.Cos(nextAngle) * nextScale, -0.035f + 0.012f * Mathf.Sin((rootIndex + 1) * 1.4f), Mathf.Sin(nextAngle) * nextScale);
                        // Rim tubes taper from 0.027 to 0.019 m and holdfast tubes from 0.021 to
                        // 0.014 m. All of them use palette column 3.
                        woven.Tube(rootA, rootB, 0.027f, 0.019f, 3);
                        float holdfastAngle = rootAngle + 2.576106f;
                        Vector3 holdfast = nestPoint + nestRotation * new Vector3(Mathf.Cos(holdfastAngle) * 0.39f, -0.09f + 0.008f * (rootIndex % 3), Mathf.Sin(holdfastAngle) * 0.39f);
                        woven.Tube(rootA, holdfast, 0.021f, 0.014f, 3);
                    }
                    // Three chips sit just under the nest centre, sized 0.72, 0.84 and 0.96, and
                    // turned by the same angle used to place them.
                    for (int shellIndex = 0; shellIndex < 3; shellIndex++)
                    {
                        float offsetAngle = shellIndex * 2.3f;
                        Vector3 chip = nestPoint + nestRotation * new Vector3(Mathf.Cos(offsetAngle) * 0.17f, -0.075f, Mathf.Sin(offsetAngle) * 0.14f);
                        woven.ShellChip(chip, nestRotation * Quaternion.Euler(0f, offsetAngle * Mathf.Rad2Deg, 0f), 0.72f + shellIndex * 0.12f, 5);
                    }
                    nests++;

                    // The pool probe is on the opposite side of the anchor from the nest. The rim
                    // test samples a 1.1 by 0.75 m oval, which is larger than the 0.95 by 0.57 m
                    // pool, and allows only 3.5 cm of height variation.
                    Vector3 poolProbe = anchorHit.point + new Vector3(-1.8f, 0f, 1.4f);
                    bool poolFits = Sample(support, poolProbe, out RaycastHit poolHit);
                    if (poolFits)
                        for (int side = 0; side < 8; side++)
                        {
                            Vector3 oval = new Vector3(Mathf.Cos(side * Mathf.PI / 4f) * 1.1f, 0f, Mathf.Sin(side * Mathf.PI / 4f) * .75f);
                            if (!Sample(support, poolHit.point + oval, out RaycastHit rim) || Mathf.Abs(rim.point.y - poolHit.point.y) > 0.035f) { poolFits = false; break; }
                        }
                    // A pool is only tried in even-numbered zones and only for the first colony
                    // placed there. placed has already been increased, so a value of 1 means the
                    // first colony.
                    if (zoneIndex % 2 == 0 && placed == 1 && poolFits)
                    {
                        // The water surface floats 6.5 cm above the sampled ground.
                        Vector3 basin = poolHit.point + Vector3.up * 0.065f;
                        // The outlet edge runs between perimeter points 9 and 7. PoolPerimeter
                        // puts point 8 on that straight edge, so the channel starts flush against
                        // the pool rim.
                        OathfallLivingRegions.Batch.PoolOutletEdge(basin, 0.95f, 0.57f, zoneIndex * 0.71f, out Vector3 poolOutLeft, out Vector3 poolOutRight);
                        Vector3 channelPhysicalOrigin = (poolOutLeft + poolOutRight) * 0.5f;
                        water.ShallowPool(basin, 0.95f, 0.57f, zoneIndex * 0.71f);
                        // The pool is counted even when the channel that follows does not fit.
                        pools++;
                        Vector3[] channel = new Vector3[6];
                        bool channelFits = true;
                        for (int point = 0; point < channel.Length; point++)
                        {
                            float t = point / (float)(channel.Length - 1);
                            float snake = 0.075f * Mathf.Sin(t * Mathf.PI * 2f);
                            // Six points lead from the outlet towards 1.5 m along +Z from the pool
                            // centre, with one full sine wiggle of 7.5 cm sideways.
                            Vector3 proposed = Vector3.Lerp(channelPhysicalOrigin, basin + Vector3.forward * 1.5f, t) + Vector3.right * snake;
                            // Each point needs ground within 8 cm of the pool level, plus side
                            // probes 14 cm either way within 3.5 cm of that ground. One failure
                            // abandons the whole channel.
                            if (!Sample(support, proposed, out RaycastHit ground) || !Sample(support, proposed - Vector3.right * 0.14f, out RaycastHit a) || !Sample(support, proposed + Vector3.right * 0.14f, out RaycastHit b) || Mathf.Abs(ground.point.y - poolHit.point.y) > 0.08f || Mathf.Abs(a.point.y - ground.point.y) > 0.035f || Mathf.Abs(b.point.y - ground.point.y) > 0.035f) { channelFits = false; break; }
                            // Point 0 stays exactly on the pool outlet so the two meshes join. The
                            // later points float 4.5 cm above the ground.
                            channel[point] = point == 0 ? channelPhysicalOrigin : ground.point + Vector3.up * 0.045f;
                        }
                        if (channelFits) { water.WaterChannel(channel, poolOutLeft, poolOutRight); channels++; }
                    }
                }
            }
            // Attach skips an empty batch, so a stage with no placed colony gets no nest object.
            Attach("Woven-nests-and-holdfasts", woven, natural);
            Material shallowWater = OathfallWaterSurface.Create("Oathfall-shallow-mineral-water", reduced, false);
            owned.Add(shallowWater);
            basinSurface = shallowWater;
            Attach("Still-basin-seeps", water, shallowWater);
            Transform createdWater = transform.Find("Still-basin-seeps");
            // Holds on to the water mesh and makes a UV buffer of the same length. The pool and
            // channel share this one mesh, so Update drifts both of them.
            if (createdWater) { basinMesh = createdWater.GetComponent<MeshFilter>().sharedMesh; basinRestUV = basinMesh.uv; basinMotionUV = new Vector2[basinRestUV.Length]; }
            Debug.Log("[Oathfall] Living regions colonies=" + colonies + " originalFronds=" + fronds + " nativePlants=" + nativePlants + " nests=" + nests + " unsupportedNestFits=" + unsupportedNestFits + " pools=" + pools + " seepChannels=" + channels + " gliders=" + birds + " detailVertices=" + vertices + " detailTriangles=" + triangles + " reducedEffects=" + reduced + "; render-only, no colliders/lights/network objects");
        }

        void Attach(string name, Batch batch, Material material)
        {
            // An empty batch creates no mesh and no object, which leaves basinMesh null and turns
            // off the animation in Update.
            if (batch.points.Count == 0) return;
            Mesh mesh = new Mesh { name = "Oathfall-" + name };
            owned.Add(mesh);
            // Batch points are already in this transform's local space, and the child keeps an
            // identity local transform, so vertices need no further conversion.
            mesh.SetVertices(batch.points); mesh.SetTriangles(batch.indices, 0); mesh.SetUVs(0, batch.uv);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            GameObject go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadow casting is turned off, while shadows are still received. No collider is
            // added, so the details are visual only.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            vertices += batch.points.Count; triangles += batch.indices.Count / 3;
        }

        void Update()
        {
            // The early return keeps the animation to active network clients and to one tick every
            // 0.125 s.
            if (!UnityEngine.Networking.NetworkClient.active || Time.time < nextTick) return;
            nextTick = Time.time + 0.125f;
            reduced = OathfallSurfaceArt.ReducedDecorativeEffects();
            // The water normal strength follows the plugin's reference material, and is forced to
            // zero while reduced effects are on.
            if (basinSurface && OathfallPlugin.ShallowWaterNativeMaterial) basinSurface.SetFloat("_NormalPower", reduced ? 0f : OathfallPlugin.ShallowWaterNativeMaterial.GetFloat("_NormalPower"));
            if (basinMesh && basinRestUV != null)
            {
                // Drift stays within ±0.006 in U and ±0.005 in V and uses two different speeds, so
                // it does not repeat in a short loop. Reduced mode puts the UVs back at rest.
                Vector2 drift = reduced ? Vector2.zero : new Vector2(Mathf.Sin(Time.time * 0.37f) * 0.006f, Mathf.Cos(Time.time * 0.29f) * 0.005f);
                for (int i = 0; i < basinMotionUV.Length; i++) basinMotionUV[i] = basinRestUV[i] + drift;
                basinMesh.uv = basinMotionUV;
                if (!reduced) BasinMotionTicks++;
            }
        }


        /// Horizontal distance from a point to a segment.
        static float Distance(Vector3 p, Vector3 a, Vector3 b)
        {
            // Heights are set to zero so the distance is horizontal only. Callers that pass the
            // same point twice get a plain point distance, because a segment shorter than about 3
            // cm is treated as its start point.
            p.y = a.y = b.y = 0f;
            Vector3 line = b - a;
            float t = line.sqrMagnitude < .001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, line) / line.sqrMagnitude);
            return (p - a - line * t).magnitude;
        }

        static bool Sample(MeshCollider surface, Vector3 p, out RaycastHit hit)
        {
            // The ray starts 16 m above p and travels 32 m down, so only surface within 16 m above
            // or below p counts as a hit.
            return surface.Raycast(new Ray(p + Vector3.up * 16f, Vector3.down), out hit, 32f);
        }

        /// <summary>
        /// Gives the ground-fitted nest position and tilt, or a reason for rejecting it. On
        /// failure, fitted and rotation are put back to the anchor and identity before returning.
        /// </summary>
        static bool TryFitNest(MeshCollider support, Vector3 anchor, out Vector3 fitted, out Quaternion rotation, out string reason)
        {
            fitted = anchor; rotation = Quaternion.identity; reason = null;
            // The centre must hit the support with normal.y of at least 0.92.
            if (!Sample(support, anchor, out RaycastHit center) || center.normal.y < 0.92f)
            {
                reason = "center support/slope"; return false;
            }

            Vector3 normal = center.normal;
            // Eight points at 0.8 m must each hit with the same slope limit and lie within 6 cm of
            // the centre's tangent plane. That rejects steps and bumps that a slope check alone
            // would miss.
            for (int sample = 0; sample < 8; sample++)
            {
                float angle = sample * Mathf.PI / 4f;
                if (!Sample(support, anchor + new Vector3(Mathf.Cos(angle) * 0.8f, 0f, Mathf.Sin(angle) * 0.8f), out RaycastHit hit) ||
                    hit.normal.y < 0.92f || Mathf.Abs(Vector3.Dot(hit.point - center.point, center.normal)) > 0.06f)
                {
                    reason = "bounded footprint support/planarity"; return false;
                }
                normal += hit.normal;
            }

            // The nine normals (centre plus eight) are summed and normalised into an average
            // ground normal, which tilts the nest from straight up.
            normal.Normalize();
            rotation = Quaternion.FromToRotation(Vector3.up, normal);
            const int radialCount = 7; const int sides = 6;
            float minimumClearance = float.NegativeInfinity;
            for (int rootIndex = 0; rootIndex < radialCount; rootIndex++)
            {
                float angle = rootIndex * Mathf.PI * 2f / radialCount;
                float holdfastAngle = angle + 2.576106f;
                float scale = 0.7f + 0.035f * Mathf.Sin(rootIndex * 2.1f);
                // These are the same rim point and holdfast endpoint that Create builds. Only the
                // holdfast end b is tested, because that is the lowest part of the nest.
                Vector3 a = rotation * new Vector3(Mathf.Cos(angle) * scale, -0.035f + 0.012f * Mathf.Sin(rootIndex * 1.4f), Mathf.Sin(angle) * scale);
                Vector3 b = rotation * new Vector3(Mathf.Cos(holdfastAngle) * 0.39f, -0.09f + 0.008f * (rootIndex % 3), Mathf.Sin(holdfastAngle) * 0.39f);
                Vector3 forward = (b - a).normalized;
                // Builds a frame around the tube direction, switching the reference axis when the
                // tube is nearly vertical so the cross product cannot collapse.
                Vector3 side = Vector3.Cross(forward, Mathf.Abs(forward.y) > .9f ? Vector3.forward : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(forward, side);
                for (int side_i = 0; side_i < sides; side_i++)
                {
                    float theta = side_i * Mathf.PI / 3f;
                    // Six points on the 0.014 m holdfast end ring match the end radius of the
                    // holdfast tube. Each one is probed straight down at the anchor's XZ plus its
                    // own offset.
                    Vector3 sample = b + (side * Mathf.Cos(theta) + up * Mathf.Sin(theta)) * 0.014f;
                    if (!Sample(support, new Vector3(anchor.x + sample.x, anchor.y, anchor.z + sample.z), out RaycastHit hit) || hit.normal.y < 0.92f)
                    {
                        reason = "woven base support"; rotation = Quaternion.identity; return false;
                    }
                    // hit.y minus sample.y is the anchor height at which that point would rest on
                    // the ground. Taking the maximum over all 42 points lifts the nest until none
                    // of them sinks below the ground.
                    minimumClearance = Mathf.Max(minimumClearance, hit.point.y - sample.y);
                }
            }

            // XZ stays fixed, and only the height changes, plus a 2 mm gap.
            fitted = new Vector3(anchor.x, minimumClearance + 0.002f, anchor.z);
            // Rejects a height that is not finite, or one more than 0.25 m away from the centre
            // hit.
            if (float.IsNaN(minimumClearance) || float.IsInfinity(minimumClearance) || Mathf.Abs(fitted.y - center.point.y) > 0.25f)
            {
                reason = "finite contact height bound"; fitted = anchor; rotation = Quaternion.identity; return false;
            }
            return true;
        }

        /// <summary>
        /// Exposes the same exclusion test to other classes.
        /// </summary>
        internal static bool NativePlantFootprintClear(Vector3 p, float radius)
        {
            return Clear(p, radius);
        }

        /// <summary>
        /// Returns false if p plus radius is too close to anything listed below. All distances are
        /// horizontal.
        /// </summary>
        static bool Clear(Vector3 p, float radius)
        {
            // The clearances are 32 m from the entry, 42 m from the teleporter and 14 m from each
            // zone's navigation anchor, each with radius added.
            if (Distance(p, OathfallDraftTerrain.Entry, OathfallDraftTerrain.Entry) < 32f + radius || Distance(p, OathfallDraftTerrain.TeleporterCenter, OathfallDraftTerrain.TeleporterCenter) < 42f + radius) return false;
            foreach (DraftZone z in OathfallDraftTerrain.Zones) if (Distance(p, z.navigationAnchor, z.navigationAnchor) < 14f + radius) return false;
            foreach (DraftRoute r in OathfallDraftTerrain.GroundRoutes)
                for (int i = 1; i < r.points.Length; i++) if (Distance(p, r.points[i - 1], r.points[i]) < r.width * .5f + 6f + radius) return false;
            foreach (Vector3[] r in OathfallStageTerrain.WalkingRoutes)
                for (int i = 1; i < r.Length; i++) if (Distance(p, r[i - 1], r[i]) < 8f + radius) return false;
            foreach (DraftPad pad in OathfallStageTerrain.AllPads)
            {
                // Around each pad, the launch segment and the approach segment are each kept 20 m
                // clear.
                if (Distance(p, pad.origin, pad.destination) < 20f + radius || Distance(p, pad.approach, pad.origin) < 20f + radius) return false;
                Vector3 velocity = (pad.destination - pad.origin) / pad.flightTime; velocity.y = 0f;
                // Also keeps clear a landing run past the destination, along the horizontal launch
                // velocity and v²/160 long. For example, 40 m of horizontal travel over 2 s gives
                // v = 20, so the run is 400/160 = 2.5 m.
                if (Distance(p, pad.destination, pad.destination + velocity.normalized * (velocity.sqrMagnitude / 160f)) < 20f + radius) return false;
            }
            return true;
        }

        /// <summary>
        /// Destroying the root, including during the failure cleanup in Build, frees every
        /// generated asset.
        /// </summary>
        void OnDestroy() { foreach (UnityEngine.Object o in owned) if (o) Destroy(o); owned.Clear(); }

        /// <summary>
        /// Builds one mesh's triangles without shared vertices. Every triangle adds three vertices,
        /// three indices and three UVs, and the lists stay parallel.
        /// </summary>
        sealed class Batch
        {
            readonly OathfallLivingRegions owner;
            internal readonly List<Vector3> points = new List<Vector3>();
            internal readonly List<int> indices = new List<int>();
            internal readonly List<Vector2> uv = new List<Vector2>();
            internal Batch(OathfallLivingRegions owner) { this.owner = owner; }
            void Tri(Vector3 a, Vector3 b, Vector3 c, int color)
            {
                // The limit of 54000 vertices keeps the mesh under the 65535 vertices that Unity's
                // default 16-bit index format can address. Going over throws, and Build then
                // cleans up.
                if (points.Count + 3 > 54000) throw new InvalidOperationException("Living region mesh budget exceeded");
                // Converts world positions to the owner's local space. Each vertex gets the
                // palette UV for its colour column.
                foreach (Vector3 p in new[] { a, b, c }) { indices.Add(points.Count); points.Add(owner.transform.InverseTransformPoint(p)); uv.Add(OathfallDetailPalette.UV(color, 6, .45f, 0f)); }
            }
            internal void Ribbon(Vector3 a, Vector3 b, Vector3 side, int color) { Tri(a - side, b - side, a + side, color); Tri(a + side, b - side, b + side, color); }
            internal void Tube(Vector3 a, Vector3 b, float ra, float rb, int color)
            {
                // Builds a perpendicular frame around the tube axis, swapping the helper axis when
                // the tube is nearly vertical.
                Vector3 x = (b - a).normalized; Vector3 z = Vector3.Cross(x, Mathf.Abs(x.y) > .9f ? Vector3.forward : Vector3.up).normalized; Vector3 y = Vector3.Cross(x, z);
                for (int i = 0; i < 6; i++)
                {
                    float a1 = i * Mathf.PI / 3f, a2 = (i + 1) * Mathf.PI / 3f;
                    Vector3 u1 = z * Mathf.Cos(a1) + y * Mathf.Sin(a1), u2 = z * Mathf.Cos(a2) + y * Mathf.Sin(a2);
                    // Each of the six sides adds two wall triangles and one cap triangle at end b,
                    // so a tube uses 54 vertices. End a has no cap.
                    Tri(a + u1 * ra, a + u2 * ra, b + u1 * rb, color); Tri(a + u2 * ra, b + u2 * rb, b + u1 * rb, color); Tri(b, b + u1 * rb, b + u2 * rb, color);
                }
            }
            /// <summary>
            /// Makes a flat ellipse as a fan of 20 triangles around p.
            /// </summary>
            internal void EllipticalWaterLens(Vector3 p, float radiusX, float radiusZ, int color)
            {
                for (int i = 0; i < 20; i++)
                {
                    float a1 = i * Mathf.PI / 10f, a2 = (i + 1) * Mathf.PI / 10f;
                    Tri(p, p + new Vector3(Mathf.Cos(a2) * radiusX, 0f, Mathf.Sin(a2) * radiusZ),
                        p + new Vector3(Mathf.Cos(a1) * radiusX, 0f, Mathf.Sin(a1) * radiusZ), color);
                }
            }
            /// <summary>
            /// Calls Tri to keep the budget and the vertex handling, then overwrites the three
            /// palette UVs with the water UVs given.
            /// </summary>
            void WaterTri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc)
            {
                int first = uv.Count;
                Tri(a, b, c, 4);
                uv[first] = ua; uv[first + 1] = ub; uv[first + 2] = uc;
            }
            internal void ShallowPool(Vector3 center, float rx, float rz, float phase)
            {
                // Uses 32 fan triangles. Index 32 wraps to 0 inside PoolPerimeter, which closes
                // the rim. The UVs map the unit perimeter into the 0..1 square around (0.5, 0.5).
                for (int i = 0; i < 32; i++)
                {
                    Vector2 p0 = PoolPerimeter(i, phase), p1 = PoolPerimeter(i + 1, phase);
                    WaterTri(center, center + new Vector3(p1.x * rx, 0f, p1.y * rz), center + new Vector3(p0.x * rx, 0f, p0.y * rz),
                        new Vector2(0.5f, 0.5f), p1 * 0.5f + Vector2.one * 0.5f, p0 * 0.5f + Vector2.one * 0.5f);
                }
            }
            static Vector2 PoolPerimeter(int index, float phase)
            {
                // Point 8 is set to the midpoint of points 7 and 9, which makes that stretch of
                // rim straight so it matches the channel outlet.
                if (index == 8)
                    return (PoolPerimeter(7, phase) + PoolPerimeter(9, phase)) * 0.5f;
                float angle = (index % 32) * Mathf.PI / 16f;
                // The radius varies between 0.83 and 0.99, so the pool UVs stay inside 0..1. The
                // phase gives each zone a different outline.
                float radial = 0.91f + 0.055f * Mathf.Sin(angle * 3f + phase) + 0.025f * Mathf.Cos(angle * 5f - phase);
                return new Vector2(Mathf.Cos(angle) * radial, Mathf.Sin(angle) * radial);
            }
            /// <summary>
            /// Static, so Create can find the outlet before it builds the pool. Left is perimeter
            /// point 9 and right is point 7, scaled by the pool radii.
            /// </summary>
            internal static void PoolOutletEdge(Vector3 center, float rx, float rz, float phase, out Vector3 left, out Vector3 right)
            {
                Vector2 l = PoolPerimeter(9, phase), rr = PoolPerimeter(7, phase);
                left = center + new Vector3(l.x * rx, 0f, l.y * rz);
                right = center + new Vector3(rr.x * rx, 0f, rr.y * rz);
            }
            /// <summary>
            /// The first cross-section uses the pool's outlet corners. Later ones are offset
            /// sideways from the path.
            /// </summary>
            internal void WaterChannel(Vector3[] path, Vector3 shoreLeft, Vector3 shoreRight)
            {
                Vector3[] left = new Vector3[path.Length], rightSide = new Vector3[path.Length];
                left[0] = shoreLeft; rightSide[0] = shoreRight;
                for (int i = 1; i < path.Length; i++)
                {
                    // The direction is a central difference, with the index clamped at the last
                    // point.
                    Vector3 along = path[Math.Min(path.Length - 1, i + 1)] - path[i - 1];
                    Vector3 side = Vector3.Cross(Vector3.up, along).normalized;
                    // The half-width narrows from 0.12 m to 0.035 m at the final point. For
                    // example, i = 5 of 6 points gives 0.12 − 0.085.
                    float width = 0.12f - 0.085f * i / (path.Length - 1);
                    left[i] = path[i] - side * width; rightSide[i] = path[i] + side * width;
                }
                for (int i = 1; i < path.Length; i++)
                {
                    float a = (i - 1) / (float)(path.Length - 1), b = i / (float)(path.Length - 1);
                    // U runs across the channel from 0.2 to 0.8, and V follows the fraction of
                    // length along it.
                    WaterTri(left[i - 1], left[i], rightSide[i - 1], new Vector2(.2f, a), new Vector2(.2f, b), new Vector2(.8f, a));
                    WaterTri(rightSide[i - 1], left[i], rightSide[i], new Vector2(.8f, a), new Vector2(.2f, b), new Vector2(.8f, b));
                }
            }
            /// <summary>
            /// Makes a small four-faced tetrahedron, scaled and rotated around center.
            /// </summary>
            internal void ShellChip(Vector3 center, Quaternion rotation, float size, int color)
            {
                Vector3[] local = {
                    new Vector3(-0.10f,0f,-0.06f), new Vector3(0.10f,0f,-0.06f),
                    new Vector3(0f,0f,0.12f), new Vector3(0.01f,0.035f,0f)
                };
                for (int i = 0; i < 4; i++) local[i] = center + rotation * (local[i] * size);
                Vector3 centroid = (local[0] + local[1] + local[2] + local[3]) * 0.25f;
                int[] faces = { 0,1,2, 0,3,1, 1,3,2, 2,3,0 };
                for (int i = 0; i < faces.Length; i += 3)
                {
                    Vector3 a = local[faces[i]], b = local[faces[i + 1]], c = local[faces[i + 2]];
                    // Each face's winding is chosen so its normal points away from the centroid,
                    // which makes every face look outward whatever the rotation or scale.
                    if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - centroid) < 0f)
                        Tri(a, c, b, color);
                    else Tri(a, b, c, color);
                }
            }
        }
    }
}
