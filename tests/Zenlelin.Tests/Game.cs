// Starts the game for the job tests as stubs/GameRunner does: a fresh game folder, the plug-ins through the
// Chainloader, then RoR2Application.LoadGame. The vanilla bodies the survivors clone are not game assets here, so
// the test hands the Addressables stand-in minimal prefabs carrying just the components the plug-in code reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Zenlelin.Tests
{
    static class Game
    {
        internal static readonly Assembly Plugin = typeof(Zenlelin.Pantheon.Plugin).Assembly;

        /// <summary>The game folder of the last start.</summary>
        internal static string Root { get; private set; }

        internal static string ConfigPath(string guid) => Path.Combine(Paths.ConfigPath, guid + ".cfg");

        /// <summary>
        /// One game start. <paramref name="prepare"/> runs in the new game folder before the plug-ins load
        /// (e.g. to write a config file).
        /// </summary>
        internal static void Start(Action prepare = null, params Assembly[] plugins)
        {
            HostLoop.Reset();
            Root = Path.Combine(Path.GetTempPath(), "zenlelin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Paths.GameRootPath = Root;
            prepare?.Invoke();
            Vanilla.Provide();
            Chainloader.LoadPlugins(plugins.Length > 0 ? plugins : new[] { Plugin });
            R2API.ContentAddition.AddSceneDef(Vanilla.Stage());
            RoR2Application.LoadGame();
        }

        /// <summary>Hosts a one-player game and starts a run with the survivor, as the character select screen does.</summary>
        internal static CharacterBody StartRun(SurvivorDef survivor)
        {
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            for (int i = 0; i < 100 && !(PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0); i++) Step();
            NetworkUser.readOnlyLocalPlayersList[0].SetSurvivorPreferenceClient(survivor);
            typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
            for (int i = 0; i < 100 && !Player; i++) Step();
            return Player;
        }

        internal static CharacterBody Player => NetworkUser.readOnlyLocalPlayersList.Count > 0 && NetworkUser.readOnlyLocalPlayersList[0].master
            ? NetworkUser.readOnlyLocalPlayersList[0].master.GetBody() : null;

        internal static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) HostLoop.Step();
        }

        internal static string Log => File.Exists(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"))
            ? File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")) : "";

        /// <summary>Spawns a body of the prefab at the position on the team, as a master summon would.</summary>
        internal static CharacterBody Spawn(GameObject bodyPrefab, Vector3 position, TeamIndex team)
        {
            var body = UnityEngine.Object.Instantiate(bodyPrefab, position, Quaternion.identity).GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            NetworkServer.Spawn(body.gameObject);
            Step();
            return body;
        }
    }

    /// <summary>The minimal vanilla prefabs the survivors clone (MercBody, MercDisplay).</summary>
    static class Vanilla
    {
        internal static void Provide()
        {
            Addressables.Provide("RoR2/Base/Merc/MercBody.prefab", MercBody());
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
            pool.gameObject.AddComponent<MeshFilter>().sharedMesh = Disc();
            Addressables.Provide("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamDotZone.prefab", zone);
            foreach (var projectile in new[] { "RoR2/DLC1/VoidMegaCrab/MegaCrabBlackCannonProjectile.prefab", "RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab",
                "RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab" })
                Addressables.Provide(projectile, Projectile(projectile));
            foreach (var effect in new[] { "RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab", "RoR2/DLC1/VoidJailer/VoidJailerDeathBombExplosion.prefab" })
            {
                var prefab = GameObject.NewPrefab(effect);
                prefab.AddComponent<EffectComponent>();
                prefab.AddComponent<VFXAttributes>();
                Addressables.Provide(effect, prefab);
            }
            var master = GameObject.NewPrefab("CommandoMonsterMaster");
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<Inventory>();
            master.AddComponent<CharacterMaster>();
            master.AddComponent<RoR2.CharacterAI.BaseAI>();
            Addressables.Provide("Prefabs/CharacterMasters/CommandoMonsterMaster", master);
            // The barrier effect Pantheon's guard visual copies its visual subtree from.
            var barrier = GameObject.NewPrefab("EngiBubbleShield");
            var collision = new GameObject("Collision");
            collision.transform.SetParent(barrier.transform, false);
            var visual = new GameObject("ActiveVisual");
            visual.transform.SetParent(collision.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = Disc();
            visual.AddComponent<MeshRenderer>();
            Addressables.Provide("RoR2/Base/Engi/EngiBubbleShield.prefab", barrier);
        }

        static GameObject MercBody()
        {
            var root = GameObject.NewPrefab("MercBody");
            root.AddComponent<NetworkIdentity>();
            var capsule = root.AddComponent<CapsuleCollider>();
            root.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            root.AddComponent<CharacterMotor>();
            root.AddComponent<CharacterDirection>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<HealthComponent>();
            var body = root.AddComponent<CharacterBody>();
                        var main = Machine(root, "Body", typeof(GenericCharacterMain), typeof(GenericCharacterMain));
            var weapon = Machine(root, "Weapon", typeof(Idle), typeof(Idle));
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

            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(root.transform, false);
            var model = new GameObject("mdlMerc");
            model.transform.SetParent(modelBase.transform, false);
            model.AddComponent<Animator>();
            model.AddComponent<ChildLocator>();
            Skeleton(model.transform);
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            model.AddComponent<ModelSkinController>();
            var hurtBoxes = model.AddComponent<HurtBoxGroup>();
            var hurt = new GameObject("HurtBox");
            hurt.transform.SetParent(model.transform, false);
            hurt.layer = LayerIndex.entityPrecise.intVal;
            hurt.AddComponent<CapsuleCollider>();
            var hurtBox = hurt.AddComponent<HurtBox>();
            hurtBox.healthComponent = root.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            hurtBoxes.hurtBoxes = new[] { hurtBox };
            hurtBoxes.mainHurtBox = hurtBox;
            var swordBox = new GameObject("SwordHitbox");
            swordBox.transform.SetParent(model.transform, false);
            var sword = model.AddComponent<HitBoxGroup>();
            sword.groupName = "Sword";
            sword.hitBoxes = new[] { swordBox.AddComponent<HitBox>() };
            var locator = root.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;
            return root;
        }

        // A one-triangle mesh half a unit across.
        static Mesh Disc()
        {
            var mesh = new Mesh { vertices = new[] { new Vector3(-.5f, 0f, -.5f), new Vector3(.5f, 0f, -.5f), new Vector3(0f, 0f, .5f) }, triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A plain flying projectile that explodes on impact.
        static GameObject Projectile(string key)
        {
            var root = GameObject.NewPrefab(key);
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

        /// <summary>A first stage for the run to start on.</summary>
        internal static SceneDef Stage()
        {
            var stage = ScriptableObject.CreateInstance<SceneDef>();
            stage.cachedName = "teststage";
            stage.sceneType = SceneType.Stage;
            stage.stageOrder = 1;
            return stage;
        }

        static GameObject MercDisplay()
        {
            var root = GameObject.NewPrefab("MercDisplay");
            var model = new GameObject("mdlMerc");
            model.transform.SetParent(root.transform, false);
            model.AddComponent<Animator>();
            model.AddComponent<CharacterModel>();
            return root;
        }

        // A humanoid rig with the bone names the supplied models bind to.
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
                Bone("finger2.1" + side, Bone("hand" + side, Bone("lower_arm" + side, Bone("upper_arm" + side, Bone("clavicle" + side, chest, .25f), 0f), -.3f), -.25f), -.08f);
        }

        static EntityStateMachine Machine(GameObject root, string name, Type main, Type initial)
        {
            var machine = root.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
            machine.initialStateType = new SerializableEntityStateType(initial);
            return machine;
        }
    }
}
