// Starts the game for the job tests as stubs/GameRunner does: a fresh game folder, the three plug-in assemblies through
// the Chainloader, then RoR2Application.LoadGame. The plug-ins keep their content in static state and the game starts
// them once per process (a second Awake would register everything twice), so the test process has one shared start:
// Game.Shared(). Its configuration leaves one hero out (VOID) to test the config job. Oathfall asks for Pantheon 0.7.14
// exactly while 003 declares 0.6.1, so the Chainloader skips it and its own Awake refuses it; the shared start then adds
// it just behind that check, as only a test may. The vanilla prefabs the plug-ins clone are not game assets here, so
// the test hands the Addressables stand-in minimal prefabs carrying just the components the plug-in code reads (class
// Vanilla). A job that needs a process of its own runs stubs/GameRunner.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Zenlelin.Pantheon.Oathfall;
using Zenlelin.PrismantleBoss;

namespace Zenlelin.Tests
{
    /// <summary>The tests share the one game start, so they run one at a time.</summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection { }

    /// <summary>A stand-alone build of a legacy module, which Pantheon declares incompatible.</summary>
    [BepInPlugin("com.Zenlelin.Meltatix", "Meltatix", "0.2.2")]
    public class StandaloneMeltatix : BaseUnityPlugin { }

    static class Game
    {
        internal static readonly Assembly Plugin = typeof(Zenlelin.Pantheon.Plugin).Assembly;
        static readonly string[] RunnerPlugins = { "Zenlelin", "Oathfall", "PrismantleBoss" };
        static bool started;
        static Exception failure;

        /// <summary>The log of a start beside a stand-alone Meltatix, made before the shared start.</summary>
        internal static string IncompatibleStartLog { get; private set; }

        /// <summary>The game folder.</summary>
        internal static string Root { get; private set; }

        internal static string ConfigPath(string guid) => Path.Combine(Paths.ConfigPath, guid + ".cfg");

        /// <summary>
        /// The shared start: the runner's plug-ins with VOID switched off in com.Zenlelin.Pantheon.cfg and Oathfall's
        /// first stage opted into (so its native assets load with the game), Oathfall behind its version check, then
        /// the game. Before it, a start beside a stand-alone Meltatix (Pantheon is skipped, so its Awake does not
        /// run, and so is the boss plug-in that needs it) is recorded for the tests of the Chainloader's rules.
        /// </summary>
        internal static void Shared()
        {
            if (failure != null) throw new InvalidOperationException("The shared game start failed.", failure);
            if (started) return;
            started = true;
            try { StartShared(); }
            catch (Exception e) { failure = e; throw; }
        }

        static void StartShared()
        {
            NewFolder();
            Chainloader.LoadPlugins(new[] { Plugin, typeof(Game).Assembly, typeof(PrismantlePlugin).Assembly });
            IncompatibleStartLog = Log;
            NewFolder();
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath(Zenlelin.Pantheon.Plugin.Guid), "[Survivors]\nEnable VOID = false\n");
            File.WriteAllText(ConfigPath(OathfallPlugin.Guid), "[Stage]\nEnabledFirstStage = true\n");
            Vanilla.Provide();
            Chainloader.LoadPlugins(RunnerPlugins.Select(Assembly.Load));
            AddOathfall();
            R2API.ContentAddition.AddSceneDef(Vanilla.Stage());
            RoR2Application.LoadGame();
            // The other tests' runs start on the test stage.
            OathfallFirstStage = false;
        }

