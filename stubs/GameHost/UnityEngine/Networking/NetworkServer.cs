// Stand-in for UnityEngine.Networking's server, client and messages: one local host that is both server and client; messages between its two ends are delivered at once.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public partial class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }

        public virtual void Deserialize(NetworkReader reader) { }
    }

    public partial class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }
    }

    public partial class NetworkConnection
    {
        // The other end of a local host connection: the client's end for the server's, and back.
        internal NetworkConnection peer;
        // Where messages that arrive at this end go: the server's handlers for the server's end (nothing registers client handlers).
        internal Dictionary<short, NetworkMessageDelegate> receiverHandlers;

        // -1 for the local host's connections, as for the engine's local connections.
        internal int hostId;

        public bool isReady { get; set; }

        // Network ids of the objects this connection's client has authority over.
        public HashSet<NetworkInstanceId> clientOwnedObjects { get; } = new HashSet<NetworkInstanceId>();

        // Serializes the message and hands it to the handler registered for its type at the other end, at once.
        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (peer == null || peer.receiverHandlers == null) return false;
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            if (!peer.receiverHandlers.TryGetValue(msgType, out var handler) || handler == null) return false;
            handler(new NetworkMessage { conn = peer, reader = new NetworkReader(writer.ToArray()) });
            return true;
        }
    }

    public static partial class NetworkServer
    {
        static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        static readonly Dictionary<short, NetworkMessageDelegate> handlerTable = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> spawnedObjects = new Dictionary<NetworkInstanceId, NetworkIdentity>();

        public static bool active { get; internal set; }

        public static bool dontListen { get; set; }

        public static ReadOnlyCollection<NetworkConnection> connections => connectionList.AsReadOnly();

        public static Dictionary<short, NetworkMessageDelegate> handlers => handlerTable;

        internal static List<NetworkConnection> ConnectionList => connectionList;

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlerTable[msgType] = handler;

        public static void UnregisterHandler(short msgType) => handlerTable.Remove(msgType);

        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => spawnedObjects.TryGetValue(netId, out var identity) && identity ? identity.gameObject : null;

        // Gives the object a network id and starts it on the server and the local client.
        public static void Spawn(GameObject obj)
        {
            if (!active)
            {
                Debug.LogError("SpawnObject for " + (obj ? obj.name : "null") + ", NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            NetworkHost.Spawn(obj);
        }

        // Unspawns the object and destroys it.
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity) NetworkHost.Unspawn(identity);
            Object.Destroy(obj);
        }

        public static void Shutdown() => NetworkHost.Stop();
    }

    public partial class NetworkClient
    {
        internal static NetworkClient local;

        public static bool active { get; internal set; }

        internal NetworkConnection connection;

        // Leaving the host ends the local client only; the server goes on.
        public void Disconnect()
        {
            if (connection != null && connection.peer != null) connection.peer.peer = null;
            if (connection != null) connection.peer = null;
            if (local == this) NetworkHost.StopClient();
        }

        public void Shutdown() => Disconnect();
    }

    public static partial class ClientScene
    {
        // The local client's connection to the server, once the host runs.
        public static NetworkConnection readyConnection => NetworkClient.local?.connection;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    // The local host: starting it makes NetworkServer and NetworkClient active together, with one connection each way.
    internal static class NetworkHost
    {
        static uint nextNetId;

        // A server with no local client (a dedicated server): remote peers never come here.
        internal static bool StartServer()
        {
            if (NetworkServer.active) return false;
            NetworkServer.ConnectionList.Clear();
            NetworkServer.active = true;
            SpawnSceneObjects();
            return true;
        }

        internal static void StopClient()
        {
            NetworkServer.ConnectionList.RemoveAll(c => c.hostId == -1);
            NetworkClient.local = null;
            NetworkClient.active = false;
        }

        static void SpawnSceneObjects()
        {
            foreach (var identity in Object.FindObjectsOfType<NetworkIdentity>())
                if (!identity.spawned) Spawn(identity.gameObject);
        }

        internal static NetworkClient Start()
        {
            if (NetworkServer.active) return NetworkClient.local;
            var serverEnd = new NetworkConnection { hostId = -1, isReady = true };
            var clientEnd = new NetworkConnection { hostId = -1, isReady = true };
            var client = new NetworkClient { connection = clientEnd };
            serverEnd.peer = clientEnd;
            clientEnd.peer = serverEnd;
            // The server's end receives what the client sends.
            serverEnd.receiverHandlers = NetworkServer.handlers;
            NetworkServer.ConnectionList.Clear();
            NetworkServer.ConnectionList.Add(serverEnd);
            NetworkClient.local = client;
            NetworkServer.active = true;
            NetworkClient.active = true;
            SpawnSceneObjects();
            return client;
        }

        internal static void Stop()
        {
            foreach (var identity in NetworkServer.spawnedObjects.Values.ToList())
                if (identity) identity.spawned = false;
            NetworkServer.spawnedObjects.Clear();
            foreach (var connection in NetworkServer.ConnectionList) connection.peer = null;
            NetworkServer.ConnectionList.Clear();
            NetworkClient.local = null;
            NetworkServer.active = false;
            NetworkClient.active = false;
        }

        internal static void Spawn(GameObject obj)
        {
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!identity)
            {
                Debug.LogError("SpawnObject " + (obj ? obj.name : "null") + " has no NetworkIdentity. Please add a NetworkIdentity to it.");
                return;
            }
            if (identity.spawned) return;
            identity.id = new NetworkInstanceId(++nextNetId);
            identity.spawned = true;
            identity.connectionToClient = NetworkServer.ConnectionList.FirstOrDefault();
            NetworkServer.spawnedObjects[identity.id] = identity;
            var behaviours = obj.GetComponents<NetworkBehaviour>();
            foreach (var b in behaviours) Call(b, b.OnStartServer);
            foreach (var b in behaviours) Call(b, b.OnStartClient);
        }

        static void Call(NetworkBehaviour behaviour, Action start)
        {
            try
            {
                start();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal static void Unspawn(NetworkIdentity identity)
        {
            if (!identity.spawned) return;
            identity.spawned = false;
            NetworkServer.spawnedObjects.Remove(identity.id);
        }

        internal static void Reset()
        {
            Stop();
            nextNetId = 0;
            NetworkServer.handlers.Clear();
            NetworkServer.dontListen = false;
            NetworkManager.Reset();
        }
    }
}
