// Stand-in for UnityEngine.Networking's NetworkManager: starts and stops the local host and changes the networked scene through SceneManager.
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine.Networking
{
    // Stand-in for UnityEngine.Networking's ConnectionConfig: transport settings that nothing reads here.
    public partial class ConnectionConfig
    {
    }

    public partial class NetworkManager : MonoBehaviour
    {
        // The scene the server last switched to.
        public static string networkSceneName { get; internal set; } = "";

        static AsyncOperation loadingSceneAsync;

        // True while a scene change asked for through the manager (or SceneManager) is still loading.
        public static bool IsSceneLoadingAsynchronously => (loadingSceneAsync != null && !loadingSceneAsync.isDone) || SceneManager.SceneLoadPending;

        public string offlineScene = "";

        [field: NonSerialized] public NetworkClient client { get; private set; }

        public int networkPort = 7777;

        public ConnectionConfig connectionConfig { get; } = new ConnectionConfig();

        // Starts the one local host: server and client at once.
        public NetworkClient StartHost()
        {
            client = NetworkHost.Start();
            return client;
        }

        // Starts a server without a local client; no remote peer can connect to the stand-in.
        public bool StartServer(ConnectionConfig config, int maxConnections) => NetworkHost.StartServer();

        // The server's and the client's stop hooks run first, while both are still up.
        public void StopHost()
        {
            if (NetworkServer.active) OnStopServer();
            if (NetworkClient.active) OnStopClient();
            NetworkHost.Stop();
            client = null;
            if (!string.IsNullOrEmpty(offlineScene)) ServerChangeScene(offlineScene);
        }

        public virtual void OnStopServer() { }

        public virtual void OnStopClient() { }

        // Loads the scene (in the next frame) and records it as the network scene.
        public virtual void ServerChangeScene(string newSceneName)
        {
            networkSceneName = newSceneName;
            loadingSceneAsync = SceneManager.LoadSceneAsync(newSceneName);
        }

        internal static void Reset()
        {
            networkSceneName = "";
            loadingSceneAsync = null;
        }
    }
}
