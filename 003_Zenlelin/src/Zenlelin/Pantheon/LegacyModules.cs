/*
 * Registers up to four separately built survivors behind per-survivor config switches and stores
 * their bodies and survivor definitions by lowercase name. Also provides a per-frame clock that
 * smooths movement state into blend values. Configure must run before Build, because Build reads
 * every switch by key.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon
{
    internal static class LegacyModules
    {
        /// <summary>
        /// Keys are the lowercased names, such as habeas. Bodies and Survivors hold only the
        /// enabled entries.
        /// </summary>
        internal static readonly Dictionary<string, bool> Enabled = new Dictionary<string, bool>();
        internal static readonly Dictionary<string, GameObject> Bodies = new Dictionary<string, GameObject>();
        internal static readonly Dictionary<string, SurvivorDef> Survivors = new Dictionary<string, SurvivorDef>();

        internal static void Configure(ConfigFile config)
        {
            string[] names = { "Habeas", "Meltatix", "Asterius", "Sjorn" };
            foreach (string name in names)
            {
                // Bind defaults to true. Only the value read at this call is stored in Enabled.
                Enabled[name.ToLowerInvariant()] = config.Bind("Survivors", "Enable " + name, true,
                    "Include this survivor in Pantheon. Restart required; multiplayer peers must match.").Value;
            }
        }

        internal static void Build(GameObject host, ManualLogSource log)
        {
            // This indexing throws KeyNotFoundException if Configure has not run. A second call to
            // Build would throw on the duplicate Add.
            if (Enabled["habeas"])
            {
                // Each body and survivor definition is read only after that plugin's Initialize
                // call.
                host.AddComponent<Zenlelin.Habeas.Plugin>().Initialize(log);
                Bodies.Add("habeas", Zenlelin.Habeas.Content.Body);
                Survivors.Add("habeas", Zenlelin.Habeas.Content.Survivor);
            }
            if (Enabled["meltatix"])
            {
                host.AddComponent<Zenlelin.Meltatix.Plugin>().Initialize(log);
                Bodies.Add("meltatix", Zenlelin.Meltatix.Content.Body);
                Survivors.Add("meltatix", Zenlelin.Meltatix.Content.Survivor);
            }
            if (Enabled["asterius"])
            {
                host.AddComponent<Zenlelin.Asterius.Plugin>().Initialize(log);
                Bodies.Add("asterius", Zenlelin.Asterius.Content.Body);
                Survivors.Add("asterius", Zenlelin.Asterius.Content.Survivor);
            }
            if (Enabled["sjorn"])
            {
                host.AddComponent<Zenlelin.Sjorn.Plugin>().Initialize(log);
                Bodies.Add("sjorn", Zenlelin.Sjorn.Content.Body);
                Survivors.Add("sjorn", Zenlelin.Sjorn.Content.Survivor);
            }

            // Only these two bodies get LegacyNativeActionPresentation, and only when they are
            // enabled.
            string[] authoredPrimaries = { "meltatix", "asterius" };
            foreach (string name in authoredPrimaries)
            {
                if (Bodies.ContainsKey(name))
                {
                    Bodies[name].AddComponent<LegacyNativeActionPresentation>();
                }
            }
        }
    }

    /// <summary>
    /// Holds smoothed 0-to-1 animation weights. Call Tick once per frame, because its rates are
    /// scaled by Time.deltaTime.
    /// </summary>
    internal sealed class LegacyMotionClock
    {
        /// <summary>
        /// Starts far in the past so that Land stays 0 until a real landing.
        /// </summary>
        private float landedAt = -100f;
        internal float Move, Sprint, Rise, Fall, Land, Hover, Stride;

        internal void Tick(CharacterBody body)
        {
            float delta = Time.deltaTime;
            var motor = body ? body.characterMotor : null;
            bool grounded = !motor || motor.isGrounded;
            // The first tick copies the grounded state so that spawning on the ground does not
            // count as a landing.
            if (!initialized)
            {
                _grounded = grounded;
                initialized = true;
            }
            Vector3 velocity = motor ? motor.velocity : Vector3.zero;
            float speed = Vector3.ProjectOnPlane(velocity, Vector3.up).magnitude;
            // The target is the larger of input strength and horizontal speed divided by move
            // speed, clamped to 0–1. For example, 3.5 m/s at move speed 7 gives 0.5.
            float target = Mathf.Clamp01(Mathf.Max(body && body.inputBank ? body.inputBank.moveVector.magnitude : 0,
                speed / Mathf.Max(1, body ? body.moveSpeed : 1)));
            if (grounded && !_grounded) landedAt = Time.time;
            Move = Mathf.MoveTowards(Move, target, delta * 6f);
            Sprint = Mathf.MoveTowards(Sprint, body && body.isSprinting ? Move : 0, delta * 5f);
            Rise = Mathf.MoveTowards(Rise, !grounded && velocity.y > .2f ? 1 : 0, delta * 6f);
            Fall = Mathf.MoveTowards(Fall, !grounded && velocity.y < -.2f ? 1 : 0, delta * 5f);
            var glide = body ? body.GetComponent<WingedGlide>() : null;
            Hover = Mathf.MoveTowards(Hover, glide && glide.IsGliding ? 1 : 0, delta * 4f);
            // Land decays quadratically over 0.32s: 0.16s after touchdown it is 0.25.
            Land = grounded ? Mathf.Pow(Mathf.Clamp01(1 - (Time.time - landedAt) / .32f), 2) : 0;
            _grounded = grounded;
            phase += delta * (4.5f + Sprint * 2.2f);
            // Stride swings at 4.5 rad/s, rising to 6.7 at full sprint, and fades out while rising
            // or falling.
            Stride = Mathf.Sin(phase) * Move * (1 - Mathf.Clamp01(Rise + Fall));
        }

        private float phase;
        private bool _grounded, initialized;
    }
}
