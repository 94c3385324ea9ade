/*
 * Replaces a character's native model and hurtboxes with an authored mesh rig attached under the
 * model transform, and puts them back later. Attach records the original renderer infos, main
 * skinned renderer, hurtbox array, main hurtboxes, aim origin and group counters. It then hides
 * the native renderers, disables the native hurtboxes, and installs replacements built from
 * capsule volumes between named bones. A flag is set after each replacement, and Restore undoes
 * only flagged items whose current value is still the one installed here. Restore runs from
 * Attach's failure path and from OnDestroy, and the restored flag stops its body from running
 * twice.
 */
using System.Linq;

namespace Zenlelin.PrismantleBoss
{
    internal sealed class PrismantleBeastIntegration : UnityEngine.MonoBehaviour
    {

        /// <summary>
        /// Both reflection handles are resolved once per type load, and Attach refuses to run if
        /// either lookup came back null.
        /// </summary>
        private static readonly System.Reflection.FieldInfo MainRenderer = typeof(RoR2.CharacterModel).GetField("mainSkinnedMeshRenderer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.PropertyInfo BodyMain = typeof(RoR2.CharacterBody).GetProperty("mainHurtBox", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Snapshots of the native renderers and hurtboxes taken before they were hidden, used by
        /// Restore to bring them back.
        /// </summary>
        private readonly System.Collections.Generic.List<RendererState> rendererStates = new System.Collections.Generic.List<RendererState>();
        private readonly System.Collections.Generic.List<HurtState> hurtStates = new System.Collections.Generic.List<HurtState>();
        private RoR2.CharacterBody body; private RoR2.CharacterModel model; private RoR2.HurtBoxGroup group;
        /// <summary>
        /// The old* fields hold the values found before Attach ran, and the owned* fields hold the
        /// replacements. Restore compares against the owned* fields to detect whether other code
        /// has replaced them since.
        /// </summary>
        private RoR2.CharacterModel.RendererInfo[] oldInfos;
        private UnityEngine.SkinnedMeshRenderer oldMainRenderer;
        private RoR2.HurtBox[] oldHurts; private RoR2.HurtBox oldGroupMain, oldBodyMain;
        private UnityEngine.Transform oldAim;
        private RoR2.CharacterModel.RendererInfo[] ownedInfos;
        private UnityEngine.SkinnedMeshRenderer ownedMainRenderer;
        private RoR2.HurtBox[] ownedHurts; private RoR2.HurtBox ownedMainHurt;
        private UnityEngine.Transform ownedAim;
        private int oldBullseyeCount, ownedBullseyeCount, oldDeactivationCounter;
        /// <summary>
        /// One flag per replaced item, so a failure partway through Attach restores only what was
        /// actually published.
        /// </summary>
        private bool infosPublished, mainRendererPublished, hurtsPublished, groupMainPublished, bodyMainPublished, aimPublished, restored;

        internal static UnityEngine.GameObject Attach(RoR2.CharacterBody body, UnityEngine.Transform parent)
        {
            var model = parent.GetComponent<RoR2.CharacterModel>();
            var group = parent.GetComponent<RoR2.HurtBoxGroup>();
            // Checked before anything is changed, so this throw needs no cleanup.
            if (!model || !group || BodyMain == null || MainRenderer == null) throw new System.InvalidOperationException("Beast integration requires native model/hurtbox contracts");
            // Collected before the authored assets are attached, so renderers they add are not in
            // this list and stay visible.
            var foreignRenderers = parent.GetComponentsInChildren<UnityEngine.Renderer>(true);
            var assets = PrismantleBeastAssets.Attach(body, parent);
            var host = assets.gameObject.AddComponent<PrismantleBeastIntegration>();
            host.body = body; host.model = model; host.group = group;
            // Originals are captured outside the try so that Restore always has them.
            host.oldInfos = model.baseRendererInfos;
            host.oldMainRenderer = (UnityEngine.SkinnedMeshRenderer)MainRenderer.GetValue(model);
            host.oldHurts = group.hurtBoxes; host.oldGroupMain = group.mainHurtBox; host.oldBodyMain = body.mainHurtBox;
            host.oldAim = body.aimOriginTransform; host.oldBullseyeCount = group.bullseyeCount;
            host.oldDeactivationCounter = group.hurtBoxesDeactivatorCounter;
            // Any throw in this block runs Restore, disables and destroys the assets object, and
            // rethrows.
            try
            {
                // Place the authored mesh so that its lowest point rests at the body's foot position.
                var or = assets.Definition.offset;
                var footLocal = parent.InverseTransformPoint(body.footPosition);
                // For example, with foot local y = -1, SourceBounds.min.y = -0.5, local scale y =
                // 2 and offset y = 0, the result is -1 + 1 = 0. The mesh bottom then sits at -1,
                // level with the foot.
                assets.transform.localPosition = new UnityEngine.Vector3(or.x, footLocal.y - assets.SourceBounds.min.y * assets.transform.localScale.y + or.y, or.z);
                foreach (var r in foreignRenderers) if (r) { host.rendererStates.Add(new RendererState { renderer = r, enabled = r.enabled, forced = r.forceRenderingOff }); r.enabled = false; r.forceRenderingOff = true; }
                // Only the HurtBox and collider components are disabled, and the GameObject's
                // active state is recorded but left as it is.
                foreach (var h in host.oldHurts ?? System.Array.Empty<RoR2.HurtBox>()) if (h) { var c = h.GetComponent<UnityEngine.Collider>(); host.hurtStates.Add(new HurtState { hurt = h, collider = c, enabled = h.enabled, colliderEnabled = c && c.enabled, active = h.gameObject.activeSelf }); h.enabled = false; if (c) c.enabled = false; }
                host.ownedInfos = assets.Renderers.Select(r => new RoR2.CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On }).ToArray();
                model.baseRendererInfos = host.ownedInfos; host.infosPublished = true;
                // The renderer with the most vertices becomes the main renderer. First throws if
                // there are no renderers, which the catch handles.
                host.ownedMainRenderer = assets.Renderers.OrderByDescending(r => r.sharedMesh.vertexCount).First(); MainRenderer.SetValue(model, host.ownedMainRenderer); host.mainRendererPublished = true;
                // ToDictionary throws on bone names that differ only by case.
                var bones = assets.BoneNames.Select((name, index) => new { name, bone = assets.Bones[index] }).ToDictionary(x => x.name, x => x.bone, System.StringComparer.OrdinalIgnoreCase);
                float height = assets.SourceBounds.size.y * assets.transform.lossyScale.y;
                // Height is in world units. For example, bounds height 4 with lossy scale 2 gives
                // 8, which passes the 1 to 30 check.
                if (height < 1f || height > 30f) throw new System.InvalidOperationException("Unexpected authored beast height " + height);
                var hurts = new System.Collections.Generic.List<RoR2.HurtBox>();
                // Torso, head, and upper/lower segments of each arm and leg.
                host.AddVolume(bones, hurts, "pelvis", "spine_03", height * 0.125f, "Torso");
                host.AddVolume(bones, hurts, "neck_01", "head", height * 0.090f, "Head");
                // Each side adds four volumes, which gives ten in total with torso and head.
                foreach (var side in new[] { "l", "r" }) { host.AddVolume(bones, hurts, "upperarm_" + side, "lowerarm_" + side, height * 0.055f, "Upper arm " + side); host.AddVolume(bones, hurts, "lowerarm_" + side, "hand_" + side, height * 0.055f, "Forearm " + side); host.AddVolume(bones, hurts, "thigh_" + side, "calf_" + side, height * 0.070f, "Thigh " + side); host.AddVolume(bones, hurts, "calf_" + side, "foot_" + side, height * 0.060f, "Calf " + side); }
                host.ownedHurts = hurts.ToArray(); host.ownedMainHurt = hurts[0]; group.hurtBoxes = host.ownedHurts; host.hurtsPublished = true;
                // AddVolume marks every volume as a bullseye, so this count equals hurts.Count.
                host.ownedBullseyeCount = hurts.Count(h => h && h.isBullseye); group.bullseyeCount = host.ownedBullseyeCount;
                group.mainHurtBox = host.ownedMainHurt; host.groupMainPublished = true;
                BodyMain.SetValue(body, host.ownedMainHurt, null); host.bodyMainPublished = true;
                if (!bones.TryGetValue("head", out var head)) throw new System.InvalidOperationException("Beast native head bone absent");
                var aimObject = new UnityEngine.GameObject("PrismantleBeastAimOrigin");
                // The aim origin is parented to the head and pushed forward by 6% of the height
                // along the body's facing.
                aimObject.transform.SetParent(head, false); aimObject.transform.position = head.position + body.transform.forward * (height * 0.060f);
                host.ownedAim = aimObject.transform;
                body.aimOriginTransform = host.ownedAim; host.aimPublished = true;
                // The volumes were created inactive. They are switched on only if no deactivator
                // is active or the group lists them as ignored.
                foreach (var h in hurts) h.gameObject.SetActive(group.hurtBoxesDeactivatorCounter <= 0 || (group.ignoreDeactivateHurtboxes != null && group.ignoreDeactivateHurtboxes.Contains(h)));
                PrismantlePlugin.Log.LogInfo("Beast06 native rig attached bones=" + assets.Bones.Length + " clips=" + assets.ClipCount + " triangles=" + assets.Renderers.Sum(r => (int)r.sharedMesh.triangles.Length / 3) + " height=" + height + " simpleHurtVolumes=" + hurts.Count + " movementCapsuleUnchanged=true");
                return assets.gameObject;
            }
            catch { host.Restore(); assets.gameObject.SetActive(false); UnityEngine.Object.Destroy(assets.gameObject); throw; }
        }

