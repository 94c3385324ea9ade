// Stand-in for the game's character position sync: the authority records a snapshot of its body every transmit interval; a body without authority follows the snapshots, interpolationDelay behind the server clock.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Networking
{
    public partial class CharacterNetworkTransform : UnityEngine.Networking.NetworkBehaviour
    {
        public partial struct Snapshot
        {
            public float serverTime;
            public Vector3 position;
            public Vector3 moveVector;
            public Vector3 aimDirection;
            public Quaternion rotation;
            public bool isGrounded;
            public Vector3 groundNormal;

            internal static Snapshot Interpolate(Snapshot a, Snapshot b, float t)
            {
                return new Snapshot
                {
                    serverTime = Mathf.Lerp(a.serverTime, b.serverTime, t),
                    position = Vector3.LerpUnclamped(a.position, b.position, t),
                    moveVector = Vector3.Lerp(a.moveVector, b.moveVector, t),
                    aimDirection = Vector3.Slerp(a.aimDirection, b.aimDirection, t),
                    rotation = Quaternion.Slerp(a.rotation, b.rotation, t),
                    isGrounded = t < 0.5f ? a.isGrounded : b.isGrounded,
                    groundNormal = Vector3.Lerp(a.groundNormal, b.groundNormal, t)
                };
            }
        }

        public float positionTransmitInterval = 0.1f;
        public float interpolationFactor = 2f;
        public float lastPositionTransmitTime { get; private set; } = float.NegativeInfinity;

        private readonly List<Snapshot> snapshots = new List<Snapshot>();
        public Snapshot newestNetSnapshot;
        /// <summary>Snapshots older than this server time are refused (set after a teleport).</summary>
        private float rejectUpdatesBeforeTime = float.NegativeInfinity;

        CharacterBody body;

        public float interpolationDelay => positionTransmitInterval * interpolationFactor;

        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        Snapshot Current()
        {
            InputBankTest input = body ? body.inputBank : null;
            CharacterMotor motor = body ? body.characterMotor : null;
            // groundNormal is always straight up in this stub, whatever the ground, where the game
            // reads it from the character motor.
            return new Snapshot
            {
                serverTime = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.serverFixedTime : Time.fixedTime,
                position = transform.position,
                rotation = transform.rotation,
                moveVector = input ? input.moveVector : Vector3.zero,
                aimDirection = input ? input.aimDirection : transform.forward,
                isGrounded = motor && motor.isGrounded,
                groundNormal = Vector3.up
            };
        }

        /// <summary>Keeps the snapshot when it is newer than the newest and not refused.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushSnapshot(Snapshot newSnapshot)
        {
            if (newSnapshot.serverTime < rejectUpdatesBeforeTime) return;
            if (snapshots.Count > 0 && newSnapshot.serverTime <= newestNetSnapshot.serverTime) return;
            snapshots.Add(newSnapshot);
            newestNetSnapshot = newSnapshot;
        }

        /// <summary>After a teleport the old path is dropped: snapshots from before now are refused.</summary>
        internal void OnTeleported()
        {
            rejectUpdatesBeforeTime = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.serverFixedTime : Time.fixedTime;
            snapshots.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            float now = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.serverFixedTime : Time.fixedTime;
            if (hasEffectiveAuthority)
            {
                if (now - lastPositionTransmitTime < positionTransmitInterval) return;
                lastPositionTransmitTime = now;
                // The snapshot only goes into this object's own list, unlike the game, where the
                // authority's snapshots are sent over the network to the other copies of the body.
                PushSnapshot(Current());
                while (snapshots.Count > 2) snapshots.RemoveAt(0);
                return;
            }
            float target = now - interpolationDelay;
            while (snapshots.Count > 2 && snapshots[1].serverTime <= target) snapshots.RemoveAt(0);
            if (snapshots.Count == 0) return;
            Snapshot shown = snapshots[0];
            if (snapshots.Count > 1 && snapshots[1].serverTime > snapshots[0].serverTime)
                shown = Snapshot.Interpolate(snapshots[0], snapshots[1], Mathf.Clamp01((target - snapshots[0].serverTime) / (snapshots[1].serverTime - snapshots[0].serverTime)));
            transform.SetPositionAndRotation(shown.position, shown.rotation);
        }
    }
}
