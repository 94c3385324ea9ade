// Stand-in for the game's network manager: one process is host (server and client) or offline; scene changes go through ChangeSceneImplementation and are driven to completion here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2.Networking
{
    /// <summary>A scene change in progress: done when loaded and allowed to activate.</summary>
    public interface IChangeSceneAsyncOperation
    {
        bool isDone { get; }
        bool allowSceneActivation { get; set; }
    }

    public partial struct AddressPortPair
    {
        public string address;
        public ushort port;
    }

    /// <summary>What the manager should be: nothing, a host with these parameters, or a client of that address.</summary>
    public partial struct HostDescription
    {
        public partial struct HostingParameters
        {
            public bool listen;
            public int maxPlayers;
        }

        public static readonly HostDescription none = default;

        internal readonly bool isHost;
        internal readonly HostingParameters hostingParameters;
        internal readonly AddressPortPair addressPortPair;

        public HostDescription(HostingParameters hostingParameters)
        {
            isHost = true;
            this.hostingParameters = hostingParameters;
            addressPortPair = default;
        }

        public HostDescription(AddressPortPair addressPortPair)
        {
            isHost = false;
            hostingParameters = default;
            this.addressPortPair = addressPortPair;
        }

        internal bool isNone => !isHost && addressPortPair.address == null;
    }

    public partial class NetworkManagerSystem : UnityEngine.Networking.NetworkManager
    {
        public new static NetworkManagerSystem singleton { get; private set; }

        public static event Action onStartServerGlobal;
        public static event Action onStopServerGlobal;
        public static event Action onStopClientGlobal;
        public static event Action<NetworkConnection> onClientDisconnectGlobal;

        /// <summary>The scene the manager opens while hosting, before a run starts.</summary>
        internal const string LobbyScene = "lobby";

        float _unpredictedServerFixedTime;
        float _unpredictedServerFixedTimeSmoothed;
        float unpredictedServerFixedTimeVelocity = 1f;

        public int maxConnections = 4;

        HostDescription _desiredHost;
        IChangeSceneAsyncOperation sceneChange;
        string sceneChangeName;

        public float serverFixedTime => _unpredictedServerFixedTimeSmoothed;

        HostDescription actedUponDesiredHost;

        /// <summary>The host description the manager acts on at its next update.</summary>
        public HostDescription desiredHost
        {
            get => _desiredHost;
            set => _desiredHost = value;
        }

        /// <summary>
        /// A new host description starts a host (server and local client, one network user per
        /// local user, then the lobby) unless a server already runs; none stops the session. A remote
        /// address cannot be reached from the single process: the request is dropped and the client
        /// reported disconnected.
        /// </summary>
        void UpdateDesiredHost()
        {
            if (actedUponDesiredHost.Equals(_desiredHost)) return;
            HostDescription value = actedUponDesiredHost = _desiredHost;
            if (value.isNone) { if (NetworkServer.active || NetworkClient.active) Disconnect(); }
            else if (value.isHost) { if (!NetworkServer.active) BeginHost(value.hostingParameters); }
            else
            {
                _desiredHost = actedUponDesiredHost = HostDescription.none;
                onClientDisconnectGlobal?.Invoke(null);
            }
        }

        void Awake()
        {
            singleton = this;
            offlineScene = "title";
        }

        void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        void BeginHost(HostDescription.HostingParameters parameters)
        {
            maxConnections = Math.Max(1, parameters.maxPlayers);
            StartHost();
            onStartServerGlobal?.Invoke();
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) NetworkUser.CreateForLocalUser(user);
            ServerChangeScene(LobbyScene);
        }

        /// <summary>Starts a server without a local client, then the lobby; true when it is running.</summary>
        public new bool StartServer(ConnectionConfig config, int maxConnections)
        {
            this.maxConnections = maxConnections;
            bool started = base.StartServer(config, maxConnections);
            if (started) { onStartServerGlobal?.Invoke(); ServerChangeScene(LobbyScene); }
            return started;
        }

        /// <summary>Ends the session: server and client stop, and the offline scene opens (StopHost changes to it).</summary>
        protected void Disconnect()
        {
            _desiredHost = HostDescription.none;
            StopHost();
        }

        /// <summary>The server stops: the run, the lobby and the users go.</summary>
        public override void OnStopServer()
        {
            if (Run.instance) DestroyImmediate(Run.instance.gameObject);
            if (PreGameController.instance) DestroyImmediate(PreGameController.instance.gameObject);
            foreach (NetworkUser user in new List<NetworkUser>(NetworkUser.readOnlyInstancesList)) if (user) DestroyImmediate(user.gameObject);
            onStopServerGlobal?.Invoke();
        }

        public override void OnStopClient() => onStopClientGlobal?.Invoke();

        /// <summary>Changes scene through ChangeSceneImplementation; the operation is driven until done.</summary>
        public override void ServerChangeScene(string newSceneName)
        {
            sceneChangeName = newSceneName;
            sceneChange = ChangeSceneImplementation(newSceneName);
        }

        /// <summary>The default scene change: a scene of that name is created and, once loaded, filled with what a stage scene holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IChangeSceneAsyncOperation ChangeSceneImplementation(string sceneName)
        {
            return new SceneLoadOperation(SceneManager.LoadSceneAsync(sceneName), sceneName);
        }

        void Update()
        {
            UpdateDesiredHost();
            if (sceneChange == null) return;
            sceneChange.allowSceneActivation = true;
            if (!sceneChange.isDone) return;
            IChangeSceneAsyncOperation finished = sceneChange;
            string name = sceneChangeName;
            sceneChange = null;
            networkSceneName = name;
            SceneCatalog.OnActiveSceneChanged(name);
            if (finished is SceneLoadOperation) StageScene.Populate(SceneManager.GetActiveScene());
            if (name == LobbyScene && NetworkServer.active) PreGameController.Create();
            if (Run.instance && NetworkServer.active) Run.instance.OnServerSceneChanged(name);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            _unpredictedServerFixedTime = Time.fixedTime;
            _unpredictedServerFixedTimeSmoothed = Time.fixedTime;
        }

        sealed class SceneLoadOperation : IChangeSceneAsyncOperation
        {
            readonly AsyncOperation operation;
            internal readonly string sceneName;

            internal SceneLoadOperation(AsyncOperation operation, string sceneName)
            {
                this.operation = operation;
                this.sceneName = sceneName;
            }

            public bool isDone => operation.isDone;

            public bool allowSceneActivation
            {
                get => operation.allowSceneActivation;
                set => operation.allowSceneActivation = value;
            }
        }
    }

    /// <summary>The manager used with Steam; never created here (Steam is absent).</summary>
    public partial class NetworkManagerSystemSteam : NetworkManagerSystem
    {
    }

    /// <summary>Identifies an authenticated connection's user; none exist without remote peers.</summary>
    public static partial class ServerAuthManager
    {
        public partial class KeyValue
        {
        }

        public static KeyValue FindAuthData(NetworkConnection connection) => null;
    }

    /// <summary>The network channels; defaultReliable is channel 0.</summary>
    public partial class QosChannelIndex
    {
        public static readonly QosChannelIndex defaultReliable = new QosChannelIndex(0);

        public readonly int intVal;

        QosChannelIndex(int intVal) { this.intVal = intVal; }
    }

    /// <summary>Preloads masters' assets for a stage; the stand-in loads nothing, so its cache stays empty.</summary>
    public static partial class NetworkPreloadManager
    {
        static readonly HashSet<CharacterMaster> requestedMasterPreloadsCache = new HashSet<CharacterMaster>();
    }

    public enum NetworkProtocolType
    {
    }

    public partial class NetworkSystem
    {
    }
}
