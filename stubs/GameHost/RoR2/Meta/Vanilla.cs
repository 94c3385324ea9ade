// Stand-in for the game's own content: the vanilla bodies, masters, projectiles, effects, props, music, teleporter,
// first stage and third-tier stage that the plug-ins clone or look up, keyed by the game's addresses. The game's art is not here, so each
// asset carries just the components and values the plug-in code reads. The game loads it before the plug-ins: every
// asset is served by Addressables, and the bodies, masters and stages stand in their catalogs beside what the
// plug-ins register. It is built again when it was destroyed (HostLoop.Reset drops every object).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2.ContentManagement
{
    /// <summary>
    /// The vanilla assets the plug-ins read: MercBody and MercDisplay, the projectiles, effects and soldier master
    /// that survivors copy, and the barrier whose visual a guard effect takes; the Newt statue, two ferns and a music
    /// pair; the Nullifier, Titan and firebolt; the main camera; the teleporter, the first stage and the third-tier stage;
    /// the Lesser Wisp and the effect prefabs that cosmetic effects are copied from.
    /// </summary>
    internal static class Vanilla
    {
        static GameObject holder;

        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        internal static readonly List<SceneDef> sceneDefs = new List<SceneDef>();

        /// <summary>The teleporter every vanilla stage's scene director places.</summary>
        internal static InteractableSpawnCard teleporterSpawnCard;

        // A prefab kept under an inactive holder, named after its file: active itself, so its copies are.
        static GameObject Prefab(string key)
        {
            var prefab = new GameObject(Path.GetFileNameWithoutExtension(key));
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }

        /// <summary>Loads the game's content once, and again after everything was dropped.</summary>
        internal static void Load()
        {
            if (holder) return;
            holder = new GameObject("VanillaPrefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            bodyPrefabs.Clear();
            masterPrefabs.Clear();
            sceneDefs.Clear();
            monsterPools.Clear();
            stageTerrain.Clear();
            Addressables.Provide("RoR2/Base/Merc/MercBody.prefab", Body(MercBody()));
            Addressables.Provide("RoR2/Base/Merc/MercDisplay.prefab", MercDisplay());
            // The void zone Habeas' corrupted ground takes its pool mesh from.
            var zone = Projectile("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamDotZone.prefab");
            var pool = zone.transform;
            foreach (var part in new[] { "FX", "ScaledOnImpact", "TeamAreaIndicator, GroundOnly", "Mesh" })
            {
                var child = new GameObject(part).transform;
                child.SetParent(pool, false);
                pool = child;
            }
            pool.gameObject.AddComponent<MeshFilter>().sharedMesh = Triangle(0f, 0f);
            Addressables.Provide("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamDotZone.prefab", zone);
            foreach (var projectile in new[] { "RoR2/DLC1/VoidMegaCrab/MegaCrabBlackCannonProjectile.prefab", "RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab" })
                Addressables.Provide(projectile, Projectile(projectile));
            // The Void Jailer's death bomb flies with its loop sound.
            var bomb = Projectile("RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab");
            typeof(ProjectileController).GetField("flightSoundLoop", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(bomb.GetComponent<ProjectileController>(), ScriptableObject.CreateInstance<Audio.LoopSoundDef>());
            Addressables.Provide("RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab", bomb);
            foreach (var effect in new[] { "RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab", "RoR2/DLC1/VoidJailer/VoidJailerDeathBombExplosion.prefab" })
            {
                var prefab = Prefab(effect);
                prefab.AddComponent<EffectComponent>();
                prefab.AddComponent<VFXAttributes>();
                Addressables.Provide(effect, prefab);
            }
            var master = Prefab("CommandoMonsterMaster");
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<Inventory>();
            master.AddComponent<CharacterMaster>();
            master.AddComponent<BaseAI>();
            Addressables.Provide("Prefabs/CharacterMasters/CommandoMonsterMaster", Master(master));
            // The barrier effect Pantheon's guard visual copies its visual subtree from.
            var barrier = Prefab("EngiBubbleShield");
            var collision = new GameObject("Collision");
            collision.transform.SetParent(barrier.transform, false);
            var visual = new GameObject("ActiveVisual");
            visual.transform.SetParent(collision.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = Triangle(0f, 0f);
            visual.AddComponent<MeshRenderer>();
            Addressables.Provide("RoR2/Base/Engi/EngiBubbleShield.prefab", barrier);
            // The main camera, whose post-processing layer holds the effects' resources.
            var camera = Prefab("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>().Init(ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.PostProcessResources>());
            Addressables.Provide("RoR2/Base/Core/Camera/Main Camera.prefab", camera);
            Props();
            BossPrefabs();
            FirstStage();
            LobbyBackground();
            WispBody();
            MercSwordSlash();
            Effects();
            Monsters();
            TierThreeStage();
        }

        // The Newt statue, two ferns and the Sky Meadow music pair, with what a stage that places them reads.
        static void Props()
        {
            var statue = Prefab("NewtStatue");
            var purchase = statue.AddComponent<PurchaseInteraction>();
            var portal = statue.AddComponent<PortalStatueBehavior>();
            statue.AddComponent<NetworkIdentity>();
            purchase.costType = CostTypeIndex.LunarCoin; purchase.cost = 1; portal.portalType = PortalStatueBehavior.PortalType.Shop;
            purchase.onPurchase.AddPersistentListener(portal, "GrantPortalEntry");
            var body = Part(statue, "mdlNewtStatue", Triangle(-1f, 2f));
            body.AddComponent<MeshCollider>().sharedMesh = body.GetComponent<MeshFilter>().sharedMesh;
            Addressables.Provide("RoR2/Base/NewtStatue/NewtStatue.prefab", statue);
            foreach (string key in new[] { "RoR2/Base/blackbeach/spmBbFern3Directional_opt.spm", "RoR2/Base/dampcave/spmDCFern1_opt.spm" })
            {
                var fern = Prefab(key);
                var material = new Material(Shader.Find("SpeedtreeOverride/SpeedtreeCustom"));
                material.SetTexture("_MainTex", Texture2D.whiteTexture); material.SetFloat("_Cutoff", .3f); material.SetFloat("_Cull", 0f);
                Part(fern, fern.name + "_LOD0", Triangle(0f, 2f)).AddComponent<MeshRenderer>().sharedMaterial = material;
                Addressables.Provide(key, fern);
            }
            foreach (string song in new[] { "muSong14", "muSong23" })
            {
                var track = ScriptableObject.CreateInstance<MusicTrackDef>();
                track.cachedName = song;
                Addressables.Provide("RoR2/Base/Common/MusicTrackDefs/" + song + ".asset", track);
            }
        }

        // The Nullifier and its master, the Titan and the firebolt, with the parts a boss cloned from them reads.
        static void BossPrefabs()
        {
            Addressables.Provide("RoR2/Base/Nullifier/NullifierBody.prefab", Body(NullifierBody()));
            var titan = Prefab("TitanBody").AddComponent<CharacterBody>();
            titan.baseMaxHealth = 2100;
            titan.levelMaxHealth = 630;
            titan.gameObject.AddComponent<DeathRewards>().bossDropTable = ScriptableObject.CreateInstance<ScriptableObject>();
            Addressables.Provide("RoR2/Base/Titan/TitanBody.prefab", Body(titan.gameObject));
            var master = Prefab("NullifierMaster");
            master.AddComponent<CharacterMaster>();
            master.AddComponent<AISkillDriver>();
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<Inventory>();
            master.AddComponent<BaseAI>();
            Addressables.Provide("RoR2/Base/Nullifier/NullifierMaster.prefab", Master(master));
            Addressables.Provide("RoR2/Base/Mage/MageFireboltBasic.prefab", Projectile("MageFireboltBasic"));
        }

        // The Nullifier's body: what a boss cloned from it reads, and it walks and is drawn with the parts of a walking
        // body, a model at its feet with a four-legged rig, a body mesh skinned to it and an armour mesh, an animator
        // standing in its Body layer's Idle state and a hurt box.
        static GameObject NullifierBody()
        {
            var root = Prefab("NullifierBody");
            var model = new GameObject("mdlNullifier").transform;
            model.SetParent(root.transform, false);
            root.AddComponent<CharacterBody>();
            root.AddComponent<HealthComponent>();
            root.AddComponent<ModelLocator>().modelTransform = model;
            foreach (var name in new[] { "Body", "Weapon" }) root.AddComponent<EntityStateMachine>().customName = name;
            root.AddComponent<NetworkStateMachine>();
            root.AddComponent<CharacterDeathBehavior>();
            root.AddComponent<SetStateOnHurt>();
            root.AddComponent<SkillLocator>().special = root.AddComponent<GenericSkill>();
            root.AddComponent<DeathRewards>();
            Walker(root, 2f, 5f);
            model.localPosition = new Vector3(0f, -2.5f, 0f);
            var controller = new RuntimeAnimatorController { name = "animNullifier", layers = new[] { "Body" }, defaultStates = new[] { "Idle" } };
            model.gameObject.AddComponent<Animator>().runtimeAnimatorController = controller;
            Transform Bone(string name, Transform parent, Vector3 at)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                bone.localPosition = at;
                return bone;
            }
            var pelvis = Bone("Base", Bone("ROOT", model, Vector3.zero), new Vector3(0f, 3f, 0f));
            var bones = new List<Transform> { pelvis };
            var vertices = new List<Vector3> { new Vector3(-1f, 3f, -1f), new Vector3(1f, 3f, -1f), new Vector3(0f, 3.5f, 1f) };
            foreach (var end in new[] { "front", "back" })
                foreach (var side in new[] { ".l", ".r" })
                {
                    float x = side == ".l" ? -1.3f : 1.3f, z = end == "front" ? 1.4f : -1.4f;
                    var thigh = Bone(end + "Thigh" + side, pelvis, new Vector3(x, -.2f, z));
                    var foot = Bone(end + "Foot" + side, Bone(end + "Calf" + side, thigh, new Vector3(x * .3f, -1.2f, 0f)), new Vector3(0f, -1.3f, 0f));
                    Bone(end + "Toe" + side + "_end", Bone(end + "Toe" + side, foot, new Vector3(0f, -.2f, .3f)), new Vector3(0f, 0f, .4f));
                    bones.Add(thigh);
                    vertices.AddRange(new[] { new Vector3(x, 2.8f, z), new Vector3(x * 1.3f, 1.6f, z), new Vector3(x * 1.3f, .3f, z + .3f) });
                }
            var weights = new BoneWeight[vertices.Count];
            for (int i = 0; i < weights.Length; i++) weights[i] = new BoneWeight { boneIndex0 = i / 3, weight0 = 1f };
            var mesh = new Mesh { name = "meshNullifier", vertices = vertices.ToArray(), triangles = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 }, boneWeights = weights };
            mesh.RecalculateBounds();
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var (name, shape) in new[] { ("NullifierMesh", mesh), ("NullifierArmorMesh", Triangle(2.5f, 1.5f)) })
            {
                var renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
                renderer.transform.SetParent(model, false);
                renderer.sharedMesh = shape; renderer.bones = bones.ToArray(); renderer.rootBone = pelvis; renderer.sharedMaterial = material;
                infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material });
            }
            var characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.body = root.GetComponent<CharacterBody>();
            characterModel.baseRendererInfos = infos.ToArray();
            var hurtBox = AddHurtBox<CapsuleCollider>(pelvis, root.GetComponent<HealthComponent>(), Vector3.zero);
            hurtBox.GetComponent<CapsuleCollider>().radius = 2f;
            AddHurtBoxGroup(model.gameObject, hurtBox);
            return root;
        }

        // A child of the prefab carrying the mesh.
        static GameObject Part(GameObject prefab, string name, Mesh mesh)
        {
            var part = new GameObject(name);
            part.transform.SetParent(prefab.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            return part;
        }

        static GameObject MercBody()
        {
            var root = Prefab("MercBody");
            Walker(root, .5f, 2f);
            root.AddComponent<Interactor>();
            root.AddComponent<HealthComponent>();
            var body = root.AddComponent<CharacterBody>();
            body.baseJumpCount = 2;
            var main = Machine(root, "Body", typeof(GenericCharacterMain));
            var weapon = Machine(root, "Weapon", typeof(Idle));
            var network = root.AddComponent<NetworkStateMachine>();
            typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(network, new[] { main, weapon });
            var death = root.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main; death.idleStateMachine = new[] { weapon };
            var skills = root.AddComponent<SkillLocator>();
            var slots = new GenericSkill[4];
            for (int i = 0; i < 4; i++)
            {
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.variants = new[] { new SkillFamily.Variant { skillDef = ScriptableObject.CreateInstance<SkillDef>() } };
                slots[i] = root.AddComponent<GenericSkill>();
                typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slots[i], family);
            }
            skills.primary = slots[0]; skills.secondary = slots[1]; skills.utility = slots[2]; skills.special = slots[3];

            // The model stands on the capsule's foot, with the hurt box around the body and the sword's hit box before it.
            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(root.transform, false);
            modelBase.transform.localPosition = Vector3.down;
            var model = new GameObject("mdlMerc");
            model.transform.SetParent(modelBase.transform, false);
            var animator = model.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "animMerc" };
            animator.avatar = new Avatar { name = "mdlMercAvatar" };
            model.AddComponent<ChildLocator>();
            Skeleton(model.transform);
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            model.AddComponent<ModelSkinController>();
            AddHurtBoxGroup(model, AddHurtBox<CapsuleCollider>(model.transform, root.GetComponent<HealthComponent>(), Vector3.up));
            var swordBox = new GameObject("SwordHitbox");
            swordBox.transform.SetParent(model.transform, false);
            swordBox.transform.localPosition = new Vector3(0f, 1f, 1.5f);
            swordBox.transform.localScale = new Vector3(3f, 2.5f, 3.5f);
            var sword = model.AddComponent<HitBoxGroup>();
            sword.groupName = "Sword";
            sword.hitBoxes = new[] { swordBox.AddComponent<HitBox>() };
            var locator = root.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;
            return root;
        }

        // A one-triangle mesh a unit across, its lowest edge at bottom and its far corner height above it.
        static Mesh Triangle(float bottom, float height)
        {
            var mesh = new Mesh { vertices = new[] { new Vector3(-.5f, bottom, -.5f), new Vector3(.5f, bottom, -.5f), new Vector3(0f, bottom + height, .5f) }, triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A plain flying projectile that explodes on impact, on the projectile layer.
        static GameObject Projectile(string key)
        {
            var root = Prefab(key);
            root.layer = LayerIndex.projectile.intVal;
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<TeamFilter>();
            root.AddComponent<Rigidbody>();
            root.AddComponent<SphereCollider>();
            root.AddComponent<ProjectileController>();
            root.AddComponent<ProjectileDamage>();
            root.AddComponent<ProjectileSimple>();
            root.AddComponent<ProjectileImpactExplosion>();
            return root;
        }

        static GameObject Body(GameObject prefab)
        {
            bodyPrefabs.Add(prefab);
            return prefab;
        }

        // A master of the game knows the master that owns it as a minion.
        static GameObject Master(GameObject prefab)
        {
            prefab.AddComponent<MinionOwnership>();
            masterPrefabs.Add(prefab);
            return prefab;
        }

        // The first stage, whose scene director places the teleporter.
        static void FirstStage()
        {
            var teleporter = Prefab("Teleporter1");
            teleporter.AddComponent<NetworkIdentity>();
            teleporter.AddComponent<CombatDirector>();
            teleporter.AddComponent<TeleporterInteraction>();
            teleporterSpawnCard = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            teleporterSpawnCard.name = "iscTeleporter";
            teleporterSpawnCard.prefab = teleporter;
            Addressables.Provide("RoR2/Base/Teleporters/iscTeleporter.asset", teleporterSpawnCard);
            var stage = ScriptableObject.CreateInstance<SceneDef>();
            stage.name = stage.cachedName = "golemplains";
            stage.sceneType = SceneType.Stage;
            stage.stageOrder = 1;
            sceneDefs.Add(stage);
            Addressables.Provide("RoR2/Base/golemplains/golemplains.asset", stage);
        }

        static GameObject MercDisplay()
        {
            var root = Prefab("MercDisplay");
            var model = new GameObject("mdlMerc");
            model.transform.SetParent(root.transform, false);
            model.AddComponent<Animator>();
            model.AddComponent<CharacterModel>();
            return root;
        }

        // A humanoid rig with the bone names the supplied models bind to, the sword's bone in its right hand.
        static void Skeleton(Transform model)
        {
            Transform Bone(string name, Transform parent, float up)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                bone.localPosition = new Vector3(name.EndsWith(".l") ? -.15f : name.EndsWith(".r") ? .15f : 0f, up, 0f);
                return bone;
            }
            var pelvis = Bone("pelvis", Bone("ROOT", model, 0f), 1f);
            foreach (var side in new[] { ".l", ".r" })
            {
                Bone("toe" + side, Bone("foot" + side, Bone("calf" + side, Bone("thigh" + side, pelvis, -.1f), -.45f), -.45f), -.05f);
            }
            var chest = Bone("chest", Bone("stomach", pelvis, .2f), .25f);
            Bone("head", Bone("neck", chest, .3f), .1f);
            foreach (var side in new[] { ".l", ".r" })
            {
                var hand = Bone("hand" + side, Bone("lower_arm" + side, Bone("upper_arm" + side, Bone("clavicle" + side, chest, .25f), 0f), -.3f), -.25f);
                Bone("finger2.1" + side, hand, -.08f);
                if (side == ".r") Bone("SwordBase", hand, 0f);
            }
        }

        static EntityStateMachine Machine(GameObject root, string name, Type state)
        {
            var machine = root.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(state);
            return machine;
        }

        // What a walking body moves with: its network identity, a collision capsule of the radius and height, the
        // motors, the facing, the input bank and its team.
        static void Walker(GameObject root, float radius, float height)
        {
            root.AddComponent<NetworkIdentity>();
            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            root.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            root.AddComponent<CharacterMotor>();
            root.AddComponent<CharacterDirection>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<TeamComponent>();
        }

        // A hurt box of the health component, hit precisely, with its collider at the position under the parent.
        static HurtBox AddHurtBox<TCollider>(Transform parent, HealthComponent health, Vector3 position) where TCollider : Collider
        {
            var box = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.AddComponent<TCollider>();
            var hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            return hurtBox;
        }

        // The model's hurt boxes; the first is the main one and the bullseye.
        static HurtBoxGroup AddHurtBoxGroup(GameObject model, params HurtBox[] hurtBoxes)
        {
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = hurtBoxes;
            group.mainHurtBox = hurtBoxes[0];
            hurtBoxes[0].isBullseye = true;
            return group;
        }

        // An effect's material: the cloud-remap shader with the texture, untinted.
        static Material EffectMaterial(string name, Texture2D texture)
        {
            var material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = name };
            material.SetTexture("_MainTex", texture);
            material.SetColor("_TintColor", Color.white);
            return material;
        }

        /// <summary>The address of the classic run's lobby background.</summary>
        internal const string classicLobbyBackground = "RoR2/Base/ClassicRun/ClassicRunLobbyBackground.prefab";

        // The classic run's lobby background, which the game mode names directly and by address.
        static void LobbyBackground() => Addressables.Provide(classicLobbyBackground, Prefab(classicLobbyBackground));

        // The Lesser Wisp: a flying body without a motor, its hurtbox a sphere on its model.
        static void WispBody()
        {
            var root = Prefab("WispBody");
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<SphereCollider>();
            root.AddComponent<TeamComponent>();
            var health = root.AddComponent<HealthComponent>();
            root.AddComponent<CharacterBody>().baseMaxHealth = 35f;
            root.AddComponent<CharacterDeathBehavior>().deathStateMachine = Machine(root, "Body", typeof(GenericCharacterMain));
            Machine(root, "Weapon", typeof(Idle));
            var model = new GameObject("mdlWisp1Mouth");
            model.transform.SetParent(root.transform, false);
            AddHurtBoxGroup(model, AddHurtBox<SphereCollider>(model.transform, health, Vector3.zero));
            root.AddComponent<ModelLocator>().modelTransform = model.transform;
            Addressables.Provide("RoR2/Base/Wisp/WispBody.prefab", Body(root));
        }

        // Mercenary's sword swipe: one crescent mesh particle, lying locally, its convex edge at the mesh's lowest y.
        static void MercSwordSlash()
        {
            var slash = Prefab("MercSwordSlash");
            var swipe = slash.AddComponent<ParticleSystem>();
            var main = swipe.main; main.loop = false; main.startSpeed = 0f;
            var emission = swipe.emission; emission.rateOverTimeMultiplier = 0f; emission.SetBursts(new[] { new ParticleSystem.Burst { count = 1f } });
            var points = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i < 5; i++)
            {
                float angle = (i - 2) * 30f * Mathf.Deg2Rad;
                points.Add(new Vector3(Mathf.Sin(angle), -Mathf.Cos(angle), 0f));
                points.Add(new Vector3(Mathf.Sin(angle) * .8f, -Mathf.Cos(angle) * .8f, 0f));
                if (i > 0) triangles.AddRange(new[] { 2 * i - 2, 2 * i - 1, 2 * i, 2 * i - 1, 2 * i + 1, 2 * i });
            }
            var mesh = new Mesh { vertices = points.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            var renderer = slash.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.alignment = ParticleSystemRenderSpace.Local;
            renderer.mesh = mesh;
            renderer.sharedMaterial = EffectMaterial("matMercSwipe1", new Texture2D(1, 1, TextureFormat.RGBA32, false));
            Addressables.Provide("RoR2/Base/Merc/MercSwordSlash.prefab", slash);
        }

        // The game's effect prefabs that effects are copied from: each one particle system (the engine's defaults and a
        // burst of one as it starts) drawn with a textured material.
        static void Effects()
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            foreach (var name in ("Base/BeetleGuard/BeetleGuardSunderPop Base/ChainLightning/ChainLightningOrbEffect " +
                "Base/Common/VFX/GenericLargeFootstepDust Base/Common/VFX/ShieldBreakEffect Base/Common/VFX/StoneImpact " +
                "Base/Common/VoidDeathBombGhost Base/Croco/CrocoLeapAcidGhost Base/Croco/CrocoSpitGhost " +
                "Base/ElementalRings/FireTornadoGhost Base/Engi/EngiBubbleShieldGhost Base/Fruit/FruitHealEffect " +
                "Base/LemurianBruiser/OmniExplosionVFXLemurianBruiserFireballImpact Base/Loader/LoaderGroundSlam " +
                "Base/Loader/LoaderHookGhost Base/LunarSkillReplacements/LunarNeedleExplosionEffect " +
                "Base/LunarSkillReplacements/LunarNeedleGhost Base/LunarSkillReplacements/LunarSecondaryGhost " +
                "Base/Mage/ChargeMageIceBomb Base/Mage/ChargeMageLightningBomb Base/Mage/MageEarthExplosion " +
                "Base/Mage/MageFireboltGhost Base/Mage/MageFlamethrowerEffect Base/Mage/MageIceBombGhost " +
                "Base/Mage/MageIceExplosion Base/Mage/MageLightningBombGhost Base/Mage/MageLightningboltGhost " +
                "Base/Mage/OmniImpactVFXLightningMage Base/Merc/MercAssaulterEffect Base/Merc/MercSwordFinisherSlash " +
                "Base/Merc/MercSwordSlashWhirlwind Base/Merc/OmniImpactVFXSlashMerc Base/Nullifier/NullifierExplosion " +
                "Base/Tonic/TonicBuffEffect DLC1/VoidSurvivor/VoidBlinkVfx DLC1/VoidSurvivor/VoidBlinkVfxCorrupted " +
                "DLC1/VoidSurvivor/VoidSurvivorBeamChargeCorrupt DLC1/VoidSurvivor/VoidSurvivorBeamCorrupt " +
                "DLC1/VoidSurvivor/VoidSurvivorCorruptDiskGhost DLC1/VoidSurvivor/VoidSurvivorMegaBlasterBigGhostCorrupted " +
                "DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosionCorrupted DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallGhost " +
                "Junk/Huntress/ArrowGhost Junk/Mage/TracerMageFireLaser Junk/Mage/TracerMageIceLaser " +
                "Junk/TPHealNova/TPHealNovaEffect").Split(' '))
            {
                var effect = Prefab(name);
                var particles = effect.AddComponent<ParticleSystem>();
                particles.emission.SetBursts(new[] { new ParticleSystem.Burst { count = 1f } });
                particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = EffectMaterial("mat" + effect.name, texture);
                Addressables.Provide("RoR2/" + name + ".prefab", effect);
            }
        }

        // The Beetle and the Stone Golem that plug-ins spawn as fixtures: a small and a large walker, with their health,
        // collision capsule and hurt boxes (x, y, z and radius in the model, whose base stands on the foot; the first is
        // the main one).
        static void Monsters()
        {
            Monster("Beetle", 80f, .6f, 1.2f, new Vector4(0f, .6f, 0f, .6f));
            Monster("Golem", 480f, 1f, 4f, new Vector4(0f, 2.6f, 0f, 1f), new Vector4(0f, 3.7f, .2f, .45f), new Vector4(-.5f, .8f, 0f, .4f), new Vector4(.5f, .8f, 0f, .4f));
        }

        static void Monster(string name, float health, float radius, float height, params Vector4[] hurt)
        {
            var root = Prefab(name + "Body");
            Walker(root, radius, height);
            var healthComponent = root.AddComponent<HealthComponent>();
            var body = root.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * .3f;
            Machine(root, "Body", typeof(GenericCharacterMain));
            Machine(root, "Weapon", typeof(Idle));
            var modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(root.transform, false);
            modelBase.localPosition = Vector3.down * height / 2f;
            var model = new GameObject("mdl" + name);
            model.transform.SetParent(modelBase, false);
            model.AddComponent<CharacterModel>().body = body;
            var group = AddHurtBoxGroup(model, Array.ConvertAll(hurt, shape =>
            {
                var hurtBox = AddHurtBox<SphereCollider>(model.transform, healthComponent, shape);
                hurtBox.GetComponent<SphereCollider>().radius = shape.w;
                return hurtBox;
            }));
            foreach (var hurtBox in group.hurtBoxes) hurtBox.hurtBoxGroup = group;
            var locator = root.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase;
            Addressables.Provide("RoR2/Base/" + name + "/" + name + "Body.prefab", Body(root));
        }

        /// <summary>The monster pool each vanilla stage's ClassicStageInfo draws its cards from.</summary>
        internal static readonly Dictionary<SceneDef, DccsPool> monsterPools = new Dictionary<SceneDef, DccsPool>();

        /// <summary>The ground of a vanilla stage's scene, which bodies stand on.</summary>
        internal static readonly Dictionary<SceneDef, GameObject> stageTerrain = new Dictionary<SceneDef, GameObject>();

        // The third-tier stage frozenwall, whose scene director places the teleporter, with its monster pool and its
        // ground: a flat slab whose top is at height 0.
        static void TierThreeStage()
        {
            var stage = ScriptableObject.CreateInstance<SceneDef>();
            stage.name = stage.cachedName = "frozenwall";
            stage.sceneType = SceneType.Stage;
            stage.stageOrder = 3;
            sceneDefs.Add(stage);
            Addressables.Provide("RoR2/Base/frozenwall/frozenwall.asset", stage);
            var monsters = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            monsters.name = "dccsFrozenWallMonsters";
            monsters.categories = new[]
            {
                new DirectorCardCategorySelection.Category { name = "Champions", selectionWeight = 2f, cards = Array.Empty<DirectorCard>() },
                new DirectorCardCategorySelection.Category { name = "Minibosses", selectionWeight = 2f, cards = Array.Empty<DirectorCard>() },
                new DirectorCardCategorySelection.Category { name = "Basic Monsters", selectionWeight = 4f, cards = Array.Empty<DirectorCard>() }
            };
            var pool = ScriptableObject.CreateInstance<DccsPool>();
            pool.name = "dpFrozenWallMonsters";
            pool.poolCategories = new[] { new DccsPool.Category { name = "Standard", categoryWeight = 1f, alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = monsters, weight = 1f } } } };
            monsterPools[stage] = pool;
            Addressables.Provide("RoR2/Base/frozenwall/dpFrozenWallMonsters.asset", pool);
            var ground = Prefab("FrozenWallTerrain");
            ground.layer = LayerIndex.world.intVal;
            var slab = ground.AddComponent<BoxCollider>();
            slab.size = new Vector3(1000f, 1f, 1000f); slab.center = new Vector3(0f, -.5f, 0f);
            stageTerrain[stage] = ground;
        }

    }
}
