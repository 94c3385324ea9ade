// Stand-in for UnityEngine.Networking's object identity: network ids, NetworkIdentity and NetworkBehaviour with their virtuals; one host is server and client at once.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    [Serializable]
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint value;

        public NetworkInstanceId(uint value) => this.value = value;

        public uint Value => value;

        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);

        internal static NetworkInstanceId Zero => new NetworkInstanceId(0);

        public bool Equals(NetworkInstanceId other) => value == other.value;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);

        public override int GetHashCode() => (int)value;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;

        public override string ToString() => value.ToString();
    }

    public sealed partial class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] internal NetworkInstanceId id;
        [NonSerialized] internal bool spawned;
        [NonSerialized] internal NetworkConnection authorityOwner;

        public NetworkInstanceId netId => id;

        internal bool isServer => spawned && NetworkServer.active;

        // The connection whose client has authority over this object (null: the server holds it).
        public NetworkConnection clientAuthorityOwner => authorityOwner;

        [field: NonSerialized] public NetworkConnection connectionToClient { get; internal set; }

        // Gives a client authority over the object; on the host, the local client's connection keeps the authority here.
        public bool AssignClientAuthority(NetworkConnection conn)
        {
            if (!isServer)
            {
                Debug.LogError("AssignClientAuthority can only be called on the server for spawned objects.");
                return false;
            }
            if (conn == null || (authorityOwner != null && authorityOwner != conn)) return false;
            authorityOwner = conn;
            conn.clientOwnedObjects.Add(id);
            return true;
        }

        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            if (!isServer || conn == null || authorityOwner != conn) return false;
            conn.clientOwnedObjects.Remove(id);
            authorityOwner = null;
            return true;
        }

        internal override void OnDetached() => NetworkHost.Unspawn(this);
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkIdentity identity;

        NetworkIdentity netIdentity => identity ? identity : identity = GetComponent<NetworkIdentity>();

        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : NetworkInstanceId.Zero;

        public NetworkConnection connectionToClient => netIdentity ? netIdentity.connectionToClient : null;

        // Bits the behaviour sets when its state changed; a host has no remote peer to send them to, so they only mark.
        [NonSerialized] uint dirtyBits;

        public uint syncVarDirtyBits => dirtyBits;

        public void SetDirtyBit(uint dirtyBit) => dirtyBits |= dirtyBit;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;

        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }

        public virtual void OnStartServer() { }

        public virtual void OnStartClient() { }

        public virtual float GetNetworkSendInterval() => 0.1f;

        // The channel the behaviour's state goes on: the default reliable one (0).
        public virtual int GetNetworkChannel() => 0;

    }
}
