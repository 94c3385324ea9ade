/*
 * Static facade over OathfallCrystalAmbience.Current that returns neutral values (false, 0,
 * infinity, zero) when there is no live ambience. It also filters listeners to world cameras and
 * configures pads. ConfigurePads checks for exactly eight pads with volumes and sets their jump
 * sound. On a client with geometry it then attaches one ambience component to the first pad's
 * parent, emitting from a point on a named ridge.
 */
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall {
 internal static class OathfallAudio {
  /// <summary>
  /// The bool cast uses Unity's destroyed-object check before the member is read.
  /// </summary>
  internal static bool OwnedEmitter { get { return (bool)OathfallCrystalAmbience.Current && OathfallCrystalAmbience.Current.HasEmitter; } }
  internal static uint PlayingId { get { return OathfallCrystalAmbience.Current ? OathfallCrystalAmbience.Current.PlayingId : 0; } }
  internal static bool Failed { get { return (bool)OathfallCrystalAmbience.Current && OathfallCrystalAmbience.Current.Failed; } }
  /// <summary>
  /// Infinity makes any nearest-listener range comparison fail when there is no ambience.
  /// </summary>
  internal static float NearestListener { get { return OathfallCrystalAmbience.Current ? OathfallCrystalAmbience.Current.NearestListener : float.PositiveInfinity; } }
  internal static int ListenerCount { get { return OathfallCrystalAmbience.Current ? OathfallCrystalAmbience.Current.ListenerCount : 0; } }
  internal static int ExcludedListenerCount { get { return OathfallCrystalAmbience.Current ? OathfallCrystalAmbience.Current.ExcludedListenerCount : 0; } }
  internal static bool IsListenerRouted(ulong id) { return (bool)OathfallCrystalAmbience.Current && OathfallCrystalAmbience.Current.IsListenerRouted(id); }
  internal static float CappedGain { get { return OathfallCrystalAmbience.Current ? OathfallCrystalAmbience.Current.CappedGain : 0f; } }
  internal static Vector3 EmissionPosition { get { return OathfallCrystalAmbience.Current ? OathfallCrystalAmbience.Current.EmissionPosition : Vector3.zero; } }
  /// <summary>
  /// Accepts only an active listener whose SceneCamera holds a game camera that is its rig's scene
  /// camera and whose rig has a local user viewer.
  /// </summary>
  internal static bool IsWorldListener(AkAudioListener listener) {
   if (!listener || !listener.isActiveAndEnabled) return false;
   RoR2.SceneCamera camera = listener.GetComponent<RoR2.SceneCamera>();
   return (bool)camera && camera.camera && camera.camera.cameraType == CameraType.Game && camera.cameraRigController
    && camera.cameraRigController.sceneCam == camera.camera && camera.cameraRigController.localUserViewer != null;
  }
  internal static void ConfigurePads() {
   OathfallPadInfo[] pads = OathfallJumpPads.Pads;
   // Every pad is validated before any is changed, so a bad layout throws without partial edits.
   if (pads == null || pads.Length != 8) throw new System.InvalidOperationException("Oathfall audio requires eight authored native pads");
   foreach (OathfallPadInfo pad in pads) if (pad == null || !pad.volume) throw new System.InvalidOperationException("Oathfall audio found a missing native pad volume");
   foreach (OathfallPadInfo info in pads) info.volume.jumpSoundString = "Play_env_geyser_launch";
   Debug.Log("OATHFALL audio configuredPads=" + pads.Length + " nativeJumpSound=Play_env_geyser_launch nativeEntryAuthority=True addedListeners=False");
   if (UnityEngine.Networking.NetworkClient.active && OathfallPlugin.Geometry) {
    GameObject belly=pads[0].volume.transform.parent.gameObject;
    // The guard stops repeat calls from adding a second ambience.
    if (!belly.GetComponent<OathfallCrystalAmbience>()) {
     Transform hotSpring=OathfallPlugin.Geometry.transform.Find("west-middle-upper-mineral-ridge");
     // The offset is in the ridge's local space. If the ridge is not found, no ambience is added
     // and nothing is logged.
     if (hotSpring) belly.AddComponent<OathfallCrystalAmbience>().Initialize(hotSpring.TransformPoint(new Vector3(-51.93266f, 59.05318f, 92.15742f)));
    }
   }
  }
 }
}
