/*
 * Builds a faceted crystal-and-rock carapace at runtime and fits it onto a Nullifier-style
 * character model. Attach is the entry point. It measures the four thigh bones in the Base bone's
 * local space and derives a mapping P from unit coordinates into that space. BuildCarapace, Gem,
 * Tusk and Wedge turn unit-space shapes into triangle lists through P. Add bakes each list into
 * its own child mesh under one root object. Every generated mesh and material is recorded on the
 * shared ShellLifetime, which also keeps the original skin mesh, materials, renderer infos and
 * armor visibility state, so whoever owns it can undo the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Playables;
using Random = UnityEngine.Random;
namespace Zenlelin.PrismantlePreview
{
    /// <summary>
    /// Static helpers that build the shell. Attach must run first, because every other method needs
    /// the root object, the ShellLifetime and the P mapping that it creates.
    /// </summary>
    internal static class PrismantleShell
    {
        /// <summary>
        /// Builds the main body from a lathe-like stack of four rings, three rock tiers, flank
        /// plates, gem mantles, face parts and tusks, all in P's unit space. It expects rock and
        /// gem to hold at least three materials each.
        /// </summary>
        private static void BuildCarapace(GameObject root, ShellLifetime life, Func<float, float, float, Vector3> P,
            Material[] rock, Material[] gem, Material ivory, Material glow)
        {
            // Eleven-point outline in the horizontal plane. Its x feeds P's right axis and its
            // second component feeds P's forward axis. It runs from the front (positive z) around
            // to the back.
            Vector2[] ring =
            {
                new(-.55f, .9f), new(0, 1.03f), new(.55f, .9f), new(.94f, .5f), new(1, -.14f),
                new(.82f, -.72f), new(.37f, -1.02f), new(-.37f, -1.02f), new(-.82f, -.72f),
                new(-1, -.14f), new(-.94f, .5f)
            };
            // Four horizontal rings from bottom (y -.65) to top (y .72). Each scales the outline
            // differently, so the sides bulge at the middle rings and taper at the top ring.
            Vector3[][] rings =
            {
                ring.Select(p => P(p.x * .77f, -.65f, p.y * .88f)).ToArray(),
                ring.Select(p => P(p.x, -.19f, p.y)).ToArray(),
                ring.Select(p => P(p.x * .94f, .22f, p.y * .96f)).ToArray(),
                ring.Select(p => P(p.x * .62f, .72f, p.y * .67f)).ToArray()
            };
            // Triangles are grouped by which rock material they get. Bucket i becomes mesh
            // CarapaceTier i with rock[i].
            var buckets = new[] { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
            // Interior reference point used to decide which way each triangle should face.
            var shellCenter = P(0, 0, 0);
            for (var ring0 = 0; ring0 < rings.Length - 1; ring0++)
            for (var i = 0; i < ring.Length; i++)
            {
                var next = (i + 1) % ring.Length;
                var a = rings[ring0][i];
                var b = rings[ring0][next];
                var c = rings[ring0 + 1][next];
                var d = rings[ring0 + 1][i];
                // The lowest band always uses tier 2. Higher bands use tier 1 on every third
                // segment (i = 0, 3, 6, 9) and tier 0 elsewhere, which gives a striped pattern.
                var faceType = ring0 == 0 ? 2 : i % 3 == 0 ? 1 : 0;
                // Each quad between rings is split into two triangles. The outward hint is the
                // triangle centroid minus the shell center, so TriFacing winds both away from the
                // interior.
                TriFacing(buckets[faceType], a, b, c, (a + b + c) / 3 - shellCenter);
                TriFacing(buckets[faceType], a, c, d, (a + c + d) / 3 - shellCenter);
            }
            for (var i = 0; i < ring.Length; i++)
            {
                var next = (i + 1) % ring.Length;
                // Closes the top and bottom with triangle fans. The top apex is offset slightly
                // backward. The outward hints are straight up and straight down rather than
                // centroid-based.
                TriFacing(buckets[0], P(0, .77f, -.05f), rings[3][i], rings[3][next], P(0, 1, 0) - shellCenter);
                TriFacing(buckets[2], P(0, -.65f, 0), rings[0][next], rings[0][i], P(0, -1, 0) - shellCenter);
            }
            // Three meshes in total. The band loop makes 66 triangles, and the caps add 22 more
            // (11 top, 11 bottom).
            for (var i = 0; i < 3; i++) Add(root, life, "CarapaceTier" + i, buckets[i], rock[i]);
            for (var side = -1; side <= 1; side += 2)
                for (var i = 0; i < 3; i++)
                {
                    // This value drives the z (forward) argument of P, not height. Rows sit at
                    // .47, -.02 and -.51, and rock[i % 2] alternates materials 0, 1, 0 along each
                    // side.
                    float y = .47f - i * .49f;
                    Wedge(root, life, "FlankScute", P(side * .73f, .27f, y + .2f), P(side * .98f, .05f, y + .15f),
                        P(side * .99f, -.33f, y - .12f), P(side * .75f, -.38f, y - .21f),
                        P(side * 1.065f, -.04f, y - .03f), rock[i % 2]);
                }

            // Single central gem down the spine. It rises from the back of the top and leans
            // rearward toward its tip.
            Gem(root, life, "CrownSpine", P(0, .6f, .12f), P(0, 1.34f, -.63f), P(.05f, 1.8f, -1.12f), .55f, .46f,
                gem);
            // side takes -1 and 1, mirroring each part across P's right axis.
            for (var side = -1; side <= 1; side += 2)
            {
                Gem(root, life, "MantleInner", P(side * .29f, .55f, .16f), P(side * .42f, 1.15f, -.55f),
                    P(side * .5f, 1.57f, -1.13f), .69f, .51f, gem);
                Gem(root, life, "MantleShoulder", P(side * .6f, .31f, .25f), P(side * .78f, .8f, -.38f),
                    P(side * .95f, 1.09f, -.97f), .67f, .46f, new[] { gem[1], gem[0], gem[2] });
                Gem(root, life, "RearCrystal", P(side * .46f, .37f, -.52f), P(side * .62f, .79f, -.94f),
                    P(side * .77f, 1.02f, -1.32f), .52f, .35f, gem);
                Wedge(root, life, "HeavyBrow", P(side * .12f, .19f, .78f), P(side * .55f, .12f, .75f),
                    P(side * .57f, -.25f, .95f), P(side * .16f, -.25f, 1.02f), P(side * .35f, -.02f, 1.12f), rock[1]);
                Gem(root, life, "InsetEye", P(side * .24f, -.13f, 1.02f), P(side * .29f, -.16f, 1.1f),
                    P(side * .39f, -.16f, 1.09f), .11f, .07f, new[] { glow, glow, glow });
                Tusk(root, life, P, side, ivory);
                Wedge(root, life, "UnderJawClaw", P(side * .52f, -.43f, .68f), P(side * .68f, -.48f, .69f),
                    P(side * .66f, -.68f, .89f), P(side * .54f, -.69f, .94f), P(side * .59f, -.77f, 1.12f), rock[2]);
                Gem(root, life, "MantleFissure", P(side * .56f, .32f, .25f), P(side * .78f, .16f, .09f),
                    P(side * .97f, -.05f, -.12f), .045f, .038f, new[] { glow, glow, glow });
            }

            Wedge(root, life, "LowerJaw", P(-.4f, -.42f, .85f), P(.4f, -.42f, .85f), P(.33f, -.68f, 1.03f),
                P(-.33f, -.68f, 1.03f), P(0, -.39f, 1.19f), rock[2]);
        }

        /// <summary>
        /// Hexagonal gem: a six-sided frustum from baseCenter (radius) to crown (crownRadius), then
        /// a pyramid to tip, closed with a fan across the base. Facets rotate through three
        /// material groups, so materials needs at least three entries.
        /// </summary>
        private static void Gem(GameObject root, ShellLifetime life, string name, Vector3 baseCenter, Vector3 crown,
            Vector3 tip, float radius, float crownRadius, Material[] materials)
        {
            var axis = (tip - baseCenter).normalized;
            // Unity's normalized returns a zero vector for near-zero input. This fallback
            // therefore only fires when the axis is practically parallel to Vector3.right.
            var across = Vector3.Cross(axis, Vector3.right).normalized;
            if (across.sqrMagnitude < .1f) across = Vector3.Cross(axis, Vector3.up).normalized;
            // across and up together form a perpendicular frame around the axis, in which the six
            // points are spaced 60 degrees apart.
            var up = Vector3.Cross(axis, across).normalized;
            var basePoints = new Vector3[6];
            var crownPoints = new Vector3[6];
            for (var i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3;
                var direction = across * Mathf.Cos(a) + up * Mathf.Sin(a);
                basePoints[i] = baseCenter + direction * radius;
                crownPoints[i] = crown + direction * crownRadius;
            }

            var buckets = new[] { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
            var gemCenter = (baseCenter + crown + tip) / 3;
            for (var i = 0; i < 6; i++)
            {
                var next = (i + 1) % 6;
                // Opposite sides share a group: facets 0 and 3 use group 0, 1 and 4 use group 1,
                // and 2 and 5 use group 2.
                var facetType = i % 3;
                TriFacing(buckets[facetType], basePoints[i], basePoints[next], crownPoints[next],
                    (basePoints[i] + basePoints[next] + crownPoints[next]) / 3 - gemCenter);
                TriFacing(buckets[facetType], basePoints[i], crownPoints[next], crownPoints[i],
                    (basePoints[i] + crownPoints[next] + crownPoints[i]) / 3 - gemCenter);
                TriFacing(buckets[facetType], crownPoints[i], crownPoints[next], tip,
                    (crownPoints[i] + crownPoints[next] + tip) / 3 - gemCenter);
                // The base cap always goes into group 2. It faces back along the axis, away from
                // the tip.
                TriFacing(buckets[2], basePoints[next], basePoints[i], baseCenter, -axis);
            }

            for (var i = 0; i < 3; i++) Add(root, life, name + "Facet" + i, buckets[i], materials[i]);
        }

        /// <summary>
        /// Curved tusk built as hexagonal cross-sections along four centre points. The sections
        /// shrink to radius zero at the tip. s is the mirror side (-1 or 1).
        /// </summary>
        private static void Tusk(GameObject root, ShellLifetime life, Func<float, float, float, Vector3> P, int s,
            Material material)
        {
            Vector3[] centers =
                { P(s * .46f, -.14f, .93f), P(s * .58f, -.44f, 1.09f), P(s * .61f, -.47f, 1.29f), P(s * .53f, -.31f, 1.48f) };
            // A last radius of zero collapses all six points of the final section onto the tip
            // centre.
            float[] radii = { .34f, .3f, .17f, .0f };
            var sections = new Vector3[4][];
            var faces = new List<Vector3>();
            for (var ring = 0; ring < 4; ring++)
            {
                // Central-difference direction, clamped at the ends. The end sections use their
                // single neighbour, while middle sections follow the bend between the points on
                // either side.
                var axis = (centers[Mathf.Min(ring + 1, 3)] - centers[Mathf.Max(ring - 1, 0)]).normalized;
                var across = Vector3.Cross(axis, Vector3.right).normalized;
                var depth = Vector3.Cross(axis, across).normalized;
                sections[ring] = new Vector3[6];
                for (var vertex = 0; vertex < 6; vertex++)
                    sections[ring][vertex] = centers[ring] +
                                             (across * Mathf.Cos(vertex * Mathf.PI / 3) +
                                              depth * Mathf.Sin(vertex * Mathf.PI / 3)) * radii[ring];
            }

            for (var ring = 0; ring < 3; ring++)
            for (var i = 0; i < 6; i++)
            {
                var next = (i + 1) % 6;
                var p0 = sections[ring][i];
                var p1 = sections[ring][next];
                var p2 = sections[ring + 1][next];
                var p3 = sections[ring + 1][i];
                var ringCenter = (centers[ring] + centers[ring + 1]) * .5f;
                TriFacing(faces, p0, p1, p2, (p0 + p1 + p2) / 3 - ringCenter);
                // In the last band both upper corners coincide at the tip, so the second triangle
                // would be degenerate and is skipped. The tusk ends up with 30 triangles.
                if (ring < 2) TriFacing(faces, p0, p2, p3, (p0 + p2 + p3) / 3 - ringCenter);
            }

            Add(root, life, "CurvedIvoryTusk", faces, material);
        }

        /// <summary>
        /// Validates the model, builds the shell under the Base bone, and hides the native armor.
        /// Lookups are by exact transform and renderer name, and it throws if any anchor is
        /// missing. On any later failure the partially built root is destroyed before the exception
        /// is rethrown.
        /// </summary>
        internal static GameObject Attach(CharacterBody body)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform)
                throw new ArgumentException("Missing native model");
            var model = body.modelLocator.modelTransform as Component;
            var transforms = model.GetComponentsInChildren<Transform>(true);
            // Only a bone named Base whose parent is ROOT qualifies, which excludes other
            // transforms that share the name.
            Transform baseBone = transforms.FirstOrDefault(t =>
                t.name == "Base" && t.parent && t.parent.name == "ROOT");
            SkinnedMeshRenderer armor = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => r.name == "NullifierArmorMesh");
            SkinnedMeshRenderer skin = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => r.name == "NullifierMesh");
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            var frontLeft = transforms.FirstOrDefault(t => t.name == "frontThigh.l");
            var frontRight = transforms.FirstOrDefault(t => t.name == "frontThigh.r");
            var rearLeft = transforms.FirstOrDefault(t => t.name == "backThigh.l");
            var rearRight = transforms.FirstOrDefault(t => t.name == "backThigh.r");
            if (!baseBone || !armor || !skin || !characterModel || !frontLeft || !frontRight || !rearLeft || !rearRight)
                throw new InvalidOperationException("Nullifier Base, armor or thigh anchors missing");
            var root = new GameObject("PrismantleOriginalShell");
            root.layer = armor.gameObject.layer;
            // Parenting without keeping world position leaves the root at identity in Base space.
            // Points produced by P are therefore Base-local coordinates.
            root.transform.SetParent(baseBone, false);
            var life = root.AddComponent<ShellLifetime>();
            life.armor = armor;
            // The armor's previous visibility is captured before anything changes. It is only
            // forced off at the very end, so a failure leaves it visible.
            life.oldForceOff = armor.forceRenderingOff;
            try
            {
                var front = (baseBone.InverseTransformPoint(frontLeft.position) +
                             baseBone.InverseTransformPoint(frontRight.position)) * .5f;
                var rear = (baseBone.InverseTransformPoint(rearLeft.position) +
                            baseBone.InverseTransformPoint(rearRight.position)) * .5f;
                var center = (front + rear) * .5f;
                // Width is the wider of the front and rear thigh spacings. Length is the distance
                // between the front and rear midpoints.
                var width = Mathf.Max(Vector3.Distance(baseBone.InverseTransformPoint(frontLeft.position),
                                baseBone.InverseTransformPoint(frontRight.position)),
                    Vector3.Distance(baseBone.InverseTransformPoint(rearLeft.position),
                        baseBone.InverseTransformPoint(rearRight.position)));
                var length = Vector3.Distance(front, rear);
                if (width < .01f || length < .01f) throw new InvalidOperationException("Degenerate Nullifier thigh spacing");
                var forward = (front - rear).normalized;
                // Flattening to the horizontal plane keeps the shell upright even if the front and
                // rear thighs sit at different heights. A near-vertical axis would flatten to
                // almost nothing and is rejected.
                forward.y = 0;
                forward.Normalize();
                if (forward.sqrMagnitude < .5f) throw new InvalidOperationException("Degenerate forward axis");
                var right = Vector3.Cross(Vector3.up, forward).normalized;
                // Worked example: width 1 and length 2 give a shell 2.9 wide, 6 long and 1.2 high.
                // P(1, 0, 0) then lands 2.9 along right from an origin that sits .9 below the
                // thigh centre.
                var shellWidth = width * 2.9f;
                var shellLength = length * 3f;
                var shellHeight = Mathf.Min(width, length) * 1.2f;
                var origin = center - Vector3.up * .9f;
                Func<float, float, float, Vector3> P = (x, y, z) =>
                    origin + right * (x * shellWidth) + Vector3.up * (y * shellHeight) + forward * (z * shellLength);
                var dark = Material(life, armor, new Color(.34f, .35f, .37f));
                // Leg isolation runs after the first material exists, because the remaining skin
                // is repainted with that same dark material.
                IsolateLegs(life, skin, characterModel, dark);
                var dark1 = Material(life, armor, new Color(.46f, .45f, .46f));
                var dark2 = Material(life, armor, new Color(.24f, .25f, .28f));
                var teal = Material(life, armor, new Color(.55f, .26f, .78f));
                var teal1 = Material(life, armor, new Color(.72f, .43f, .9f));
                var teal2 = Material(life, armor, new Color(.34f, .13f, .52f));
                // Gem materials get higher smoothness and a faint purple emission on top of the
                // defaults set by Material.
                foreach (var gemMat in new[] { teal, teal1, teal2 })
                {
                    gemMat.SetFloat("_Smoothness", .68f);
                    gemMat.SetFloat("_SpecularStrength", .4f);
                    gemMat.SetColor("_EmColor", new Color(.13f, .035f, .24f));
                    gemMat.SetFloat("_EmPower", .35f);
                }
                var ivory = Material(life, armor, new Color(.9f, .85f, .7f));
                var glow = Material(life, armor, new Color(1, .24f, .035f), true);
                BuildCarapace(root, life, P, new[] { dark, dark1, dark2 }, new[] { teal, teal1, teal2 }, ivory, glow);
                // Leg armor reuses the same root and lifetime, so it shares the same cleanup.
                PrismantleLegArmor.Attach(body, root, life, dark, dark1, glow);
                armor.forceRenderingOff = true;
                return root;
            }
            catch
            {
                // Destroying the root also removes its ShellLifetime component along with the
                // partial geometry.
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Replaces the skin's mesh with a copy that keeps only leg triangles, and paints it with
        /// one material. All checks run before any state on skin or model is changed. The originals
        /// are stored on life just before the swap.
        /// </summary>
        private static void IsolateLegs(ShellLifetime life, SkinnedMeshRenderer skin, CharacterModel model, Material material)
        {
            Mesh original = skin.sharedMesh;
            if (!original || !original.isReadable) throw new InvalidOperationException("NullifierMesh must be readable to isolate legs");
            var weights = original.boneWeights;
            Transform[] bones = skin.bones;
            if (weights.Length != original.vertexCount) throw new InvalidOperationException("NullifierMesh missing bone weights");
            var leg = new bool[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                // Null bones get an empty name, so they never count as leg bones.
                var n = bones[i] ? bones[i].name : "";
                leg[i] = n.StartsWith("frontThigh.") || n.StartsWith("frontCalf.") || n.StartsWith("frontFoot.") || n.StartsWith("frontToe.")
                         || n.StartsWith("backThigh.") || n.StartsWith("backCalf.") || n.StartsWith("backFoot.") || n.StartsWith("backToe.");
            }
            // A vertex counts as leg if at least half its skin weight is on leg bones. For
            // example, .3 frontCalf + .3 backThigh + .4 other sums to .6 and passes. Bone indices
            // outside the bone array are ignored.
            Func<int, bool> touchesLeg = index =>
            {
                var w = weights[index];
                float amount = 0;
                if (w.boneIndex0 < leg.Length && leg[w.boneIndex0]) amount += w.weight0;
                if (w.boneIndex1 < leg.Length && leg[w.boneIndex1]) amount += w.weight1;
                if (w.boneIndex2 < leg.Length && leg[w.boneIndex2]) amount += w.weight2;
                if (w.boneIndex3 < leg.Length && leg[w.boneIndex3]) amount += w.weight3;
                return amount >= .5f;
            };
            // Works on a copy, so the original asset is untouched. The copy is registered with
            // life even if a later check throws.
            var isolated = UnityEngine.Object.Instantiate(original);
            isolated.name = "PrismantleNativeLegs";
            life.meshes.Add(isolated);
            var retained = 0;
            for (var submesh = 0; submesh < original.subMeshCount; submesh++)
            {
                // A triangle survives only if all three of its vertices pass. Triangles at the hip
                // boundary, where some vertices fail, are dropped.
                var triangles = original.GetTriangles(submesh);
                var kept = new List<int>();
                for (var i = 0; i < triangles.Length; i += 3)
                    if (touchesLeg(triangles[i]) && touchesLeg(triangles[i + 1]) && touchesLeg(triangles[i + 2]))
                    {
                        kept.Add(triangles[i]);
                        kept.Add(triangles[i + 1]);
                        kept.Add(triangles[i + 2]);
                    }

                retained += kept.Count;
                isolated.SetTriangles(kept, submesh);
            }

            if (retained == 0) throw new InvalidOperationException("NullifierMesh leg filter retained no triangles");
            if (model.baseRendererInfos == null) throw new InvalidOperationException("Nullifier CharacterModel renderer infos missing");
            // A fresh array is edited and assigned, leaving the original array reference available
            // in life.originalInfos.
            var newInfos = model.baseRendererInfos.ToArray();
            var found = false;
            for (var i = 0; i < newInfos.Length; i++)
                if (newInfos[i].renderer == skin)
                {
                    newInfos[i].defaultMaterial = material;
                    found = true;
                }
            if (!found) throw new InvalidOperationException("NullifierMesh missing from CharacterModel renderer infos");
            life.skin = skin;
            life.originalMesh = original;
            life.originalMaterials = skin.sharedMaterials;
            life.characterModel = model;
            life.originalInfos = model.baseRendererInfos;
            skin.sharedMesh = isolated;
            model.baseRendererInfos = newInfos;
            skin.sharedMaterial = material;
        }

        /// <summary>
        /// Creates a flat-coloured material on the Hopoo deferred standard shader and registers it
        /// with life. Throws if the shader cannot be found. Each property is set only if the shader
        /// exposes it.
        /// </summary>
        private static Material Material(ShellLifetime life, Renderer source, Color color, bool glow = false)
        {
            var shader = Shader.Find("Hopoo Games/Deferred/Standard");
            if (!shader) throw new InvalidOperationException("HGStandard shader unavailable");
            var m = new Material(shader);
            life.materials.Add(m);
            m.name = "Prismantle " + color;
            // White textures make the tint colour alone decide the albedo and, when glow is on,
            // the emission.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", Texture2D.whiteTexture);
            // Emission is black with zero power unless glow is requested, in which case the
            // emission uses the material's own colour at power 1.
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", glow ? color : Color.black);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", glow ? 1 : 0);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", .2f);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", .12f);
            if (m.HasProperty("_NormalStrength")) m.SetFloat("_NormalStrength", 0);
            // 2 is the value of Unity's CullMode.Back, so only faces wound toward the viewer are
            // drawn. This is why TriFacing's winding matters.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 2);
            return m;
        }

        private static void Tri(List<Vector3> faces, Vector3 a, Vector3 b, Vector3 c)
        {
            faces.Add(a); faces.Add(b); faces.Add(c);
        }

        /// <summary>
        /// Appends one triangle and swaps b and c when the edge cross product points against
        /// outward. A zero dot product keeps the given order.
        /// </summary>
        private static void TriFacing(List<Vector3> faces, Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0) Tri(faces, a, c, b);
            else Tri(faces, a, b, c);
        }

        /// <summary>
        /// Closed five-point plate: four side triangles meet at the tip, and the a-b-c-d quad is
        /// split into two base triangles.
        /// </summary>
        private static void Wedge(GameObject root, ShellLifetime life, string name, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 tip, Material mat)
        {
            var v = new List<Vector3>();
            var plateCenter = (a + b + c + d + tip) / 5;
            TriFacing(v, a, b, tip, (a + b + tip) / 3 - plateCenter);
            TriFacing(v, b, c, tip, (b + c + tip) / 3 - plateCenter);
            TriFacing(v, c, d, tip, (c + d + tip) / 3 - plateCenter);
            TriFacing(v, d, a, tip, (d + a + tip) / 3 - plateCenter);
            // Base quad split along the a-c diagonal. Like the sides, it is oriented away from the
            // average of all five points.
            TriFacing(v, a, d, c, (a + d + c) / 3 - plateCenter);
            TriFacing(v, a, c, b, (a + c + b) / 3 - plateCenter);
            Add(root, life, name, v, mat);
        }

        /// <summary>
        /// Makes one child object holding a non-indexed mesh. Every three consecutive vertices form
        /// a triangle, and indices simply run 0 to n-1.
        /// </summary>
        private static void Add(GameObject root, ShellLifetime life, string name, List<Vector3> vertices, Material mat)
        {
            var obj = new GameObject(name) { layer = root.layer };
            obj.transform.SetParent(root.transform, false);
            var mesh = new Mesh { name = "Prismantle " + name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(Enumerable.Range(0, vertices.Count).ToArray(), 0);
            // Because no vertices are shared, RecalculateNormals gives each face its own flat
            // normal, which produces the hard faceted look.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            life.meshes.Add(mesh);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            obj.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }
}
