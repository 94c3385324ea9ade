/*
 * Checks, on a live character body, that an authored Beast rig, its clips, renderers, materials,
 * colliders and damage capsules meet fixed expectations, and reports every result through a
 * caller-supplied check callback. Inspect runs the static checks and returns the asset component
 * only when the rig is ready. The coroutines Run and DeathAndCleanup each call Inspect first and
 * then drive the body: Run disables AI, reactions and damage, plays each attack through the
 * "Weapon" state machine and samples skinning with SkinSampler, while DeathAndCleanup kills the
 * body and checks that owned resources and hurtbox registrations are gone. Run puts AI, buffs,
 * hurtbox counter and input back in a finally block.
 */
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss {
    internal static class BossBeastValidation {
        /// <summary>
        /// Binding flags for OwnedResources, so that its reflection lookup finds the resource lists
        /// whether they are public or private instance fields.
        /// </summary>
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Always calls the callback, so passing checks are reported as well as failing ones, then
        /// returns the same flag so a caller can report and branch in one expression. Every message
        /// is prefixed with "BEAST ".
        /// </summary>
        static bool Require(Action<bool, string> check, bool pass, string message) {
            check(pass, "BEAST " + message);
            return pass;
        }

        /// <summary>
        /// Only the first gate can stop this method. Later failures are reported but the assets are
        /// still returned, so callers carry on after a failed hierarchy or material check.
        /// </summary>
        internal static PrismantleBeastAssets Inspect(Action<bool, string> check, CharacterBody body) {
            PrismantleModel model = body ? body.GetComponent<PrismantleModel>() : null;
            // The asset component is read from the model's Shell only after the model reports
            // Ready; otherwise assets stays null and the gate below fails.
            PrismantleBeastAssets assets = model && model.Ready ? model.Shell.GetComponent<PrismantleBeastAssets>() : null;
            if (!Require(check, body && body.healthComponent && assets && assets.Motion && assets.Motion.Ready, "actual ready authored Beast asset instance/motion (availability alone is insufficient)")) return null;

            // The rig must have exactly 71 bones and 71 names, and the names must be distinct
            // under ordinal comparison. A single duplicate name drops the Distinct count to 70 and
            // fails the check.
            bool hierarchy = assets.Bones != null && assets.BoneNames != null && assets.Bones.Length == 71 && assets.BoneNames.Length == 71 && assets.BoneNames.Distinct(StringComparer.Ordinal).Count() == 71;
            // Each bone must carry its listed name and must sit under its listed parent: a
            // negative Parents entry means the assets transform itself, so Parents[0] = -1 puts
            // bone 0 directly under the component. Its local scale must also stay within 0.00001
            // of the rest scale. The loop uses &= with no break, so every bone is evaluated.
            if (hierarchy) for (int i = 0; i < 71; i++) hierarchy &= assets.Bones[i] && assets.Bones[i].name == assets.BoneNames[i] && assets.Bones[i].parent == (assets.Parents[i] < 0 ? assets.transform : assets.Bones[assets.Parents[i]]) && Vector3.Distance(assets.Bones[i].localScale, assets.RestScales[i]) < .00001f;
            Require(check, hierarchy, "original71 named bones, topological hierarchy and authored rest scales retained");

            var originalClips = new[]{"Attack1","Attack2","Attack3","Attack4","Attack5","Attack6","Death1","Death2","GetHitB","GetHitB2","GetHitF","GetHitF2","GetHitL","GetHitL2","GetHitR","GetHitR2","Idle1","Idle2","JumpEnd","JumpLoop","JumpStart","Rage","Run","Turn180","WalkB","WalkF","WalkF2","WalkL","WalkR"};
            // Each suffix gets the "Anim_SciFi_Beast06_" prefix before lookup. ClipCount must be
            // exactly 29, the length of the list, so a loaded extra clip fails the check even when
            // every listed clip is present.
            Require(check, assets.ClipCount == 29 && originalClips.All(n => assets.Clips.ContainsKey("Anim_SciFi_Beast06_" + n)), "all29 original named clip payloads loaded, including six source attacks");

            // The CharacterModel supplies baseRendererInfos, which is the only place each
            // renderer's default material is looked up.
            RoR2.CharacterModel characterModel = body.modelLocator.modelTransform.GetComponent<RoR2.CharacterModel>();
            bool renderers = characterModel && assets.Renderers != null && assets.Renderers.Length > 0;
            int vertices = 0, triangles = 0;
            // A null renderer array is reported as count -1, so it can be told apart from an empty
            // array.
            Require(check, renderers, "renderer diagnostic prerequisites CharacterModel=" + (bool)characterModel + " rendererCount=" + (assets.Renderers == null ? -1 : assets.Renderers.Length));
            // Each renderer first writes its own detailed line through RendererDiagnostic. The
            // same core conditions are then folded into one aggregate flag here. The vertex and
            // triangle totals only feed the summary message.
            if (renderers) foreach (SkinnedMeshRenderer renderer in assets.Renderers) {
                renderers &= RendererDiagnostic(check, assets, characterModel, renderer);
                Mesh mesh = renderer ? renderer.sharedMesh : null;
                renderers &= renderer && mesh && mesh.isReadable && renderer.bones.SequenceEqual(assets.Bones) && mesh.bindposes.Length == 71 && renderer.rootBone == assets.Bones[0] && renderer.updateWhenOffscreen;
                // Triangles are counted as index count divided by three, so 3000 indices add 1000
                // triangles.
                if (mesh) { vertices += mesh.vertexCount; triangles += mesh.triangles.Length / 3;
                    // Exactly one base renderer info may reference this renderer. Zero entries or
                    // two entries both fail.
                    var entries = characterModel.baseRendererInfos.Where(i => i.renderer == renderer).ToArray(); renderers &= entries.Length == 1;
                    // The material is tied to a manifest entry by its name, "PrismantleBeast06 "
                    // plus the entry name. The first matching entry wins.
                    if (entries.Length == 1) { Material mat = entries[0].defaultMaterial; var spec = assets.Definition.materials.FirstOrDefault(s => mat && mat.name == "PrismantleBeast06 " + s.name);
                        renderers &= mat && spec != null;
                        if (spec != null && mat) {
                            // Glass materials are checked in three separately reported parts: the
                            // manifest colour against a fixed literal within 0.000001 per channel,
                            // the exact shader name with white texture, unit scale, zero offset,
                            // _Cull of 2 and the manifest colour, and an alpha strictly between 0
                            // and 1 that equals the literal's alpha. Any other kind must be empty
                            // or "textured", with _NormalStrength at 0 and matching albedo and
                            // emissive names and sRGB flags; the emissive texture is optional.
                            if (spec.kind == "constantTransparent") {
                                Color expected = new Color(.448568f, .622215f, .828125f, .438758f), actual = mat.GetColor("_Color");
                                bool colorSource = PrismantleBeastAssets.ValidSourceColor(spec.color) && ColorDistance(spec.color, expected) < .000001f;
                                bool nativeShader = mat.shader && mat.shader.name == "Hopoo Games/Optimized/Switch/Environment/StandardSimple/StandardSimple_Transparent_Lit" && mat.GetTexture("_MainTex") == Texture2D.whiteTexture && mat.GetTextureScale("_MainTex").Equals(Vector2.one) && mat.GetTextureOffset("_MainTex").Equals(Vector2.zero) && mat.GetFloat("_Cull") == 2 && ColorDistance(actual, spec.color) < .000001f;
                                bool nativeAlpha = Mathf.Abs(actual.a - expected.a) < .000001f && actual.a > 0 && actual.a < 1;
                                Require(check, colorSource, "constant glass manifest literal matches verified native linearRGBA source"); Require(check, nativeShader, "constant glass clones verified native transparent-lit shader with white texture/identityUV/cull2 only"); Require(check, nativeAlpha, "constant glass alpha independently matches native source0.438757986"); renderers &= colorSource && nativeShader && nativeAlpha;
                            } else renderers &= (string.IsNullOrEmpty(spec.kind) || spec.kind == "textured") && mat.HasProperty("_NormalStrength") && mat.GetFloat("_NormalStrength") == 0 && mat.GetTexture("_MainTex") && mat.GetTexture("_MainTex").name == "PrismantleBeast06 " + spec.albedo && mat.GetTexture("_MainTex").isDataSRGB == spec.albedoSrgb && (string.IsNullOrEmpty(spec.emissive) || mat.GetTexture("_EmTex") && mat.GetTexture("_EmTex").name == "PrismantleBeast06 " + spec.emissive && mat.GetTexture("_EmTex").isDataSRGB == spec.emissiveSrgb);
                        }
                    } } }
            // Aggregate of all renderer checks. The message itself states that it does not approve
            // camera visibility or glass transparency.
            Require(check, renderers, "actual skinned renderer/bone/bindpose/material/color-space/bounds contract vertices=" + vertices + " triangles=" + triangles + "; no camera visibility or glass transparency approval");
            // GetComponentsInChildren with true also counts inactive objects, so a disabled
            // MeshCollider still fails.
            Require(check, assets.Root.GetComponentsInChildren<MeshCollider>(true).Length == 0, "authored rig has zero deforming MeshColliders");
            CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
            GameObject nullifier = BodyCatalog.FindBodyPrefab("NullifierBody");
            CapsuleCollider stock = nullifier ? nullifier.GetComponent<CapsuleCollider>() : null;
            // The body capsule is compared field by field with the NullifierBody prefab capsule
            // using exact float equality, so any tweak to radius or height fails. A missing prefab
            // also fails.
            Require(check, capsule && stock && capsule.center.Equals(stock.center) && capsule.radius == stock.radius && capsule.height == stock.height && capsule.direction == stock.direction && capsule.isTrigger == stock.isTrigger, "movement capsule matches stock native Nullifier baseline, separate from damage volumes");
            // The return value is ignored because InspectHurts reports its own result.
            InspectHurts(check, body, assets);
            return assets;
        }

        /// <summary>
        /// Computes each condition as a separate flag so the one report line shows which part
        /// failed. It also skins every vertex on the CPU and tests it against the renderer's world
        /// bounds.
        /// </summary>
        static bool RendererDiagnostic(Action<bool, string> check, PrismantleBeastAssets assets, RoR2.CharacterModel model, SkinnedMeshRenderer renderer) {
            Mesh mesh = renderer ? renderer.sharedMesh : null;
            bool readable = mesh && mesh.isReadable, order = renderer && renderer.bones.SequenceEqual(assets.Bones), bindposes = mesh && mesh.bindposes.Length == 71, root = renderer && renderer.rootBone == assets.Bones[0], offscreen = renderer && renderer.updateWhenOffscreen;
            var entries = model.baseRendererInfos.Where(i => i.renderer == renderer).ToArray();
            // With any entry count other than one, material is null. Spec is then null, every
            // material flag stays false, and the expectation stays "unmapped".
            Material material = entries.Length == 1 ? entries[0].defaultMaterial : null;
            var spec = assets.Definition.materials.FirstOrDefault(s => material && material.name == "PrismantleBeast06 " + s.name);
            bool kind = false, normal = false, albedo = false, emission = false;
            string expectation = "unmapped";
            // For glass, kind, normal and emission are set true because the exact shader, colour
            // and alpha are checked in Inspect; only the white albedo is tested here. For textured
            // materials, the expectation string records actual against expected names and sRGB
            // flags, with "missing" or "null" where a property or texture is absent.
            if (material && spec != null) { if (spec.kind == "constantTransparent") { kind = normal = emission = true; albedo = material.HasProperty("_MainTex") && material.GetTexture("_MainTex") == Texture2D.whiteTexture; expectation = "constantTransparent; exact shader/color/alpha checked separately"; } else { kind = string.IsNullOrEmpty(spec.kind) || spec.kind == "textured"; normal = material.HasProperty("_NormalStrength") && material.GetFloat("_NormalStrength") == 0; Texture an = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null, em = material.HasProperty("_EmTex") ? material.GetTexture("_EmTex") : null; albedo = an && an.name == "PrismantleBeast06 " + spec.albedo && an.isDataSRGB == spec.albedoSrgb; emission = string.IsNullOrEmpty(spec.emissive) || (em && em.name == "PrismantleBeast06 " + spec.emissive && em.isDataSRGB == spec.emissiveSrgb); expectation = "normalProperty=" + material.HasProperty("_NormalStrength") + " normalValue=" + (material.HasProperty("_NormalStrength") ? material.GetFloat("_NormalStrength").ToString() : "missing") + " albedoActual=" + (an ? an.name : "null") + " albedoSRGB=" + (an ? an.isDataSRGB.ToString() : "null") + " albedoExpected=" + spec.albedo + " expectedSRGB=" + spec.albedoSrgb + " emissiveActual=" + (em ? em.name : "null") + " emissiveSRGB=" + (em ? em.isDataSRGB.ToString() : "null") + " emissiveExpected=" + spec.emissive + " expectedSRGB=" + spec.emissiveSrgb; } }
            // A default Bounds has zero extents, so a missing renderer also fails positiveBounds.
            Bounds world = renderer ? renderer.bounds : new Bounds();
            // Every centre and extent of the mesh, world and local bounds must be finite. All
            // three world extents must also be above zero, so a flat box with zero thickness on
            // any axis fails.
            bool bounds = mesh && renderer && Finite(mesh.bounds.center) && Finite(mesh.bounds.extents) && Finite(world.center) && Finite(world.extents) && Finite(renderer.localBounds.center) && Finite(renderer.localBounds.extents), positiveBounds = renderer && world.extents.x > 0 && world.extents.y > 0 && world.extents.z > 0;
            int nonfinite = 0, outside = 0; Vector3 firstOutside = Vector3.zero, firstOutsideLocal = Vector3.zero;
            // Skinning runs only when the mesh is readable, the bone order matches and there are
            // 71 bindposes. SkinPoint indexes the pose array by bone weights, so this gate keeps
            // those indices lined up with renderer.bones.
            if (mesh && renderer && readable && order && bindposes) {
                // Bounds.Expand(.02f) grows the size by 0.02, which is 0.01 on each side, matching
                // the tolerance in the report. The pose matrices are in world space, so skinned
                // vertices compare directly with renderer.bounds.
                Bounds expanded = world; expanded.Expand(.02f); Matrix4x4[] hierarchyPoses = WorldSkinMatrices(renderer, mesh.bindposes); Vector3[] verticesForCheck = mesh.vertices; BoneWeight[] weights = mesh.boneWeights;
                // A weight array whose length differs from the vertex array counts as one
                // nonfinite vertex, so the check fails without running the loop. Otherwise each
                // vertex is skinned, and the first vertex outside the bounds is recorded in both
                // world and root-bone space.
                if (weights.Length != verticesForCheck.Length) nonfinite++;
                else for (int i = 0; i < verticesForCheck.Length; i++) { Vector3 deformed = SkinPoint(verticesForCheck[i], weights[i], hierarchyPoses); if (!Finite(verticesForCheck[i]) || !Finite(deformed)) nonfinite++; if (!expanded.Contains(deformed)) { if (outside == 0) { firstOutside = deformed; firstOutsideLocal = renderer.rootBone ? renderer.rootBone.InverseTransformPoint(deformed) : Vector3.zero; } outside++; } }
            }
            bool pass = renderer && mesh && readable && order && bindposes && root && offscreen && entries.Length == 1 && material && spec != null && kind && normal && albedo && emission && bounds && positiveBounds && nonfinite == 0 && outside == 0;
            // This line is written for every renderer, passing or not, with every flag and the
            // measured bounds.
            Require(check, pass, "renderer diagnostic name=" + (renderer ? renderer.name : "null") + " mesh=" + (mesh ? mesh.name : "null") + " readable=" + readable + " boneOrder=" + order + " bindposes71=" + bindposes + " bindposeCount=" + (mesh ? mesh.bindposes.Length : -1) + " root=" + root + " rootActual=" + (renderer && renderer.rootBone ? renderer.rootBone.name : "null") + " updateWhenOffscreen=" + offscreen + " CMinfoCount=" + entries.Length + " material=" + (material ? material.name : "null") + " shader=" + (material && material.shader ? material.shader.name : "null") + " manifestMatch=" + (spec != null) + " kind=" + kind + " normal=" + normal + " albedoNameAndSRGB=" + albedo + " emissionNameAndSRGB=" + emission + " boundsFinite=" + bounds + " boundsPositive=" + positiveBounds + " meshBounds=" + (mesh ? mesh.bounds.ToString() : "null") + " rootBoneLocalBoundsInformational=" + (renderer ? renderer.localBounds.ToString() : "null") + " nativeWorldBounds=" + world + " worldTolerancePerSide=.01m nonfiniteDeformedVertices=" + nonfinite + " deformedVerticesOutsideWorldBounds=" + outside + " firstOutsideWorld=" + firstOutside + " firstOutsideRootBone=" + firstOutsideLocal + " " + expectation);
            return pass;
        }

        /// <summary>
        /// Requires ten hurtboxes under the rig root, and the group's array must list exactly those
        /// ten. The group's main hurtbox must be one of them and must match the body's main
        /// hurtbox.
        /// </summary>
        static bool InspectHurts(Action<bool, string> check, CharacterBody body, PrismantleBeastAssets assets) {
            RoR2.HurtBoxGroup group = body.modelLocator.modelTransform.GetComponent<RoR2.HurtBoxGroup>();
            RoR2.HurtBox[] owned = assets.Root.GetComponentsInChildren<RoR2.HurtBox>(true);
            bool pass = group && owned.Length == 10 && group.hurtBoxes != null && group.hurtBoxes.Length == 10 && group.hurtBoxes.All(h => owned.Contains(h)) && group.mainHurtBox && body.mainHurtBox == group.mainHurtBox && owned.Contains(group.mainHurtBox);
            if (pass) for (int i = 0; i < group.hurtBoxes.Length; i++) { RoR2.HurtBox h = group.hurtBoxes[i]; CapsuleCollider c = h ? h.GetComponent<CapsuleCollider>() : null;
                // For each hurtbox: its index must equal its array position, it must be a bullseye
                // with Normal damage, and its collider must be a solid capsule on the Y axis
                // (direction 1). Height must be at least twice the radius, so radius 0.5 needs
                // height 1 or more. It must also be on the entityPrecise layer and parented to one
                // of the 71 bones.
                pass &= h && h.healthComponent == body.healthComponent && h.hurtBoxGroup == group && h.indexInGroup == i && h.isBullseye && h.damageModifier == RoR2.HurtBox.DamageModifier.Normal && c && !c.isTrigger && c.direction == 1 && c.radius > 0 && c.height >= c.radius * 2 && h.gameObject.layer == LayerIndex.entityPrecise.intVal && assets.Bones.Contains(h.transform.parent);
                // When the deactivator counter is zero or below, every hurtbox must be active and
                // in the global bullseye list. When the counter is above zero, only hurtboxes in
                // the ignore list may be. With counter 1, a non-ignored box must be inactive and
                // absent from the list.
                if (h) { bool cur = group.ignoreDeactivateHurtboxes != null && group.ignoreDeactivateHurtboxes.Contains(h), expected = group.hurtBoxesDeactivatorCounter <= 0 || cur; pass &= h.gameObject.activeInHierarchy == expected && RoR2.HurtBox.readOnlyBullseyesList.Contains(h) == expected; } }
            // The group's bullseye count must be 10 and must equal the number of owned hurtboxes
            // flagged as bullseyes.
            pass &= group && group.bullseyeCount == 10 && group.bullseyeCount == owned.Count(h => h && h.isBullseye);
            Require(check, pass, "ten simple bone-parented damage capsules registered with health/group/index/main/bullseyeCount and native global bullseye list");
            return pass;
        }

        /// <summary>
        /// A coroutine that yields frames, so a caller must step it frame by frame. With no
        /// factories passed, it runs PrismVolley, Shatterclaw and BasaltRush in that order.
        /// </summary>
        internal static IEnumerator Run(Action<bool, string> check, CharacterBody body, IEnumerable<Func<PrismantleAttackState>> attackFactories = null) {
            PrismantleBeastAssets assets = Inspect(check, body); if (!assets) yield break;
            // Attacks are driven only on the server with a living body, because a dead or
            // client-side body would pass or fail without any state actually running.
            if (!Require(check, NetworkServer.active && body.healthComponent.alive, "attack cycle requires live server-authoritative body; refusing passive false proof")) yield break;
            EntityStateMachine weapon = body.GetComponents<RoR2.EntityStateMachine>().FirstOrDefault(s => s.customName == "Weapon");
            // AI is collected from both the master and the body, and each component's enabled flag
            // is kept at the same index in autonomy so it can be restored one for one.
            var ai = (body.master ? body.master.GetComponents<BaseAI>() : new BaseAI[0]).Concat(body.GetComponents<BaseAI>()).ToArray(); bool[] autonomy = ai.Select(a => a.enabled).ToArray(); MovementSnapshot movementBefore = new MovementSnapshot(body);
            // hurtCounter starts at -1 as a placeholder. hurtCounterChanged tells the finally
            // block whether the counter is still raised and needs putting back.
            Vector3 aimBefore = body.inputBank.aimDirection, moveBefore = body.inputBank.moveVector; bool hiddenAdded = false; int hurtCounter = -1; bool hurtCounterChanged = false;
            RoR2.HurtBoxGroup group = assets.Root.GetComponentInChildren<RoR2.HurtBoxGroup>(true);
            SetStateOnHurt reaction = body.GetComponent<SetStateOnHurt>(); bool reactionBefore = reaction && reaction.enabled;
            try {
                foreach (var a in ai) a.enabled = false;
                // The buff is added only if the body lacks it, and hiddenAdded records this so
                // that cleanup never removes a stack that was already there.
                hiddenAdded = !body.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility); if (hiddenAdded) body.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                if (reaction) reaction.enabled = false;
                hurtCounter = group.hurtBoxesDeactivatorCounter;
                // Rows are the hurtboxes the deactivator is expected to hide, meaning every
                // hurtbox not in the ignore list.
                RoR2.HurtBox[] rows = group.hurtBoxes.Where(h => group.ignoreDeactivateHurtboxes == null || !group.ignoreDeactivateHurtboxes.Contains(h)).ToArray();
                hurtCounterChanged = true; group.hurtBoxesDeactivatorCounter = hurtCounter + 1;
                // One frame passes before the rows are checked for removal from the bullseye list.
                yield return null;
                Require(check, rows.All(h => !h.gameObject.activeInHierarchy && !RoR2.HurtBox.readOnlyBullseyesList.Contains(h)), "native hurtbox deactivator removes every non-ignored damage capsule from the global bullseye list count=" + rows.Length);
                group.hurtBoxesDeactivatorCounter = hurtCounter; hurtCounterChanged = false;
                yield return null;
                // Each factory is called once per run, so every attack starts from a fresh state
                // object. AttackCycle is yielded as a nested enumerator, so under Unity's
                // coroutine runner each attack finishes before the next begins.
                foreach (Func<PrismantleAttackState> factory in (attackFactories ?? new Func<PrismantleAttackState>[]{ () => new PrismVolley(), () => new Shatterclaw(), () => new BasaltRush() }).ToArray())
                    yield return AttackCycle(check, body, assets, weapon, factory());
                // After all attacks, every row must be active again and back in the global
                // bullseye list.
                Require(check, rows.All(h => h && h.gameObject.activeInHierarchy && RoR2.HurtBox.readOnlyBullseyesList.Contains(h)), "attack cycle leaves authoritative native bullseye/global rows restored after=" + rows.Count(h => h && RoR2.HurtBox.readOnlyBullseyesList.Contains(h)) + " before=" + rows.Length);
                if (reaction) reaction.enabled = reactionBefore;
                for (int i = 0; i < ai.Length; i++) if (ai[i]) ai[i].enabled = autonomy[i];
                bool movementRestored = body && movementBefore.Matches(body);
                bool inputAndGroupReady = body && group;
                bool inputRestored = inputAndGroupReady && body.inputBank.aimDirection == aimBefore && body.inputBank.moveVector == moveBefore;
                bool hurtRestored = inputAndGroupReady && group.hurtBoxesDeactivatorCounter == hurtCounter;
                // Passes only if each AI component's enabled flag is back to its saved value and
                // the capsule, motor and animator controller, aim and move input, and hurtbox
                // counter all match the values captured before the attacks.
                Require(check, !autonomy.Where((v, i) => ai[i] && ai[i].enabled != v).Any() && movementRestored && inputRestored && hurtRestored, "fixture restored AI/movement/input/hurtbox");
            } finally {
                // Cleanup touches the body only while it is alive. It returns the weapon to its
                // main state, lowers the counter if it is still raised, removes the buff only if
                // this run added it, and restores the input vectors. AI flags are restored whether
                // or not the body is alive.
                if (body && body.healthComponent && body.healthComponent.alive) { if (weapon) weapon.SetNextStateToMain(); if (hurtCounterChanged && group) group.hurtBoxesDeactivatorCounter = hurtCounter; if (hiddenAdded) body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility); if (body.inputBank) { body.inputBank.moveVector = moveBefore; body.inputBank.aimDirection = aimBefore; } }
                for (int i = 0; i < ai.Length; i++) if (ai[i]) ai[i].enabled = autonomy[i];
            }
        }

        static IEnumerator AttackCycle(Action<bool, string> check, CharacterBody body, PrismantleBeastAssets assets, EntityStateMachine weapon, PrismantleAttackState attack) {
            // AttackId indexes motion.attacks. An index out of range, or a null list, leaves
            // expected null and the cycle stops at the next check.
            string expected = assets.Definition.motion.attacks != null && attack.AttackId >= 0 && attack.AttackId < assets.Definition.motion.attacks.Length ? assets.Definition.motion.attacks[attack.AttackId] : null;
            if (!Require(check, !string.IsNullOrEmpty(expected) && assets.Clips.ContainsKey(expected), "explicit source clip mapped for gameplay attack=" + attack.AttackId)) yield break;
            // Only attack 2 uses a separate travel clip, and that clip is expected during phase 1
            // in place of the attack clip.
            string travel = attack.AttackId == 2 ? assets.Definition.motion.rushTravel : null;
            if (!string.IsNullOrEmpty(travel) && !Require(check, assets.Clips.ContainsKey(travel), "explicit source rush travel clip exists=" + travel)) yield break;
            // The deadline is the attack duration plus 4 seconds of real time, which does not slow
            // down with a reduced time scale.
            SkinSampler sampler = new SkinSampler(assets); Pose baseline = null; float matrixDelta = 0, vertexDelta = 0; int phases = 0, clipPhases = 0, samples = 0; bool bounds = true, entered = false, exited = false; float until = Time.realtimeSinceStartup + attack.Duration + 4;
            weapon.SetNextState(attack);
            while (body && body.healthComponent.alive && Time.realtimeSinceStartup < until) {
                // Each observed phase sets a bit, so phases 0, 1 and 2 give 1|2|4 = 7. clipPhases
                // gets a bit only when the active clip is the one expected for that phase. Samples
                // start only once the presentation age passes the crossfade plus 0.08 s; the first
                // sample becomes the baseline and later ones raise the maximum matrix and vertex
                // deltas. The loop ends on the first frame the state changes after it was entered.
                if (weapon.state == attack) { entered = true; phases |= 1 << attack.Phase; string expectedLive = attack.Phase == 1 && !string.IsNullOrEmpty(travel) ? travel : expected; if (assets.Motion.ActiveClip == expectedLive) { clipPhases |= 1 << attack.Phase; Pose p = sampler.Capture(); bounds &= p.inBounds; if (attack.PresentationAge >= assets.Definition.motion.crossfade + .08f) { if (baseline == null) baseline = p; else { matrixDelta = Mathf.Max(matrixDelta, MatrixDifference(baseline.relative, p.relative)); vertexDelta = Mathf.Max(vertexDelta, VertexDifference(baseline.points, p.points)); } samples++; } } }
                else if (entered) { exited = true; break; }
                yield return null;
            }
            // The vertex threshold is 0.5% of the source bounds height, with 0.002 as a floor. A
            // height of 3 gives 0.015, and a height of 0.2 falls back to 0.002.
            float minimum = Mathf.Max(.002f, assets.SourceBounds.size.y * .005f);
            // At least three samples are needed, the baseline included, so at least two
            // comparisons feed the deltas.
            Require(check, entered && exited && phases == 7 && clipPhases == 7 && samples >= 3, "full gameplay cycle AND actual mapped authored clips seen in windup/contact/recovery attack=" + attack.AttackId + " clip=" + expected + " travel=" + travel + " phaseMask=" + phases + " clipMask=" + clipPhases + " observedSameStateExit=" + exited + " samples=" + samples);
            Require(check, matrixDelta > .001f && vertexDelta > minimum, "actual nonroot renderer skin-matrix articulation and weighted skinned-vertex deformation attack=" + attack.AttackId + " matrixDelta=" + matrixDelta + " vertexDelta=" + vertexDelta + " threshold=" + minimum + " excludes initial crossfade; contact alignment not inferred");
            Require(check, bounds, "sampled actual deformed vertices stay inside native world culling bounds (.01m numerical tolerance per side) attack=" + attack.AttackId);
            // If the deadline ran out while the attack state was still active, the weapon is
            // forced back to its main state so the next attack can start.
            if (body && weapon && weapon.state == attack) weapon.SetNextStateToMain();
            yield return null;
        }

        /// <summary>
        /// A coroutine that kills the body, so the body can't be used afterwards; the message asks
        /// for a disposable one.
        /// </summary>
        internal static IEnumerator DeathAndCleanup(Action<bool, string> check, CharacterBody body) {
            PrismantleBeastAssets assets = Inspect(check, body); if (!assets) yield break;
            if (!Require(check, NetworkServer.active && body.healthComponent.alive, "terminal death fixture requires live authoritative disposable body")) yield break;
            string expected = assets.Definition.motion.death;
            if (!Require(check, !string.IsNullOrEmpty(expected) && assets.Clips.ContainsKey(expected), "explicit original death clip mapping exists")) yield break;
            // Resources and hurtboxes are captured before death so their references survive
            // destruction and can be tested with Unity's null check afterwards.
            UnityEngine.Object[] resources = OwnedResources(assets); var hurtObjects = assets.Root.GetComponentsInChildren<RoR2.HurtBox>(true);
            SkinSampler sampler = new SkinSampler(assets); Pose baseline = null; float matrixDelta = 0, maxPhase = 0; bool saw = false;
            while (body.GetBuffCount(RoR2.RoR2Content.Buffs.HiddenInvincibility) > 0) body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            body.healthComponent.Suicide(null, null, default(DamageTypeCombo));
            // Waits up to 7 s while the body exists. maxPhase tracks how far the death clip got.
            // Poses are sampled only past normalized time 0.08; the first becomes the baseline and
            // later ones raise the maximum matrix delta.
            float until = Time.realtimeSinceStartup + 7; while (body && Time.realtimeSinceStartup < until) { if (assets && assets.Motion && assets.Motion.ActiveClip == expected) { saw = true; maxPhase = Mathf.Max(maxPhase, assets.Motion.NormalizedTime); if (assets.Motion.NormalizedTime > .08f) { Pose p = sampler.Capture(); if (baseline == null) baseline = p; else matrixDelta = Mathf.Max(matrixDelta, MatrixDifference(baseline.relative, p.relative)); } } yield return null; }
            Require(check, saw && matrixDelta > .001f, "native health death selects and articulates original rendered death clip; maxSourcePhase=" + maxPhase + " full clip completion not implied");
            // The body must have been destroyed by the end of the 7 s wait.
            Require(check, !body, "native death pipeline destroys diagnostic body within7s");
            // Three frames pass before the release check below runs.
            yield return null; yield return null; yield return null;
            Require(check, resources.All(o=>!o) && hurtObjects.All(h=>!RoR2.HurtBox.readOnlyBullseyesList.Any(x=>x==h)), "all captured instance-owned Beast meshes/materials/textures and native hurt registrations released after death");
        }

        /// <summary>
        /// Reads the lists "meshes", "materials" and "textures" by reflection and throws if any
        /// field is missing. Null entries are skipped, and Distinct drops objects listed more than
        /// once.
        /// </summary>
        static UnityEngine.Object[] OwnedResources(PrismantleBeastAssets assets) {
            var owned = new List<UnityEngine.Object>();
            foreach (string name in new[]{"meshes", "materials", "textures"}) {
                FieldInfo field = typeof(PrismantleBeastAssets).GetField(name, Fields);
                if (field == null) throw new InvalidOperationException("Beast owned-resource contract changed " + name);
                foreach (UnityEngine.Object item in (IEnumerable)field.GetValue(assets)) if (item) owned.Add(item);
            }
            return owned.Distinct().ToArray();
        }

        static Matrix4x4[] WorldSkinMatrices(SkinnedMeshRenderer renderer, Matrix4x4[] bind) {
            Matrix4x4[] matrices = new Matrix4x4[renderer.bones.Length];
            // Bone world matrix times bindpose maps mesh-space vertices straight into world space.
            for (int i = 0; i < matrices.Length; i++) matrices[i] = renderer.bones[i].localToWorldMatrix * bind[i];
            return matrices;
        }

        /// <summary>
        /// Blends four bone transforms by their weights. With weight0 = .75 on bone 3 and weight1 =
        /// .25 on bone 4, the result is .75·M3·p + .25·M4·p, since the other weights are zero.
        /// </summary>
        static Vector3 SkinPoint(Vector3 point, BoneWeight weight, Matrix4x4[] matrices) {
            return matrices[weight.boneIndex0].MultiplyPoint3x4(point) * weight.weight0 + matrices[weight.boneIndex1].MultiplyPoint3x4(point) * weight.weight1 + matrices[weight.boneIndex2].MultiplyPoint3x4(point) * weight.weight2 + matrices[weight.boneIndex3].MultiplyPoint3x4(point) * weight.weight3;
        }

        static float MatrixDifference(Matrix4x4[] a, Matrix4x4[] b) {
            float max = 0;
            // Index 0 is skipped because relative poses are taken against bone 0, so its entry is
            // the identity in both poses. The result is the largest absolute element difference.
            for (int i = 1; i < a.Length; i++) for (int j = 0; j < 16; j++) max = Mathf.Max(max, Mathf.Abs(a[i][j] - b[i][j]));
            return max;
        }

        static float VertexDifference(Vector3[] a, Vector3[] b) {
            float max = 0;
            // Both arrays come from the same sampler's index list, so their entries pair one to
            // one.
            for (int i = 0; i < a.Length; i++) max = Mathf.Max(max, Vector3.Distance(a[i], b[i]));
            return max;
        }

        static float ColorDistance(Color a, Color b) {
            // The largest per-channel difference, alpha included.
            return Mathf.Max(Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Abs(a.g - b.g)), Mathf.Max(Mathf.Abs(a.b - b.b), Mathf.Abs(a.a - b.a)));
        }

        static bool Finite(Vector3 v) {
            return PrismantleBeastAssets.Finite(v);
        }

        /// <summary>
        /// One sampled moment: the skin matrices relative to the root bone, the skinned sample
        /// points in renderer-local space, and whether everything was finite and inside the bounds.
        /// </summary>
        sealed class Pose {
            internal Matrix4x4[] relative;
            internal Vector3[] points;
            internal bool inBounds;
        }

        /// <summary>
        /// Samples the renderer with the most vertices, which is fixed at construction together
        /// with its bindposes, vertices and weights.
        /// </summary>
        sealed class SkinSampler {
            readonly SkinnedMeshRenderer renderer;
            readonly Matrix4x4[] bind;
            readonly Vector3[] vertices;
            readonly BoneWeight[] weights;
            readonly int[] indices;

            internal SkinSampler(PrismantleBeastAssets assets) {
                renderer = assets.Renderers.OrderByDescending(r => r.sharedMesh.vertexCount).First();
                bind = renderer.sharedMesh.bindposes;
                vertices = renderer.sharedMesh.vertices;
                weights = renderer.sharedMesh.boneWeights;
                int count = Mathf.Min(96, vertices.Length);
                // Spreads up to 96 indices evenly by integer division. With 1000 vertices this
                // gives 0, 10, 20, 31 and so on; a mesh under 96 vertices uses every vertex.
                indices = Enumerable.Range(0, count).Select(i => Mathf.Min(vertices.Length - 1, i * vertices.Length / count)).ToArray();
            }

            /// <summary>
            /// Skin matrices are taken in renderer-local space and then multiplied by the inverse
            /// of bone 0's matrix. This cancels whole-body motion and leaves only articulation.
            /// Sample points are skinned locally and moved to world space only for the bounds test.
            /// </summary>
            internal Pose Capture() {
                Matrix4x4[] skin = new Matrix4x4[renderer.bones.Length], relative = new Matrix4x4[skin.Length];
                Matrix4x4 toLocal = renderer.transform.worldToLocalMatrix;
                for (int i = 0; i < skin.Length; i++) skin[i] = toLocal * renderer.bones[i].localToWorldMatrix * bind[i];
                Matrix4x4 rootInverse = skin[0].inverse;
                for (int i = 0; i < skin.Length; i++) relative[i] = rootInverse * skin[i];
                Vector3[] points = new Vector3[indices.Length];
                Bounds bounds = renderer.bounds;
                // The pose is out of bounds unless the renderer's bounds are finite and positive
                // on every axis. The later Expand adds 0.01 per side.
                bool inBounds = Finite(bounds.center) && Finite(bounds.extents) && bounds.extents.x > 0 && bounds.extents.y > 0 && bounds.extents.z > 0;
                bounds.Expand(.02f);
                Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
                for (int i = 0; i < indices.Length; i++) {
                    int index = indices[i];
                    points[i] = SkinPoint(vertices[index], weights[index], skin);
                    Vector3 world = toWorld.MultiplyPoint3x4(points[i]);
                    inBounds &= Finite(points[i]) && Finite(world) && bounds.Contains(world);
                }
                return new Pose { relative = relative, points = points, inBounds = inBounds };
            }
        }

        /// <summary>
        /// Holds the movement capsule's settings, its parent and scale, the motor and the animator
        /// controller as they were before the attacks.
        /// </summary>
        sealed class MovementSnapshot {
            readonly CapsuleCollider capsule;
            readonly Transform parent;
            readonly Vector3 scale;
            readonly Vector3 center;
            readonly float radius;
            readonly float height;
            readonly int direction;
            readonly bool trigger;
            readonly bool enabled;
            readonly CharacterMotor motor;
            readonly Animator animator;
            readonly RuntimeAnimatorController controller;

            internal MovementSnapshot(CharacterBody body) {
                capsule = body.GetComponent<CapsuleCollider>();
                parent = capsule.transform.parent;
                scale = capsule.transform.localScale;
                center = capsule.center;
                radius = capsule.radius;
                height = capsule.height;
                direction = capsule.direction;
                trigger = capsule.isTrigger;
                enabled = capsule.enabled;
                motor = body.characterMotor;
                animator = body.modelLocator.modelTransform.GetComponent<Animator>();
                controller = animator ? animator.runtimeAnimatorController : null;
            }

            internal bool Matches(CharacterBody body) {
                // Requires the same capsule, motor and controller objects, and exact equality on
                // every number. The capsule must also sit on the body's own transform.
                return capsule && body.GetComponent<CapsuleCollider>() == capsule && body.characterMotor == motor && capsule.transform.parent == parent && capsule.transform == body.transform && capsule.transform.localScale.Equals(scale) && capsule.center.Equals(center) && capsule.radius == radius && capsule.height == height && capsule.direction == direction && capsule.isTrigger == trigger && capsule.enabled == enabled && animator && animator.runtimeAnimatorController == controller;
            }
        }
    }
}
