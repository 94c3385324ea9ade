// Stand-in for the game's teleports, spawn points, out-of-bounds zones and jump pads: bodies are moved for real and handlers are told.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Told when the body it sits on is teleported.</summary>
    public interface ITeleportHandler
    {
        void OnTeleport(Vector3 oldPosition, Vector3 newPosition);
    }

    public static partial class TeleportHelper
    {
        public partial struct TeleportBodyArgs
        {
            public CharacterBody body;
            public Vector3 targetPosition;
            public bool forceOutOfVehicle;
            public bool resetStateMachines;
            public bool teleportMinions;
        }

        /// <summary>Moves the body so that its feet stand at the position.</summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            Vector3 footOffset = body ? body.transform.position - body.footPosition : Vector3.zero;
            TeleportBody(new TeleportBodyArgs { body = body, targetPosition = targetFootPosition + footOffset });
        }

        /// <summary>Moves the body (and its motor) to the position, stops it and tells its teleport handlers.</summary>
        public static void TeleportBody(TeleportBodyArgs args)
        {
            CharacterBody body = args.body;
            if (!body) return;
            Vector3 old = body.transform.position;
            if (args.forceOutOfVehicle && body.currentVehicle) body.currentVehicle.EjectPassenger();
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
                if (body.characterMotor.Motor) body.characterMotor.Motor.SetPosition(args.targetPosition, true);
            }
            body.transform.position = args.targetPosition;
            var network = body.GetComponent<Networking.CharacterNetworkTransform>();
            if (network) network.OnTeleported();
            NotifyHandlers(body.gameObject, old, args.targetPosition);
            if (args.resetStateMachines)
                foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) machine.SetNextStateToMain();
        }

        static void NotifyHandlers(GameObject gameObject, Vector3 oldPosition, Vector3 newPosition)
        {
            foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
                if (component is ITeleportHandler handler) handler.OnTeleport(oldPosition, newPosition);
        }

        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            CharacterBody body = gameObject.GetComponent<CharacterBody>();
            if (body) { TeleportBody(body, newPosition); return; }
            Vector3 old = gameObject.transform.position;
            gameObject.transform.position = newPosition;
            NotifyHandlers(gameObject, old, newPosition);
        }
    }

    /// <summary>A place where players may appear when a stage starts.</summary>
    public partial class SpawnPoint : MonoBehaviour
    {
        static readonly List<SpawnPoint> instances = new List<SpawnPoint>();

        internal bool consumed;

        internal static IReadOnlyList<SpawnPoint> readOnlyInstancesList => instances;

        public static SpawnPoint AddSpawnPoint(Vector3 position, Quaternion rotation)
        {
            var point = new GameObject("SpawnPoint");
            point.transform.SetPositionAndRotation(position, rotation);
            return point.AddComponent<SpawnPoint>();
        }

        void OnEnable() => instances.Add(this);

        void OnDisable() => instances.Remove(this);
    }

    /// <summary>Returns bodies that leave (or enter) the zone's collider to a safe place.</summary>
    public partial class MapZone : MonoBehaviour
    {
        public enum TriggerType
        {
            TriggerExit,
            TriggerEnter
        }

        public enum ZoneType
        {
            OutOfBounds,
            KickOutPlayers
        }

        public TriggerType triggerType;
        public ZoneType zoneType;
        public Transform explicitDestination;
        public bool useExactExplicitPositionAndRotation;
        public float destinationIdealRadius;
        public event Action<CharacterBody> onBodyTeleport;

        readonly HashSet<CharacterBody> inside = new HashSet<CharacterBody>();
        Collider zone;

        void Awake()
        {
            zone = GetComponent<Collider>();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !zone) return;
            Bounds bounds = zone.bounds;
            foreach (CharacterBody body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
            {
                if (!body) continue;
                bool now = bounds.Contains(body.transform.position);
                bool before = inside.Contains(body);
                if (now) inside.Add(body); else inside.Remove(body);
                bool triggered = triggerType == TriggerType.TriggerExit ? before && !now : !before && now;
                if (!triggered) continue;
                if (zoneType == ZoneType.KickOutPlayers && !body.isPlayerControlled) continue;
                TeleportBack(body);
            }
            inside.RemoveWhere(b => !b);
        }

        /// <summary>To the explicit destination (exactly, or at a random spot within the ideal radius), else to the nearest ground node.</summary>
        void TeleportBack(CharacterBody body)
        {
            Vector3 destination = body.transform.position;
            if (explicitDestination)
            {
                destination = explicitDestination.position;
                if (!useExactExplicitPositionAndRotation && destinationIdealRadius > 0f)
                {
                    float angle = RoR2Application.rng.nextNormalizedFloat * Mathf.PI * 2f;
                    destination += new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * RoR2Application.rng.nextNormalizedFloat * destinationIdealRadius;
                }
            }
            else if (SceneInfo.instance && SceneInfo.instance.groundNodes)
            {
                var graph = SceneInfo.instance.groundNodes;
                graph.GetNodePosition(graph.FindClosestNode(body.transform.position, body.hullClassification), out destination);
            }
            TeleportHelper.TeleportBody(body, destination);
            if (useExactExplicitPositionAndRotation && explicitDestination && body.characterDirection)
                body.characterDirection.forward = explicitDestination.forward;
            inside.Remove(body);
            onBodyTeleport?.Invoke(body);
        }
    }

    /// <summary>Launches bodies of the accepted team that touch it with a fixed velocity.</summary>
    public partial class JumpVolume : MonoBehaviour
    {
        public TeamIndex acceptTeam;
        public bool alignJumpVelocityToTransform;
        public Vector3 jumpVelocity;
        public float time;
        public bool AllowAirControl;
        public bool disableFallDamage;
        public string jumpSoundString;
        public UnityEvent<CharacterBody> onJump = new UnityEvent<CharacterBody>();

        readonly HashSet<CharacterBody> touching = new HashSet<CharacterBody>();
        Collider volume;

        void Awake()
        {
            volume = GetComponent<Collider>();
        }

        void FixedUpdate()
        {
            if (!volume) return;
            Bounds bounds = volume.bounds;
            foreach (CharacterBody body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
            {
                if (!body || !body.characterMotor || !body.teamComponent || body.teamComponent.teamIndex != acceptTeam) continue;
                bool now = bounds.Contains(body.footPosition);
                if (now && touching.Add(body) && body.characterMotor.hasEffectiveAuthority) Launch(body);
                else if (!now) touching.Remove(body);
            }
            touching.RemoveWhere(b => !b);
        }

        void Launch(CharacterBody body)
        {
            Vector3 velocity = alignJumpVelocityToTransform ? transform.rotation * jumpVelocity : jumpVelocity;
            body.characterMotor.velocity = velocity;
            if (!string.IsNullOrEmpty(jumpSoundString)) AkSoundEngine.PostEvent(jumpSoundString, body.gameObject);
            onJump?.Invoke(body);
        }
    }

    public static partial class Trajectory
    {
        /// <summary>The launch velocity that carries a point from start to end in the given time under gravity.</summary>
        public static Vector3 CalculateInitialVelocityFromTime(Vector3 startPosition, Vector3 endPosition, float time)
        {
            return (endPosition - startPosition) / time - 0.5f * time * Physics.gravity;
        }
    }
}
