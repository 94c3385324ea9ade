/*
 * Drives two wings procedurally. After the animator in each frame, it works out fold and flap
 * angles for a base joint and a tip joint on each side from grounded or airborne state, movement
 * input, sprinting, gliding, a recent landing, a jump and a blink, eases toward them, and writes
 * each joint's rest rotation times a mirrored offset. Display copies instead play a slow sine loop
 * on unscaled time. The body is bound lazily so its onJump event can start the jump flap, and
 * OnDisable unbinds it and restores the rest pose.
 */
using RoR2;
using UnityEngine;

namespace Zenlelin.Habeas
{
    /// <summary>
    /// The high execution order runs this LateUpdate after scripts with lower order values, so its
    /// rotations are applied last.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class WingAnimation : MonoBehaviour
    {
        /// <summary>
        /// Order is left, left tip, right, right tip. LateUpdate does nothing unless there are
        /// exactly four joints, and Rest must line up index for index.
        /// </summary>
        public Transform[] Joints;
        public Quaternion[] Rest;
        public bool IsDisplay;
        CharacterModel model;
        CharacterBody body;
        /// <summary>
        /// The -100 default makes the jump and blink ages large, so those effects stay off until
        /// triggered.
        /// </summary>
        float jumpAt = -100f;
        float blinkAt = -100f;
        float airBlend;
        float motionBlend;
        float fold = 8f;
        float flap;
        float tipFold = 4f;
        float tipFlap;
        float landedAt = -100f;
        bool wasAirborne;
        internal int JumpBursts { get; private set; }
        /// <summary>
        /// True for one second after BeginBlink, the same window LateUpdate uses for the blink
        /// curve.
        /// </summary>
        internal bool Blinking => Time.time - blinkAt < 1f;
        internal void Configure(Transform left, Transform leftTip, Transform right, Transform rightTip)
        {
            Joints = new[] { left, leftTip, right, rightTip };
            Rest = new[]
            {
                left.localRotation, leftTip.localRotation,
                right.localRotation, rightTip.localRotation
            };
        }
        void Awake()
        {
            model = GetComponent<CharacterModel>();
        }
        void OnEnable()
        {
            BindBody();
        }
        void Start()
        {
            BindBody();
        }
        /// <summary>
        /// Binds once, since it returns early when a body is already held, so onJump is subscribed
        /// a single time. It is also called every LateUpdate, so binding happens as soon as a body
        /// is reachable.
        /// </summary>
        void BindBody()
        {
            if (body) return;
            if (!model)
                model = GetComponent<CharacterModel>();
            body = model && model.body ? model.body : GetComponentInParent<CharacterBody>();
            if (body)
                body.onJump += OnJump;
        }
        void OnJump()
        {
            jumpAt = Time.time;
            JumpBursts++;
        }
        internal void BeginBlink()
        {
            blinkAt = Time.time;
            // Snaps to a tucked pose and applies it at once, so the blink curve starts from there
            // and not from the eased pose.
            fold = 28f;
            flap = -6f;
            tipFold = 12f;
            tipFlap = -3f;
            Apply();
        }
        internal void CancelBlink()
        {
            blinkAt = -100f;
        }
        /// <summary>
        /// Smoothstepped interpolation from from to to as t moves from start to end, clamped
        /// outside that range. Example: Ease(0, 0.13, 0.065, 8, 32) gives 20.
        /// </summary>
        static float Ease(float start, float end, float t, float from, float to)
        {
            return Mathf.Lerp(from, to,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, t)));
        }
        /// <summary>
        /// Flap curve over 0.72 seconds: up from 8 to 32 by 0.13, down to -22 by 0.36, back to 8 by
        /// 0.72. A negative age returns 8, which gives the tips their 0.06 second lag.
        /// </summary>
        static float JumpFlap(float age)
        {
            if (age < 0f)
                return 8f;
            if (age < 0.13f)
                return Ease(0f, 0.13f, age, 8f, 32f);
            if (age < 0.36f)
                return Ease(0.13f, 0.36f, age, 32f, -22f);
            return Ease(0.36f, 0.72f, age, -22f, 8f);
        }
        void LateUpdate()
        {
            if (Joints == null || Joints.Length != 4 || Rest == null)
                return;
            if (IsDisplay)
            {
                // Unscaled time keeps the loop moving when the time scale is zero.
                float display = Mathf.Sin(Time.unscaledTime * 1.3962635f);
                fold = 37f + display * 2f;
                flap = -5f + display * 3f;
                tipFold = 16f;
                tipFlap = -2f + display * 1.5f;
                Apply();
                return;
            }
            BindBody();
            float delta = Time.deltaTime;
            float now = Time.time;
            var motor = body ? body.characterMotor : null;
            // Counts as airborne only if the motor is off the ground and the body is alive, or has
            // no health component.
            bool airborne = motor && !motor.isGrounded
                && (!body.healthComponent || body.healthComponent.alive);
            float move = body && body.inputBank
                ? Mathf.Clamp01(body.inputBank.moveVector.magnitude) : 0f;
            // Blends move at 5 and 4 per second, so going fully airborne takes 0.2 seconds.
            airBlend = Mathf.MoveTowards(airBlend, airborne ? 1f : 0f, delta * 5f);
            motionBlend = Mathf.MoveTowards(motionBlend, move, delta * 4f);
            float rollPhase = now * 1.3962635f;
            float chasePhase = now * 3.926991f;
            float groundedFold = 8f + Mathf.Cos(rollPhase) * 3f
                + motionBlend * (body && body.isSprinting ? 19f : 9f);
            float groundedFlap = Mathf.Lerp(
                4f + Mathf.Sin(rollPhase) * 10f,
                3f + Mathf.Sin(chasePhase) * 6f,
                motionBlend);
            float airborneFlap = 8f
                + Mathf.Lerp(Mathf.Sin(now * 2.1f) * 3f, Mathf.Sin(chasePhase) * 6f,
                    motionBlend);
            // Fully airborne, fold goes to -6 whatever the ground pose was.
            float targetFold = Mathf.Lerp(groundedFold, -6f, airBlend);
            float targetFlap = Mathf.Lerp(groundedFlap, airborneFlap, airBlend);
            float targetTipFold = targetFold * 0.45f;
            float targetTipFlap = Mathf.Lerp(
                Mathf.Lerp(2f + Mathf.Sin(rollPhase - 0.22f) * 5.5f,
                    1.5f + Mathf.Sin(chasePhase - 0.25f) * 3.5f, motionBlend),
                targetFlap * 0.45f, airBlend);
            if (Validation.LegacyPoseAudit)
            {
                targetFold = Mathf.Lerp(8f + motionBlend
                    * (body && body.isSprinting ? 19f : 9f), -6f, airBlend);
                targetFlap = Mathf.Lerp(Mathf.Sin(now * 1.65f) * 2.2f,
                    8f + Mathf.Sin(now * 2.1f) * 3f, airBlend);
                targetTipFold = targetFold * 0.45f;
                targetTipFlap = targetFlap * 0.45f;
            }
            var glide = body
                ? body.GetComponent<Pantheon.WingedGlide>() : null;
            // A glide overrides everything above, but the landing settle, jump and blink below
            // still apply on top of or in place of it.
            if (glide && glide.IsGliding)
            {
                targetFold = -8f;
                targetFlap = 8f + Mathf.Sin(now * 1.65f) * 6f;
                targetTipFold = -3.6f;
                targetTipFlap = 3.6f + Mathf.Sin(now * 1.65f - 0.25f) * 3f;
            }
            if (!airborne && wasAirborne)
                landedAt = now;
            wasAirborne = airborne;
            // Settle decays linearly over 0.34 seconds after touchdown. Example: 0.17 seconds
            // after landing it is 0.5, adding 1.5 to fold and taking 1.5 from flap.
            float settle = Mathf.Clamp01(1f - (now - landedAt) / 0.34f);
            targetFold += settle * 3f;
            targetFlap -= settle * 3f;
            targetTipFold += settle * 1.5f;
            float jumpAge = now - jumpAt;
            // The jump fully replaces the targets for 0.72 seconds, including glide and settle.
            if (jumpAge < 0.72f)
            {
                targetFold = -8f;
                targetFlap = JumpFlap(jumpAge);
                targetTipFold = -4f;
                targetTipFlap = JumpFlap(jumpAge - 0.06f) * 0.55f;
            }
            float blinkAge = now - blinkAt;
            // Blink sweeps fold from 28 to -10 between 0.08 and 0.35 seconds, flap from -6 up to
            // 24 and down to -8, then from 0.55 to 1 second blends back to the normal targets. It
            // runs after the jump, so it overrides it.
            if (blinkAge < 1f)
            {
                float settleBlink = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(0.55f, 1f, blinkAge));
                float foldTarget = Ease(0.08f, 0.35f, blinkAge, 28f, -10f);
                float flapTarget = blinkAge < 0.36f
                    ? Ease(0.08f, 0.36f, blinkAge, -6f, 24f)
                    : Ease(0.36f, 0.6f, blinkAge, 24f, -8f);
                targetFold = Mathf.Lerp(foldTarget, targetFold, settleBlink);
                targetFlap = Mathf.Lerp(flapTarget, targetFlap, settleBlink);
                targetTipFold = Mathf.Lerp(foldTarget * 0.48f, targetTipFold,
                    settleBlink);
                targetTipFlap = Mathf.Lerp(flapTarget * 0.5f, targetTipFlap,
                    settleBlink);
            }
            // Smoothing that does not depend on frame rate. Example: at a 1/60 second frame, blend
            // is about 0.31 of the remaining gap.
            float blend = 1f - Mathf.Exp(-22f * delta);
            fold = Mathf.Lerp(fold, targetFold, blend);
            flap = Mathf.Lerp(flap, targetFlap, blend);
            tipFold = Mathf.Lerp(tipFold, targetTipFold, blend);
            tipFlap = Mathf.Lerp(tipFlap, targetTipFlap, blend);
            Apply();
        }
        /// <summary>
        /// Side 0 negates both angles so the two wings mirror each other. Missing joints are
        /// skipped.
        /// </summary>
        void Apply()
        {
            if (Joints == null || Rest == null) return;
            for (int side = 0; side < 2; side++)
            {
                int index = side * 2;
                float outward = side == 0 ? -1f : 1f;
                if (Joints[index])
                {
                    Joints[index].localRotation = Rest[index]
                        * Quaternion.Euler(0f, outward * fold, outward * flap);
                }
                if (Joints[index + 1])
                {
                    Joints[index + 1].localRotation = Rest[index + 1]
                        * Quaternion.Euler(0f, outward * tipFold,
                            outward * tipFlap);
                }
            }
        }
        /// <summary>
        /// Unhooks the jump event and resets timers, blends and angles. Joints go back to their
        /// rest rotations so a disabled component does not leave wings frozen mid-pose.
        /// </summary>
        void OnDisable()
        {
            if (body)
                body.onJump -= OnJump;
            body = null;
            jumpAt = blinkAt = -100f;
            airBlend = motionBlend = 0f;
            fold = 8f;
            flap = 0f;
            tipFold = 4f;
            tipFlap = 0f;
            if (Joints != null && Rest != null)
            {
                for (int i = 0; i < Joints.Length; i++)
                {
                    if (Joints[i])
                        Joints[i].localRotation = Rest[i];
                }
            }
        }
    }
}
