/*
 * Plays one looping Wwise event from a child emitter and keeps it routed to, and faded for, the
 * nearby world listeners. Initialize must run first to create the emitter. After that, Update
 * reruns the routing at most every half second of unscaled time while a network client is active
 * and this object's scene is the active one. Any native error, an exception or a fifth world
 * listener calls Fail, which stops the loop and ends all further updates for good. The loop is
 * stopped when no listener is in range, and on disable and destroy; it is posted again the next
 * time a listener comes back in range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall {
  // Point-source host for the laboratory only. It owns one Wwise game object at
  // the given point and routes its output to at most the four currently enabled
  // world listeners, fading each listener's gain between 8 m and the 30 m radius.
  internal sealed class OathfallCrystalAmbience : MonoBehaviour {
    const string StartEvent = "Play_env_dampCave_crystalLight_loop";
    const string StopEvent = "Stop_env_dampCave_crystalLight_loop";
    const float Gain = 0.120f, Radius = 30f;
    /// <summary>
    /// Holds the instance that most recently called Initialize. OnDestroy clears it only when it
    /// still points at that instance.
    /// </summary>
    static OathfallCrystalAmbience current;
    GameObject emitter; uint playingId; float nextUpdate;
    bool initialized, failed;
    readonly ulong[] listenerIds = new ulong[4];
    readonly AkAudioListener[] listeners = new AkAudioListener[4];
    AkAuxSendArray emptyAuxSends;
    internal static OathfallCrystalAmbience Current { get { return current; } }
    internal bool HasEmitter { get { return (bool)emitter; } }
    internal uint PlayingId { get { return playingId; } }
    internal bool Failed { get { return failed; } }
    internal int ListenerCount { get; private set; }
    internal int ExcludedListenerCount { get; private set; }
    /// <summary>
    /// Reads only the first ListenerCount slots, because later slots can still hold ids from an
    /// earlier update.
    /// </summary>
    internal bool IsListenerRouted(ulong id) {
      for (int i = 0; i < ListenerCount; i++) if (listenerIds[i] == id) return true;
      return false;
    }
    internal float CappedGain { get; private set; }
    internal float NearestListener { get; private set; } = float.PositiveInfinity;
    internal Vector3 EmissionPosition {
      get { return emitter ? emitter.transform.position : Vector3.zero; }
    }
    internal void Initialize(Vector3 point) {
      if (initialized) return;
      initialized = true; current = this;
      emitter = new GameObject("OathfallOwnedLocalCrystalAudio");
      // The object is kept inactive while the AkGameObj is added and configured, so the
      // component's Awake runs only after these settings are in place.
      emitter.SetActive(false);
      emitter.transform.SetParent(transform, false);
      emitter.transform.position = point;
      AkGameObj game = emitter.AddComponent<AkGameObj>();
      game.isEnvironmentAware = false;
      game.ScalingFactor = 0.2f;
      emitter.SetActive(true);
      Debug.Log("OATHFALL ambience ownedPoints=1 position=" + point +
                " gainCap=.12 attenuationScale=.2 radiusMeters=30 dedicated=False reducedEffectsIndependent=True");
    }
    void Update() {
      try { UpdateAudio(); }
      catch (Exception e) { Fail("native setup exception " + e.GetType().Name + ": " + e.Message); }
    }
    void UpdateAudio() {
      if (!initialized || failed || !emitter) return;
      if (!NetworkClient.active ||
          SceneManager.GetActiveScene() != gameObject.scene) { Stop(); return; }
      if (Time.unscaledTime < nextUpdate) return;
      // The next slot is scheduled before checking the sound engine, so an engine that is not yet
      // initialised is checked again half a second later.
      nextUpdate = Time.unscaledTime + 0.5f;
      if (!AkSoundEngine.IsInitialized()) return;
      List<AkAudioListener> all = AkAudioListener.DefaultListeners.ListenerList;
      int count = 0; ExcludedListenerCount = 0;
      foreach (AkAudioListener listener in all) {
        if (!listener || !listener.isActiveAndEnabled) continue;
        if (!OathfallAudio.IsWorldListener(listener)) { ExcludedListenerCount++; continue; }
        // Exceeding four world listeners disables the ambience permanently rather than routing to
        // only some of them.
        if (count == listeners.Length) { Fail("more than four active audio listeners"); return; }
        listeners[count] = listener;
        listenerIds[count] = listener.GetAkGameObjectID();
        count++;
      }
      ListenerCount = count;
      CappedGain = 0f;
      if (count == 0) {
        NearestListener = float.PositiveInfinity;
        Stop(); return;
      }
      float nearest = float.PositiveInfinity;
      for (int i = 0; i < count; i++)
        nearest = Mathf.Min(nearest, Vector3.Distance(emitter.transform.position,
          listeners[i].transform.position));
      NearestListener = nearest;
      // Nearest is at least 30, so every listener is beyond the radius and the loop is stopped; it
      // restarts later if a listener comes back into range.
      if (nearest >= Radius) { Stop(); return; }
      if (emptyAuxSends == null) emptyAuxSends = new AkAuxSendArray();
      // Routing is set again on every update, so listener changes take effect without restarting
      // the loop. Only the first count ids are passed.
      if (AkSoundEngine.SetListeners(emitter, listenerIds, (uint)count) != AKRESULT.AK_Success ||
          AkSoundEngine.SetScalingFactor(emitter, 0.2f) != AKRESULT.AK_Success ||
          AkSoundEngine.SetGameObjectAuxSendValues(emitter, emptyAuxSends, 0) != AKRESULT.AK_Success) {
        Fail("native emitter routing/attenuation setup failed");
        return;
      }
      for (int i = 0; i < count; i++) {
        float distance = Vector3.Distance(emitter.transform.position,
          listeners[i].transform.position);
        float normalized = Mathf.InverseLerp(8f, Radius, distance);
        // Full gain of 0.12 up to 8 m, then a smoothstep fade. For example, at 19 m normalized is
        // 0.5 and the gain is 0.06; at 30 m it reaches zero.
        float listenerGain = Gain * (1f - Mathf.SmoothStep(0f, 1f, normalized));
        CappedGain = Mathf.Max(CappedGain, listenerGain);
        if (AkSoundEngine.SetGameObjectOutputBusVolume(emitter,
              listeners[i].gameObject, listenerGain) != AKRESULT.AK_Success) {
          Fail("native per-listener gain setup failed");
          return;
        }
      }
      // The event is posted only after routing and volumes are set. Because playingId stays
      // non-zero while playing, the loop is not posted again on later updates.
      if (playingId == 0) {
        playingId = AkSoundEngine.PostEvent(StartEvent, emitter);
        if (playingId == 0) { Fail("native loop returned invalid playingID"); return; }
        Debug.Log("OATHFALL ambience nativeLoopStarted playingId=" + playingId +
                  " listeners=" + count + " nearest=" + nearest + " gainCap=" + Gain);
      }
    }
    void Fail(string reason) {
      // The flag is set before Stop is called, so an exception thrown inside Stop cannot cause
      // Fail to run again.
      if (failed) return;
      failed = true;
      try { Stop(); }
      catch (Exception e) { reason += "; stop exception " + e.GetType().Name + ": " + e.Message; }
      Debug.LogWarning("OATHFALL ambience disabled: " + reason);
    }
    void Stop() {
      CappedGain = 0f;
      if (playingId == 0) return;
      // playingId is cleared before any native call, so a throwing stop cannot leave it marked as
      // playing.
      uint id = playingId; playingId = 0;
      if (AkSoundEngine.IsInitialized()) {
        if (emitter) AkSoundEngine.PostEvent(StopEvent, emitter);
        // Along with the stop event, the playing id itself is stopped with a 200 ms transition.
        AkSoundEngine.StopPlayingID(id, 200);
      }
      Debug.Log("OATHFALL ambience nativeLoopStopped playingId=" + id);
    }
    void OnDisable() { Stop(); }
    void OnDestroy() {
      // The finally block frees the aux-send array and the emitter, and clears Current, even when
      // stopping throws.
      try { Stop(); }
      finally {
        if (emptyAuxSends != null) { emptyAuxSends.Dispose(); emptyAuxSends = null; }
        if (emitter) Destroy(emitter);
        if (current == this) current = null;
      }
    }
  }
}
