/*
 * Draws ground-hugging warning lines that preview a boss attack. Begin attaches the component
 * under the attacker, and Update then fades the lines in over the windup. Update also redraws the
 * shape every 0.12 s until the windup ends, then freezes it through the impact, hides it
 * afterwards and destroys itself once the attack's duration has passed. Refresh picks the shape by
 * AttackId and sends point lists through GroundLine, which drapes them onto world geometry.
 * AddLine draws the results from a pool of at most 48 LineRenderers.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Zenlelin.PrismantleBoss
{
    public sealed class PrismantleTelegraph : MonoBehaviour
    {
        CharacterBody body;
        PrismantleAttackState state;
        Material material;
        readonly List<LineRenderer> lines = new List<LineRenderer>();
        Vector3 origin;
        Vector3 direction;
        float nextRefresh;
        bool anchored;
        int usedLines;
        public int VisibleLineCount { get { return usedLines; } }
        /// <summary>
        /// Returns null when the owner is missing or no graphics device exists, so callers must
        /// null-check the result.
        /// </summary>
        public static PrismantleTelegraph Begin(CharacterBody owner, PrismantleAttackState attack)
        {
            if (!owner || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
            var go = new GameObject("PrismantleAttackTelegraph"); go.transform.SetParent(owner.transform, false);
            var t = go.AddComponent<PrismantleTelegraph>(); t.body = owner; t.state = attack; t.material = PrismantleMaterials.Line(); t.Refresh();
            return t;
        }
        void Update()
        {
            // Any exit condition tears the whole object down, including the owner's death or the
            // attack state going away.
            if (!body || !body.healthComponent || !body.healthComponent.alive || state == null || state.PresentationAge >= state.Duration) { Destroy(gameObject); return; }
            float age = state.PresentationAge;
            if (age >= state.Windup + state.ImpactDuration) { Clear(); return; }
            // Refresh runs before anchored is set, so the frame that reaches the windup still
            // redraws once before the shape freezes.
            if (Time.time >= nextRefresh && !anchored) Refresh();
            if (age >= state.Windup) anchored = true;
            // Alpha rises from 0.3 to 0.85 across the windup, for example 0.575 at half of it,
            // then holds at 0.95.
            float a = age < state.Windup ? Mathf.Lerp(0.3f, 0.85f, Mathf.Clamp01(age / state.Windup)) : 0.95f;
            Color c = state.AttackId == 0 ? new Color(0.55f, 0.3f, 1f, a) : state.AttackId == 1 ? new Color(1f, 0.45f, 0.12f, a) : new Color(0.25f, 0.85f, 1f, a);
            foreach (var l in lines) if (l && l.enabled) { l.startColor = c; l.endColor = c; }
        }
        void Refresh()
        {
            nextRefresh = Time.time + 0.12f; origin = body.footPosition; direction = Vector3.ProjectOnPlane(state.Direction, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
            usedLines = 0; foreach (var l in lines) if (l) l.enabled = false;
            if (state.AttackId == 0)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Fans five beams at -24, -12, 0, 12 and 24 degrees around the attack
                    // direction.
                    Vector3 d = Quaternion.AngleAxis((i - 2) * 12f, Vector3.up) * state.Direction;
                    float max = 90f; Vector3 aim = body.aimOrigin; RaycastHit hit;
                    // Each beam is cut short at the first world hit within 90 units of the aim
                    // origin.
                    if (Physics.Raycast(aim, d, out hit, max, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) max = hit.distance;
                    var pts = new List<Vector3>(); const int segments = 30; for (int j = 0; j <= segments; j++) pts.Add(aim + d * max * j / segments); GroundLine(pts, 0.14f);
                }
                return;
            }
            if (state.AttackId == 1)
            {
                var wave = new List<Vector3>();
                // Outer arc at radius 10, with 25 points spanning -60 to +60 degrees.
                for (int j = 0; j <= 24; j++) wave.Add(origin + Quaternion.AngleAxis(-60f + j * 5f, Vector3.up) * direction * 10f);
                GroundLine(wave, 0.20f);
                // This list and the next draw the straight edges of the 120-degree fan out to
                // radius 10.
                var center = new List<Vector3> { origin, origin + Quaternion.AngleAxis(-60f, Vector3.up) * direction * 5f, origin + Quaternion.AngleAxis(-60f, Vector3.up) * direction * 10f }; GroundLine(center, 0.20f);
                var left = new List<Vector3> { origin, origin + Quaternion.AngleAxis(60f, Vector3.up) * direction * 5f, origin + Quaternion.AngleAxis(60f, Vector3.up) * direction * 10f }; GroundLine(left, 0.20f);
                // Inner arcs sit at radii 2.5, 5 and 7.5.
                for (int k = 1; k <= 3; k++)
                {
                    var arc = new List<Vector3>();
                    for (int j = 0; j <= 12; j++) arc.Add(origin + Quaternion.AngleAxis(-60f + j * 10f, Vector3.up) * direction * (k * 2.5f));
                    GroundLine(arc, 0.075f);
                }
                return;
            }
            // Lane length is capped at 18 and at the clearance ahead.
            float length = Mathf.Min(18f, CombatGeometry.Clearance(body, direction, 18f));
            // Walks forward in 0.5 steps and backs off one step at the first gap, so a gap found
            // at f=6 gives length 5.5.
            for (float f = 0f; f <= length; f += 0.5f) if (!CombatGeometry.GroundAhead(body, direction * (f + body.radius))) { length = Mathf.Max(0f, f - 0.5f); break; }
            // If the endpoint still lacks ground, length snaps down to the 0.5 grid minus one
            // step: 7.3 becomes 6.5.
            if (!CombatGeometry.GroundAhead(body, direction * (length + body.radius))) length = Mathf.Max(0f, Mathf.Floor(length * 2f) * 0.5f - 0.5f);
            // Half-width of the lane, at least 2.
            float w = Mathf.Max(2f, body.radius + 1.2f); Vector3 side = Vector3.Cross(Vector3.up, direction) * w;
            for (int s = -1; s <= 1; s += 2) { var rail = new List<Vector3>(); for (int j = 0; j <= 12; j++) rail.Add(origin + side * s + direction * (length * j / 12f)); GroundLine(rail, 0.20f); }
            // Semicircular caps: e=0 sweeps 90 to 270 degrees behind the origin, and e=1 sweeps
            // -90 to 90 degrees ahead of the lane's end.
            for (int e = 0; e <= 1; e++) { var arc = new List<Vector3>(); float start = e == 0 ? 90f : -90f; for (int j = 0; j <= 16; j++) { float a = start + j * 180f / 16f; arc.Add(origin + direction * length * e + Quaternion.AngleAxis(a, Vector3.up) * direction * w); } GroundLine(arc, 0.15f); }
        }
        void GroundLine(List<Vector3> points, float width)
        {
            var grounded = new List<Vector3>();
            foreach (var raw in points)
            {
                RaycastHit hit;
                // Casts down from 12 units above each point, over a 40-unit range.
                bool found = Physics.Raycast(raw + Vector3.up * 12f, Vector3.down, out hit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                // Starts a new line when a point finds no ground or jumps more than 4 units
                // vertically, so lines never bridge cliffs or holes.
                if (!found || grounded.Count > 0 && Mathf.Abs(grounded[grounded.Count - 1].y - hit.point.y) > 4f) { AddLine(grounded, width); grounded.Clear(); if (!found) continue; }
                // The slight lift keeps the line from sinking into the surface.
                grounded.Add(hit.point + Vector3.up * 0.08f);
            }
            AddLine(grounded, width);
        }
        void AddLine(List<Vector3> points, float width)
        {
            // Runs shorter than two points are dropped, and drawing stops once 48 lines are in
            // use.
            if (points.Count < 2 || usedLines >= 48) return;
            LineRenderer r;
            // Renderers are reused in order and created lazily; new ones are kept in the pool
            // across refreshes.
            if (usedLines < lines.Count) r = lines[usedLines]; else { var go = new GameObject("WarningLine"); go.transform.SetParent(transform, false); r = go.AddComponent<LineRenderer>(); r.sharedMaterial = material; r.useWorldSpace = true; r.numCapVertices = 2; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; lines.Add(r); }
            usedLines++; r.enabled = true; r.widthMultiplier = width; r.positionCount = points.Count; r.SetPositions(points.ToArray());
        }
        void Clear() { usedLines = 0; foreach (var l in lines) if (l) l.enabled = false; }
        void OnDisable() { Clear(); }
        /// <summary>
        /// The material given to this component in Begin is destroyed here.
        /// </summary>
        void OnDestroy() { Clear(); if (material) Destroy(material); }
    }
}
