/*
 * Pins this object's world position to point in each LateUpdate, which runs late in the frame
 * order. On disable it restores the local position and rotation saved by Capture, but only if
 * Capture ran since the last restore.
 */
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    [DefaultExecutionOrder(32000)]
    internal sealed class OathfallAudioListenerDiagnostic : MonoBehaviour
    {
        internal Vector3 point;
        private Vector3 localPosition;
        private Quaternion localRotation;
        private bool captured;
        internal void Capture()
        {
            localPosition = transform.localPosition;
            localRotation = transform.localRotation;
            captured = true;
        }
        private void LateUpdate() // DefaultExecutionOrder(32000): after view/camera updates
        {
            transform.position = point;
        }
        private void OnDisable()
        {
            // Without a prior Capture, disabling leaves the object at the last pinned position.
            if (captured)
            {
                transform.localPosition = localPosition;
                transform.localRotation = localRotation;
                captured = false;
            }
        }
    }
}