        /// <summary>
        /// Builds one capsule spanning from bone start to bone end, parented to start so that it
        /// follows the animation, and appends its HurtBox to hurts.
        /// </summary>
        private void AddVolume(System.Collections.Generic.Dictionary<string, UnityEngine.Transform> bones, System.Collections.Generic.List<RoR2.HurtBox> hurts, string start, string end, float radius, string name)
        {
            if (!bones.TryGetValue(start, out var a) || !bones.TryGetValue(end, out var b)) throw new System.InvalidOperationException("Required Beast bone pair absent: " + start + "/" + end);
            var o = new UnityEngine.GameObject("PrismantleBeastHurt " + name);
            // The object starts inactive, and Attach decides later whether to activate it.
            o.SetActive(false);
            o.layer = RoR2.LayerIndex.entityPrecise.intVal;
            o.transform.SetParent(a, false);
            var localEnd = a.InverseTransformPoint(b.position);
            // The world-space radius is divided by the bone's Y scale to get local units. With
            // radius 1 and scale 0.01, the capsule radius becomes 100.
            float axisScale = UnityEngine.Mathf.Abs(a.lossyScale.y);
            if (axisScale < 1e-6f || localEnd.sqrMagnitude < 1e-6f) throw new System.InvalidOperationException("Invalid Beast bone damage volume scale/length: " + name);
            o.transform.localPosition = localEnd * .5f;
            // Direction 1 is the capsule's Y axis, and this rotation points that axis from start
            // toward end.
            o.transform.localRotation = UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, localEnd.normalized);
            var capsule = o.AddComponent<UnityEngine.CapsuleCollider>();
            capsule.direction = 1;
            capsule.radius = radius / axisScale;
            // The length is padded by 0.35 radius at each end and never drops below a sphere. With
            // length 10 and radius 4, the height is 12.8.
            capsule.height = UnityEngine.Mathf.Max(localEnd.magnitude + capsule.radius * .7f, 2f * capsule.radius);
            capsule.isTrigger = false;
            var h = o.AddComponent<RoR2.HurtBox>();
            h.healthComponent = body.healthComponent; h.hurtBoxGroup = group; h.isBullseye = true;
            // indexInGroup matches the position in the list, which becomes the order of
            // group.hurtBoxes.
            h.damageModifier = RoR2.HurtBox.DamageModifier.Normal; h.indexInGroup = (short)hurts.Count;
            hurts.Add(h);
        }
        /// <summary>
        /// Undoes each published change only if the target still holds this component's value, so
        /// changes made by other code afterwards are kept.
        /// </summary>
        private void Restore()
        {
            if (restored) return; restored = true;
            // A missing body or health component counts as dead, and the native visuals and
            // hurtboxes then stay off.
            bool dead = !body || !body.healthComponent || !body.healthComponent.alive;
            if (gameObject.activeSelf) gameObject.SetActive(false);
            // infos and hurts are true only when the arrays installed here are still in place.
            bool infos = model && infosPublished && model.baseRendererInfos == ownedInfos;
            bool hurts = group && hurtsPublished && group.hurtBoxes == ownedHurts;
            // The unchanged* flags also hold when nothing was published and the originals are
            // still present. If other code has swapped the arrays, the native renderers and
            // hurtboxes are left alone.
            bool unchangedInfos = model && (infos || (!infosPublished && model.baseRendererInfos == oldInfos));
            bool unchangedHurts = group && (hurts || (!hurtsPublished && group.hurtBoxes == oldHurts));
            if (infos) model.baseRendererInfos = oldInfos;
            if (model && mainRendererPublished && MainRenderer.GetValue(model) == ownedMainRenderer) MainRenderer.SetValue(model, oldMainRenderer);
            // The bullseye count is reverted only if nothing else has changed it since.
            if (hurts) { group.hurtBoxes = oldHurts; if (group.bullseyeCount == ownedBullseyeCount) group.bullseyeCount = oldBullseyeCount; }
            if (group && groupMainPublished && group.mainHurtBox == ownedMainHurt) group.mainHurtBox = oldGroupMain;
            if (body && bodyMainPublished && body.mainHurtBox == ownedMainHurt) BodyMain.SetValue(body, oldBodyMain, null);
            if (body && aimPublished && body.aimOriginTransform == ownedAim) body.aimOriginTransform = oldAim;
            // When the body is alive, this only turns renderers back on to their recorded state
            // and never turns off one that is already visible.
            if (unchangedInfos) foreach (var state in rendererStates) if (state.renderer) { if(dead){state.renderer.enabled=false;state.renderer.forceRenderingOff=true;} else { if(!state.renderer.enabled)state.renderer.enabled=state.enabled; if(state.renderer.forceRenderingOff)state.renderer.forceRenderingOff=state.forced; } }
            // While a deactivator is active, non-ignored boxes end up inactive. If one was active
            // at attach time but has cleared since, boxes that were inactive then are reactivated.
            // Deactivation happens before components are re-enabled, and activation happens after.
            if (unchangedHurts) foreach (var state in hurtStates) if (state.hurt) { if(dead){state.hurt.enabled=false;if(state.collider)state.collider.enabled=false;} else { bool ignored=group.ignoreDeactivateHurtboxes!=null&&group.ignoreDeactivateHurtboxes.Contains(state.hurt); bool activeDesired=state.hurt.gameObject.activeSelf; if(!ignored){ if(group.hurtBoxesDeactivatorCounter>0) activeDesired=false; else if(oldDeactivationCounter>0&&!state.active)activeDesired=true; } if(!activeDesired&&state.hurt.gameObject.activeSelf)state.hurt.gameObject.SetActive(false); if(!state.hurt.enabled)state.hurt.enabled=state.enabled; if(state.collider&&!state.collider.enabled)state.collider.enabled=state.colliderEnabled; if(activeDesired&&!state.hurt.gameObject.activeSelf)state.hurt.gameObject.SetActive(true); } }
        }
        /// <summary>
        /// Destroying the component, for example together with the assets object, puts the native
        /// rig back.
        /// </summary>
        private void OnDestroy() { Restore(); }

        private struct RendererState { internal UnityEngine.Renderer renderer; internal bool enabled, forced; }
        private struct HurtState { internal RoR2.HurtBox hurt; internal UnityEngine.Collider collider; internal bool enabled, colliderEnabled, active; }
    }
}
