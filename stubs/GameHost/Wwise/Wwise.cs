// Stand-in for the Wwise sound engine's Unity API: every call succeeds and nothing is played (no voice stays active); listeners and emitters are plain components.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT
{
    AK_Success = 1
}

public static partial class AkSoundEngine
{
    static uint lastPlayingId;

    public static bool IsInitialized() => true;

    /// <summary>Accepted and finished at once (no audio): returns a fresh playing id.</summary>
    public static uint PostEvent(string eventName, GameObject gameObject) => ++lastPlayingId;

    public static uint PostEvent(uint eventId, GameObject gameObject) => ++lastPlayingId;

    public static void StopPlayingID(uint playingId)
    {
    }

    public static void StopPlayingID(uint playingId, int transitionDuration)
    {
    }

    /// <summary>No voice is ever active, so the count comes back as 0.</summary>
    public static AKRESULT GetPlayingIDsFromGameObject(GameObject gameObject, ref uint count, uint[] playingIds)
    {
        count = 0;
        return AKRESULT.AK_Success;
    }

    /// <summary>0 (no event) for every id, as no voice is active.</summary>
    public static uint GetEventIDFromPlayingID(uint playingId) => 0;

    /// <summary>The id Wwise gives a name: FNV-1 32-bit hash of the lower-case name.</summary>
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name.ToLowerInvariant())
        {
            hash *= 16777619;
            hash ^= (byte)c;
        }
        return hash;
    }

    public static AKRESULT SetListeners(GameObject emitter, ulong[] listenerIds, uint listenerCount) => AKRESULT.AK_Success;

    public static AKRESULT SetScalingFactor(GameObject gameObject, float scalingFactor) => AKRESULT.AK_Success;

    public static AKRESULT SetGameObjectAuxSendValues(GameObject gameObject, AkAuxSendArray auxSends, uint auxSendCount) => AKRESULT.AK_Success;

    public static AKRESULT SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float controlValue) => AKRESULT.AK_Success;
}

/// <summary>A list of auxiliary sends (kept empty here).</summary>
public partial class AkAuxSendArray : IDisposable
{
    public void Dispose()
    {
    }
}

/// <summary>Sound banks: loading and unloading succeed; no bank data exists.</summary>
public static partial class AkBankManager
{
    public static void LoadBank(string name, bool decodeBank, bool saveDecodedBank)
    {
    }

    public static void UnloadBank(string name)
    {
    }
}

/// <summary>A Wwise emitter on an object.</summary>
public partial class AkGameObj : MonoBehaviour
{
    public bool isEnvironmentAware = true;
    public float ScalingFactor = 1f;
}

/// <summary>A Wwise listener; enabled listeners are the default listeners.</summary>
public partial class AkAudioListener : MonoBehaviour
{
    public partial class BaseListenerList
    {
        public List<AkAudioListener> ListenerList { get; } = new List<AkAudioListener>();

        public ulong[] GetListenerIds()
        {
            var ids = new ulong[ListenerList.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = ListenerList[i].GetAkGameObjectID();
            return ids;
        }
    }

    public static BaseListenerList DefaultListeners { get; } = new BaseListenerList();

    static ulong nextId;
    readonly ulong id = ++nextId;

    public ulong GetAkGameObjectID() => id;

    void OnEnable() => DefaultListeners.ListenerList.Add(this);

    void OnDisable() => DefaultListeners.ListenerList.Remove(this);
}

namespace AK.Wwise { internal static class NamespaceShell { } }
