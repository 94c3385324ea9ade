/*
 * Draws a small animated line-art decoration under a parent transform. A theme string chooses the
 * shape, and a radius sets its size. Add builds a child object, one tinted material shared by
 * every stroke, and three or six LineRenderer strokes. It then runs Update once, so the points are
 * placed before the first frame. Each Update recomputes every point from the time since creation,
 * using one shape formula per theme and an optional swap that stands the figure upright. SetTint
 * recolours all strokes through the shared material, and OnDestroy releases that material.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace Zenlelin.Pantheon
{
    public sealed class SpellAccent : MonoBehaviour
    {
        /// <summary>
        /// Per-point distance fractions for the quake shape, indexed by point; its 11 entries match
        /// the 11 positions a quake stroke gets.
        /// </summary>
        private static readonly float[] QuakeRadii =
        {
            0.12f, 0.25f, 0.39f, 0.44f, 0.39f, 0.56f, 0.7f, 0.77f, 0.7f, 0.85f, 0.98f
        };

        /// <summary>
        /// Per-point angle offsets in radians for quake strokes, also 11 entries; the sign flips on
        /// odd strokes, so neighbouring strokes bend opposite ways.
        /// </summary>
        private static readonly float[] QuakeTurns =
        {
            0.0f, 0.09f, -0.045f, -0.18f, -0.045f, 0.075f, -0.065f, 0.09f, -0.065f, 0.035f, -0.025f
        };

        /// <summary>
        /// Tangential offsets of the furnace outline; FlameX and FlameY pair by index, and their 9
        /// entries match the furnace point count.
        /// </summary>
        private static readonly float[] FlameX =
            { -0.18f, -0.35f, -0.28f, -0.05f, 0.06f, 0.3f, 0.1f, 0.3f, 0.18f };
        private static readonly float[] FlameY = { 0.0f, 0.22f, 0.48f, 0.66f, 1.15f, 0.6f, 0.42f, 0.2f, 0.0f };
        /// <summary>
        /// Shared by all instances; it is loaded once and loaded again only if it becomes null or
        /// destroyed.
        /// </summary>
        private static Shader accentShader;
        public string Theme;
        public float Radius;
        private LineRenderer[] strokes;
        private Material material;
        private bool vertical;
        /// <summary>
        /// Time.time at creation; every animation in Update is driven by the age measured from it.
        /// </summary>
        private float born;

        /// <summary>
        /// Returns null when the ReducedEffects option is on, so callers must accept a missing
        /// accent. The theme picks stroke count, point count and width: brew gets 3 strokes of 17
        /// points, quake 6 of 11, furnace 6 of 9, and any other theme 6 of 5.
        /// </summary>
        internal static SpellAccent Add(
            Transform parent, string theme, float radius, Color tint, bool vertical = false)
        {
            if (Plugin.ReducedEffects != null && Plugin.ReducedEffects.Value)
            {
                return null;
            }
            GameObject go = new GameObject("PantheonAccent-" + theme) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            SpellAccent accent = go.AddComponent<SpellAccent>();
            accent.Theme = theme;
            accent.Radius = radius;
            accent.vertical = vertical;
            // Synchronous load: WaitForCompletion blocks until the addressable shader is ready.
            if (!accentShader)
            {
                accentShader = Addressables
                    .LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader")
                    .WaitForCompletion();
            }
            // One material per accent, shared by all strokes through sharedMaterial, so SetTint
            // reaches every one of them.
            accent.material = new Material(accentShader) { name = "PantheonAccent-" + theme };
            accent.material.SetTexture("_MainTex", Texture2D.whiteTexture);
            accent.material.SetColor("_Color", tint);
            accent.material.SetTexture("_EmTex", Texture2D.whiteTexture);
            accent.material.SetColor("_EmColor", tint);
            accent.material.SetFloat("_EmPower", 0.9f);
            accent.material.SetFloat("_Cull", 0.0f);
            accent.born = Time.time;
            int count = theme == "brew" ? 3 : 6;
            accent.strokes = new LineRenderer[count];
            for (int i = 0; i < count; i++)
            {
                GameObject next = new GameObject("AccentStroke" + i) { layer = go.layer };
                next.transform.SetParent(go.transform, false);
                LineRenderer line = next.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.sharedMaterial = accent.material;
                line.positionCount =
                    theme == "brew" ? 17 : (theme == "quake" ? 11 : (theme == "furnace" ? 9 : 5));
                line.startWidth = line.endWidth = theme == "shield" ? 0.018f
                    : (theme == "quake" ? 0.1f : (theme == "furnace" ? 0.075f : 0.035f));
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                accent.strokes[i] = line;
            }
            // Places the points now rather than waiting for Unity's next Update call, so the
            // strokes have their shape when first rendered.
            accent.Update();
            return accent;
        }

        private void Update()
        {
            // A component added without going through Add has no strokes and does nothing.
            if (strokes == null)
            {
                return;
            }
            float age = Time.time - born;
            for (int stroke = 0; stroke < strokes.Length; stroke++)
            {
                // Strokes are spread evenly round the circle: 60 degrees apart for six strokes,
                // 120 degrees for three.
                float baseAngle = stroke * Mathf.PI * 2.0f / strokes.Length;
                LineRenderer line = strokes[stroke];
                if (Theme == "quake")
                {
                    // Quake width fades to zero by 0.45 s. At age 0 the multiplier is 0.65; at
                    // 0.225 s it is about 0.71 × 1.1 ≈ 0.78; from 0.45 s on it is 0.
                    line.widthMultiplier = Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - age / 0.45f)) *
                        (0.65f + 0.45f * Mathf.Sin(Mathf.Clamp01(age / 0.45f) * Mathf.PI));
                }
                for (int point = 0; point < line.positionCount; point++)
                {
                    Vector3 position;
                    if (Theme == "quake")
                    {
                        float angle = baseAngle
                            + QuakeTurns[point] * (stroke % 2 == 0 ? 1.0f : -1.0f);
                        // The quake shape grows from 45% to full radius over its first 0.08 s.
                        float distance = Radius * QuakeRadii[point]
                            * Mathf.Lerp(0.45f, 1.0f, Mathf.Clamp01(age / 0.08f));
                        position = new Vector3(
                            Mathf.Cos(angle) * distance, 0.03f, Mathf.Sin(angle) * distance);
                    }
                    else if (Theme == "furnace")
                    {
                        // side points outward at this stroke's angle, and width is its horizontal
                        // perpendicular, so each flame stands on the ring at 82% of Radius.
                        Vector3 side = new Vector3(Mathf.Cos(baseAngle), 0.0f, Mathf.Sin(baseAngle));
                        Vector3 width = new Vector3(-side.z, 0.0f, side.x);
                        // reach swings between 0.8 and 1.0 at 3 radians per second, with the phase
                        // shifted per stroke so the flames flicker out of step.
                        float reach = 0.9f + 0.1f * Mathf.Sin(age * 3.0f + stroke * 1.7f);
                        position = side * (Radius * 0.82f)
                            + width * (FlameX[point] * (0.7f + Radius * 0.03f))
                            + Vector3.up * (0.03f + FlameY[point] * (1.0f + Radius * 0.02f) * reach);
                    }
                    else if (Theme == "brew")
                    {
                        // life loops from 0 to 1 about every 1.54 s, offset by a third per stroke.
                        // Each ring rises from 0.1 to 0.95 and shrinks to half its width as it
                        // climbs, then jumps back to the bottom.
                        float life = Mathf.Repeat(age * 0.65f + stroke / 3.0f, 1.0f);
                        // Sixteen steps per turn over 17 points makes the last point land on the
                        // first, closing the ring, which lies in the local XY plane.
                        float phase = point * Mathf.PI * 2.0f / 16.0f;
                        float width = 0.055f * (1.0f - life * 0.5f);
                        position = new Vector3(
                            Mathf.Cos(baseAngle) * Radius + Mathf.Cos(phase) * width,
                            0.1f + life * 0.85f + Mathf.Sin(phase) * width,
                            Mathf.Sin(baseAngle) * Radius);
                    }
                    else
                    {
                        // progress runs 0, 0.25, 0.5, 0.75 and 1 across the five points.
                        float progress = point / 4.0f;
                        float distance;
                        // solar arcs out from 68% of Radius at the ends to 98% in the middle, and
                        // shield from 45% to 100%. Any other theme goes straight from 48% to 98%.
                        if (Theme == "solar")
                        {
                            distance = Radius * (0.68f + 0.3f * Mathf.Sin(progress * Mathf.PI));
                        }
                        else if (Theme == "shield")
                        {
                            distance = Radius * (0.45f + 0.55f * Mathf.Sin(progress * Mathf.PI));
                        }
                        else
                        {
                            distance = Radius * (0.48f + 0.5f * progress);
                        }
                        // Each stroke fans across 0.16 radians, or 0.6 for void. Void strokes also
                        // turn at 0.2 radians per second in the negative direction.
                        float angle = baseAngle + (progress - 0.5f) * (Theme == "void" ? 0.6f : 0.16f)
                            + (Theme == "void" ? -age * 0.2f : 0.0f);
                        float height = Theme == "furnace" ? Mathf.Sin(progress * Mathf.PI) * 0.3f
                            : (Theme == "quake" ? (point % 2) * 0.045f : 0.035f);
                        position = new Vector3(
                            Mathf.Cos(angle) * distance, height, Mathf.Sin(angle) * distance);
                    }
                    if (vertical)
                    {
                        // Swapping y and z stands the figure up in the parent's local XY plane.
                        position = new Vector3(position.x, position.z, position.y);
                    }
                    line.SetPosition(point, position);
                }
            }
        }

        /// <summary>
        /// Changes both the base and the emission colour on the shared material, and does nothing
        /// once the material is gone.
        /// </summary>
        internal void SetTint(Color tint)
        {
            if (material)
            {
                material.SetColor("_Color", tint);
                material.SetColor("_EmColor", tint);
            }
        }

        /// <summary>
        /// The material is created in Add and owned here; Unity does not free it along with the
        /// GameObject, so it is destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (material)
            {
                Destroy(material);
            }
        }
    }
}
