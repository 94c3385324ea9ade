/*
 * Logs throttled motion snapshots of character bodies when the process starts with a probe flag,
 * and supplies a teleport handler that counts large jumps. Record returns at once unless the flag
 * is set. It allows one line per body instance every 0.25 s of unscaled time and gathers motor,
 * glide, sprint, input and model-motion state into a single Debug.Log line. The probe ignores
 * moves shorter than 5 units and otherwise derives where the feet should land from the new root
 * position.
 */
using RoR2; using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using UnityEngine; using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    internal static class ValidationMin2NetworkMotion
    {
        /// <summary>
        /// Read once at type initialization, so the flag is fixed for the life of the process.
        /// </summary>
        private static readonly bool enabled = Environment.GetCommandLineArgs().Contains("--pantheon-network-motion-probe");
        /// <summary>
        /// Keyed by Unity instance ID and holding the earliest unscaled time of the next allowed
        /// sample; entries are only added or overwritten.
        /// </summary>
        private static readonly Dictionary<int, float> nextSample = new Dictionary<int, float>();

        internal static void Record(CharacterBody body, ObservedMotion sample, Vector3 selected)
        {
            if (!enabled || !body) return;
            int id = body.GetInstanceID();
            float next;
            // Unscaled time keeps the 0.25 s spacing steady when the game's time scale is slowed
            // or paused.
            if (nextSample.TryGetValue(id, out next) && Time.unscaledTime < next) return;
            nextSample[id] = Time.unscaledTime + 0.25f;
            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            CharacterMotor motor = body.characterMotor;
            WingedGlide glide = body.GetComponent<WingedGlide>();
            ModelLocator locator = body.modelLocator;
            // A model without ModelMotion logs "legacy" for both pose and blend.
            ModelMotion motion = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelMotion>() : null;
            UnityEngine.Debug.Log("[Min2Motion] utc=" + DateTime.UtcNow.ToString("o")
                + " pid=" + Process.GetCurrentProcess().Id
                + " server=" + NetworkServer.active + " client=" + NetworkClient.active
                + " netId=" + (identity ? identity.netId.ToString() : "none")
                + " body=" + body.name + " authority=" + sample.Authority + " reset=" + sample.ResetThisFrame
                + " position=" + body.transform.position.ToString("F3")
                + " motor=" + (motor ? motor.velocity.ToString("F3") : "none")
                + " displacement=" + sample.DisplacementVelocity.ToString("F3")
                + " selected=" + selected.ToString("F3")
                + " grounded=" + (!motor || motor.isGrounded)
                + " glide=" + (glide && glide.IsGliding)
                + " sprint=" + body.isSprinting
                + " moveInput=" + (body.inputBank ? body.inputBank.moveVector.ToString("F3") : "none")
                + " pose=" + (motion ? motion.Locomotion : "legacy")
                + " blend=" + (motion ? motion.MoveBlend.ToString("F3") : "legacy"));
        }
    }

    /// <summary>Proof endpoint for MIN2's native teleport receiver, not a replacement implementation.</summary>
    internal sealed class Min2NativeTeleportProbe : MonoBehaviour, ITeleportHandler
    {
        internal int Received;
        internal Vector3 ExpectedFoot;
        /// <summary>
        /// Offset from root to foot, supplied from outside and subtracted from each accepted
        /// teleport target.
        /// </summary>
        internal Vector3 RootToFoot;
        public void OnTeleport(Vector3 oldPosition, Vector3 newPosition)
        {
            // Moves under 5 units are not counted, so only real teleports bump Received.
            if (Vector3.Distance(oldPosition, newPosition) < 5f) return;
            Received++;
            // For example, RootToFoot (0,1,0) with a teleport to (10,5,0) gives ExpectedFoot
            // (10,4,0).
            ExpectedFoot = newPosition - RootToFoot;
        }
    }
}
