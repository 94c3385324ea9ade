using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon;

// Prepare a genuine native transition from idle title with a native local user for non-dedicated loopback
// roles but none for the dedicated role, settle Steam without joining or starting, and hide unrelated title
// media by using the selected native mode's own default background.
internal sealed class NativeValidationLobbyBootstrap : IDisposable
{
    /// <summary>
    /// Each lobby background is held as an async reference so it stays loaded until Dispose; a
    /// failed or timed-out load is still held here and released.
    /// </summary>
    readonly List<AssetOrDirectReference<GameObject>> lobbyReferences = [];
    internal bool Ready { get; private set; }
    /// <summary>
    /// Idle means the survivor catalog is populated, a manager exists, loading has finished and no
    /// async scene load is in progress.
    /// </summary>
    static bool ApplicationIdle() => SurvivorCatalog.survivorCount > 0 && NetworkManagerSystem.singleton && RoR2Application.loadFinished && !RoR2Application.isLoading && !NetworkManager.IsSceneLoadingAsynchronously;
    static bool SteamClientReady() => Facepunch.Steamworks.Client.Instance?.IsValid == true;
    /// <summary>
    /// Only the Steam manager depends on the Steam client; any other manager counts as ready
    /// without it.
    /// </summary>
    internal static bool LocalNetworkPlatformReady() => NetworkManagerSystem.singleton is not NetworkManagerSystemSteam || SteamClientReady();
    internal static string State()
    {
        var manager = NetworkManagerSystem.singleton;
        return $"scene={SceneManager.GetActiveScene().name} appReady={RoR2Application.loadFinished} loading={RoR2Application.isLoading} sceneLoading={NetworkManager.IsSceneLoadingAsynchronously} manager={(manager ? manager.GetType().Name : "<none>")} server={NetworkServer.active} client={NetworkClient.active} pregame={(bool)PreGameController.instance} localUsers={LocalUserManager.readOnlyLocalUsersList.Count} signedIn={LocalUserManager.isAnyUserSignedIn} localNetworkUsers={NetworkUser.readOnlyLocalPlayersList.Count} steamClientReady={SteamClientReady()}";
    }
    internal static void RegisterBatchGuest(string role, Action<string> write)
    {
        // A genuinely headless process has no signed-in platform user and will never invoke the native
        // login controller. Explicitly register exactly one nonsaving built-in guest profile, because
        // the central NetworkUser manager and server prewarm are indexed only from the local-user count.
        // Windowed loopback clients remain real signed-in sessions and must not receive this guest.
        if (!Application.isBatchMode || !SteamClientReady() || LocalUserManager.isAnyUserSignedIn || LocalUserManager.readOnlyLocalUsersList.Count != 0 || !LocalUserManager.IsUserChangeSafe()) return;
        // The guest is created only once the default profile exists; if loading it still leaves it
        // null, this throws instead of registering a user.
        if (UserProfile.defaultProfile == null)
        {
            UserProfile.LoadDefaultProfile();
            if (UserProfile.defaultProfile == null) throw new InvalidOperationException("Native built-in default profile is unavailable");
            write(role + " initialized the built-in native profile template in memory");
        }
        var guest = PlatformSystems.saveSystem.CreateGuestProfile();
        guest.canSave = false;
        // Registers exactly one local user, so the local-user count becomes 1.
        LocalUserManager.SetLocalUsers([new LocalUserManager.LocalUserInitializationInfo { profile = guest }]);
    }
    internal IEnumerator Prepare(string role, bool requiresLocalUser, Action<bool, string> check, Action<string> write)
    {
        // Keep ROR2 in its natural idle lobby and require a clean transition window, not merely absent
        // networking. The intro scene is naturally idle while still performing a scene transition.
        float startupDeadline = Time.realtimeSinceStartup + 90f;
        while (!ApplicationIdle() && Time.realtimeSinceStartup < startupDeadline) yield return null;
        bool ready = ApplicationIdle() && !NetworkServer.active && !NetworkClient.active;
        check(ready, $"{role} native idle before networking: {State()}");
        if (!ready) yield break;
        if (requiresLocalUser)
        {
            check(LocalNetworkPlatformReady(), $"{role} native local networking platform ready: {State()}");
            if (!LocalNetworkPlatformReady()) yield break;
        }
        // A second window of 45 seconds, in which a user change must also become safe.
        float sceneDeadline = Time.realtimeSinceStartup + 45f;
        while ((!ApplicationIdle() || !LocalUserManager.IsUserChangeSafe()) && Time.realtimeSinceStartup < sceneDeadline)
        {
            // The native intro is naturally idle while it is presenting its first timeline. Request
            // its normal completion in headless mode. Windowed sessions ignore this and retain the
            // normal cutscene.
            if (Application.isBatchMode && ApplicationIdle() && SceneManager.GetActiveScene().name == "intro" && UnityEngine.Object.FindObjectOfType<IntroCutsceneController>() && !IntroCutsceneController.shouldSkip)
            {
                IntroCutsceneController.shouldSkip = true;
                write(role + " requested native intro completion");
            }
            yield return null;
        }
        // Re-evaluated after the loop because the deadline may have expired first.
        bool settled = ApplicationIdle() && LocalUserManager.IsUserChangeSafe();
        check(settled, $"{role} native title scene settled: {State()}");
        if (!settled) yield break;
        // The guest is registered only after the title scene settles, since registration requires
        // a safe user change.
        if (requiresLocalUser) RegisterBatchGuest(role, write);
        // Every local user is made nonsaving, including real signed-in windowed sessions.
        foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.userProfile != null) user.userProfile.canSave = false;
        // The dedicated role passes this check whether or not anyone is signed in.
        bool signedIn = !requiresLocalUser || LocalUserManager.isAnyUserSignedIn;
        check(signedIn, $"{role}{(requiresLocalUser ? " native local user available before connection: " : " dedicated role requires no local login: ")}{State()}");
        if (!signedIn) yield break;
        // If the nested type, its static instance or the string is missing, this yields null and
        // fails the mode check below instead of throwing.
        var selected = (typeof(PreGameController).GetNestedType("GameModeConVar", BindingFlags.Public | BindingFlags.NonPublic)?.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as RoR2.ConVar.BaseConVar)?.GetString();
        var selectedMode = selected == null ? null : GameModeCatalog.FindGameModePrefabComponent(selected);
        // default(GameModeIndex) is index 0, the catalog's first mode.
        var initialMode = GameModeCatalog.GetGameModePrefabComponent(default(GameModeIndex));
        check(selectedMode && initialMode, $"{role} native selected mode={selected ?? "<none>"} initial mode={(initialMode ? initialMode.name : "<none>")}");
        if (!selectedMode || !initialMode) yield break;

        // Resolve the selected native mode's lobby prefab as well as the initial mode's. Hold the async
        // asset references rather than a raw GameObject so the background stays loaded until disposal.
        foreach (var mode in new[] { selectedMode, initialMode }.Distinct())
        {
            var reference = new AssetOrDirectReference<GameObject>
            {
                unloadType = AsyncReferenceHandleUnloadType.Preload,
                loadOnAssigned = true,
                address = mode.lobbyBackgroundPrefabRef,
                directRef = mode.lobbyBackgroundPrefab,
            };
            lobbyReferences.Add(reference);
            reference.LoadAsync();
            // Each mode gets its own 60 second load window.
            float deadline = Time.realtimeSinceStartup + 60f;
            while (!reference.IsDone && Time.realtimeSinceStartup < deadline) yield return null;
            var background = reference.IsDone ? reference.Result : null;
            check(background, $"{role} resolved native lobby background for {mode.name}: {(background ? background.name : "<none>")}");
            // Any early exit leaves Ready false.
            if (!background) yield break;
        }
        Ready = true;
    }
    public void Dispose()
    {
        foreach (var reference in lobbyReferences) reference.Reset(false);
        // The list is emptied so a repeated Dispose releases nothing twice.
        lobbyReferences.Clear();
    }
}