        // An empty world and a fresh game folder.
        static void NewFolder()
        {
            HostLoop.Reset();
            Root = Path.Combine(Path.GetTempPath(), "zenlelin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Paths.GameRootPath = Root;
        }

        /// <summary>
        /// Oathfall, which the Chainloader skipped: first its own Awake against the loaded Pantheon (refused; the
        /// object is dropped), then, with a record of the Pantheon version it asks for standing in the Chainloader's
        /// list while it wakes, the plug-in added as the Chainloader adds it, before the game loads (its native assets
        /// load on RoR2Application.onLoad).
        /// </summary>
        static void AddOathfall()
        {
            var refused = new GameObject(OathfallPlugin.Guid);
            refused.AddComponent<OathfallPlugin>();
            UnityEngine.Object.DestroyImmediate(refused);
            var pantheon = Chainloader.PluginInfos[Zenlelin.Pantheon.Plugin.Guid];
            Chainloader.PluginInfos[pantheon.Metadata.GUID] = new PluginInfo { Metadata = new BepInPlugin(pantheon.Metadata.GUID, "Pantheon", OathfallPlugin.Version) };
            var info = Chainloader.PluginInfos[OathfallPlugin.Guid] = new PluginInfo { Metadata = typeof(OathfallPlugin).GetCustomAttribute<BepInPlugin>(), Location = typeof(OathfallPlugin).Assembly.Location };
            var host = new GameObject(OathfallPlugin.Guid);
            UnityEngine.Object.DontDestroyOnLoad(host);
            info.Instance = host.AddComponent<OathfallPlugin>();
            Chainloader.PluginInfos[pantheon.Metadata.GUID] = pantheon;
        }

        /// <summary>Oathfall's first-stage switch in its config.</summary>
        internal static bool OathfallFirstStage
        {
            set
            {
                Chainloader.PluginInfos[OathfallPlugin.Guid].Instance.Config.TryGetEntry("Stage", "EnabledFirstStage", out ConfigEntry<bool> entry);
                entry.Value = value;
            }
        }

        /// <summary>Leaves the session (and its run) for the title screen.</summary>
        internal static void Leave()
        {
            NetworkManagerSystem.singleton.desiredHost = HostDescription.none;
            Step();
        }

        /// <summary>Leaves the session and hosts a new one-player game, up to its lobby.</summary>
        internal static void Host()
        {
            Leave();
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            for (int i = 0; i < 100 && !(PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0); i++) Step();
        }

        /// <summary>
        /// Hosts a new game and starts a run with the survivor (null: the default one), as the character select
        /// screen does; stagesCleared stands for the stages the run has already cleared when it picks its first.
        /// </summary>
        internal static Run NewRun(SurvivorDef survivor, int stagesCleared = 0)
        {
            Host();
            if (survivor) NetworkUser.readOnlyLocalPlayersList[0].SetSurvivorPreferenceClient(survivor);
            typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
            Run.instance.stageClearCount = stagesCleared;
            Step();
            return Run.instance;
        }

        static CharacterBody LocalBody => NetworkUser.readOnlyLocalPlayersList.Count > 0 && NetworkUser.readOnlyLocalPlayersList[0].master ? NetworkUser.readOnlyLocalPlayersList[0].master.GetBody() : null;

        /// <summary>The player of a run as Zariel on a flat stage; the run starts if none is going.</summary>
        internal static CharacterBody Player
        {
            get
            {
                if (LocalBody && LocalBody.name.StartsWith("ZenlelinPantheonZarielBody")) return LocalBody;
                NewRun(SurvivorCatalog.allSurvivorDefs.First(s => s.name == "ZenlelinPantheonZariel"));
                for (int i = 0; i < 100 && !LocalBody; i++) Step();
                var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
                ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
                ground.transform.position = Vector3.down * 2f;
                TeleportHelper.TeleportBody(LocalBody, Vector3.zero);
                Step(10);
                return LocalBody;
            }
        }

        internal static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) HostLoop.Step();
        }

        internal static string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        /// <summary>Spawns a body of the prefab standing at the position on the team.</summary>
        internal static CharacterBody Spawn(GameObject bodyPrefab, Vector3 position, TeamIndex team)
        {
            var body = UnityEngine.Object.Instantiate(bodyPrefab, position, Quaternion.identity).GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            NetworkServer.Spawn(body.gameObject);
            Step();
            return body;
        }

        /// <summary>Runs stubs/GameRunner in a fresh game folder with the launch flags; returns its output and the folder.</summary>
        internal static (string output, string folder) Runner(params string[] args)
        {
            string folder = Path.Combine(Path.GetTempPath(), "zenlelin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameRunner.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (output, folder);
        }
    }

    /// <summary>
    /// The minimal vanilla assets the plug-ins read: MercBody and MercDisplay, the projectiles, effects and soldier
    /// master the legacy modules copy, and the barrier whose visual the guard effect takes (003); the Newt statue, two
    /// ferns and the music pair Oathfall's load checks (001); the Nullifier, Titan and firebolt the boss is built
    /// from (002).
    /// </summary>
    static class Vanilla
    {
        static GameObject holder;

        // A prefab kept, as PrefabAPI keeps its clones, under an inactive holder: active itself, so its copies are.
        static GameObject Prefab(string name)
        {
            if (!holder)
            {
                holder = new GameObject("VanillaPrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }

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
            pool.gameObject.AddComponent<MeshFilter>().sharedMesh = Triangle(0f, 0f);
            Addressables.Provide("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamDotZone.prefab", zone);
            foreach (var projectile in new[] { "RoR2/DLC1/VoidMegaCrab/MegaCrabBlackCannonProjectile.prefab", "RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab",
                "RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab" })
                Addressables.Provide(projectile, Projectile(projectile));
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
            master.AddComponent<RoR2.CharacterAI.BaseAI>();
            Addressables.Provide("Prefabs/CharacterMasters/CommandoMonsterMaster", master);
            // The barrier effect Pantheon's guard visual copies its visual subtree from.
            var barrier = Prefab("EngiBubbleShield");
            var collision = new GameObject("Collision");
            collision.transform.SetParent(barrier.transform, false);
            var visual = new GameObject("ActiveVisual");
            visual.transform.SetParent(collision.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = Triangle(0f, 0f);
            visual.AddComponent<MeshRenderer>();
            Addressables.Provide("RoR2/Base/Engi/EngiBubbleShield.prefab", barrier);
            OathfallAssets();
            BossPrefabs();
        }

        // Oathfall's load checks the few native assets it reads (the Newt statue, two ferns, the Sky Meadow music
        // pair), so they carry only what the checks read.
        static void OathfallAssets()
        {
            var statue = Prefab("NewtStatue");
            var purchase = statue.AddComponent<PurchaseInteraction>();
            var portal = statue.AddComponent<PortalStatueBehavior>();
            statue.AddComponent<NetworkIdentity>();
            purchase.costType = CostTypeIndex.LunarCoin; purchase.cost = 1; portal.portalType = PortalStatueBehavior.PortalType.Shop;
            purchase.onPurchase.AddPersistentListener(portal, "GrantPortalEntry");
            var body = Part(statue, "mdlNewtStatue", Triangle(-1f, 2f));
            body.AddComponent<MeshCollider>().sharedMesh = body.GetComponent<MeshFilter>().sharedMesh;
            Addressables.Provide(OathfallNewtAltars.PrefabKey, statue);
            foreach (string key in OathfallNativeGroves.AssetKeys)
            {
                var fern = Prefab(Path.GetFileNameWithoutExtension(key));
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

        // The parts PrismantleContent reads of the prefabs the boss is cloned from.
        static void BossPrefabs()
        {
            var body = Prefab("NullifierBody");
            var model = new GameObject("mdlNullifier");
            model.transform.SetParent(body.transform, false);
            body.AddComponent<CharacterBody>();
            body.AddComponent<HealthComponent>();
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            foreach (var name in new[] { "Body", "Weapon" }) body.AddComponent<EntityStateMachine>().customName = name;
            body.AddComponent<NetworkStateMachine>();
            body.AddComponent<CharacterDeathBehavior>();
            body.AddComponent<SetStateOnHurt>();
            body.AddComponent<SkillLocator>().special = body.AddComponent<GenericSkill>();
            body.AddComponent<DeathRewards>();
            Addressables.Provide("RoR2/Base/Nullifier/NullifierBody.prefab", body);
            var titan = Prefab("TitanBody").AddComponent<CharacterBody>();
            titan.baseMaxHealth = 2100;
            titan.levelMaxHealth = 630;
            titan.gameObject.AddComponent<DeathRewards>().bossDropTable = ScriptableObject.CreateInstance<ScriptableObject>();
            Addressables.Provide("RoR2/Base/Titan/TitanBody.prefab", titan.gameObject);
            var master = Prefab("NullifierMaster");
            master.AddComponent<CharacterMaster>();
            master.AddComponent<AISkillDriver>();
            Addressables.Provide("RoR2/Base/Nullifier/NullifierMaster.prefab", master);
            var bolt = Prefab("MageFireboltBasic");
            bolt.AddComponent<ProjectileController>();
            bolt.AddComponent<ProjectileSimple>();
            bolt.AddComponent<ProjectileDamage>();
            Addressables.Provide("RoR2/Base/Mage/MageFireboltBasic.prefab", bolt);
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
            root.AddComponent<NetworkIdentity>();
            var capsule = root.AddComponent<CapsuleCollider>();
            root.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            root.AddComponent<CharacterMotor>();
            root.AddComponent<CharacterDirection>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<HealthComponent>();
            var body = root.AddComponent<CharacterBody>();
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

        // A one-triangle mesh a unit across, its lowest edge at bottom and its far corner height above it.
        static Mesh Triangle(float bottom, float height)
        {
            var mesh = new Mesh { vertices = new[] { new Vector3(-.5f, bottom, -.5f), new Vector3(.5f, bottom, -.5f), new Vector3(0f, bottom + height, .5f) }, triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A plain flying projectile that explodes on impact.
        static GameObject Projectile(string key)
        {
            var root = Prefab(key);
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
            var root = Prefab("MercDisplay");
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

        static EntityStateMachine Machine(GameObject root, string name, Type state)
        {
            var machine = root.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(state);
            return machine;
        }
    }
}
