/*
 * Drives the retargeted animation clip for the hero model each frame. Skill states call the Begin
 * methods to record an action kind, a start time and a duration. LateUpdate turns that record, the
 * body's death state or sampled locomotion into a clip name and phase for
 * LegacyRetargetBinding.Play. Display copies skip all of that and loop the selection clip on
 * unscaled time. Action kinds are 0 sword, 1 orb, 2 blink, 3 singularity, and light skills at
 * their kind plus 4; EndAction must get the same number to clear an action early.
 */
using System.Linq;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;

namespace Zenlelin.Habeas;

/// <summary>
/// Unity runs this component's LateUpdate after scripts with a lower execution order, so the pose
/// chosen here is applied late in the frame.
/// </summary>
[DefaultExecutionOrder(9000)]
internal sealed class HabeasPose : MonoBehaviour
{
    private const string Hero = "habeas";
    private readonly LegacyDonorLocomotion locomotion = new();
    private CharacterBody body;
    private WingedGlide glide;
    private LegacyRetargetBinding binding;
    /// <summary>
    /// Starts far in the past so ActionKind reports no action before the first Begin call.
    /// </summary>
    private float castAt = -100;
    private float castDuration;
    private float deathAt = -1;
    private float displayStartedAt;
    private int action = -1;
    private int swingIndex;
    public bool IsDisplay;
    internal bool Casting => ActionKind is 1 or 3;
    /// <summary>
    /// An action stays reported for 0.12 seconds past its duration: one begun at 10 with duration
    /// 0.5 reads as active until 10.62, and as -1 afterwards.
    /// </summary>
    internal int ActionKind => Time.time - castAt < castDuration + .12f ? action : -1;
    /// <summary>
    /// Runs from 0 to 1 over the cast and stays at 1 afterwards.
    /// </summary>
    internal float ActionProgress => Mathf.Clamp01((Time.time - castAt) / Mathf.Max(.01f, castDuration));
    public Transform[] Joints;
    internal string ActiveRetargetClip { get; private set; }
    internal float RetargetPhase { get; private set; }
    internal bool RetargetActive { get; private set; }
    internal float RetargetBlend => binding ? binding.Blend : 0;

    internal static void Attach(GameObject root, bool display)
    {
        var pose = root.AddComponent<HabeasPose>();
        pose.IsDisplay = display;
        var all = root.GetComponentsInChildren<Transform>(true);
        // Joints are found by exact name among all children, inactive ones included, and the array
        // keeps this name order; First throws if any name is missing.
        pose.Joints = new[] { "chest", "head", "upper_arm.l", "lower_arm.l", "hand.l", "upper_arm.r", "lower_arm.r" }
            .Select(n => all.First(t => t.name == n)).ToArray();
    }
    internal void BeginCast(bool isSpecial, float duration) => Begin(isSpecial ? 3 : 1, duration);
    internal void BeginSword(float duration, int swing) { swingIndex = swing; Begin(0, duration); }
    internal void BeginBlink(float duration) => Begin(2, duration);
    internal void BeginLight(int kind, float duration) => Begin(kind + 4, duration);
    internal void EndAction(int kind) { if (action == kind) { action = -1; castAt = -100; } }
    /// <summary>
    /// Durations under 0.05 are raised to it, so the progress and blend math never works with a
    /// zero length.
    /// </summary>
    private void Begin(int kind, float duration) { action = kind; castDuration = Mathf.Max(.05f, duration); castAt = Time.time; }
    private string SwordClip => swingIndex == 1 ? "sword" : "sword-reverse";
    private void Start()
    {
        binding = GetComponent<LegacyRetargetBinding>();
        if (!IsDisplay) return;
        displayStartedAt = Time.unscaledTime;
        var animator = GetComponent<Animator>();
        animator.SetBool("isGrounded", true);
        animator.SetBool("isMoving", false);
        animator.SetFloat("aimPitchCycle", .5f);
        animator.SetFloat("aimYawCycle", .5f);
        animator.SetFloat("aimWeight", 0);
        // GetLayerIndex returns -1 for a missing layer, so a model without these aim layers is
        // left unchanged.
        foreach (var parameter in new[] { "AimPitch", "AimYaw" }) { var layer = animator.GetLayerIndex(parameter); if (layer >= 0) animator.SetLayerWeight(layer, 0); }
    }
    internal void SampleSwordContact(float progress)
    {
        // Fetched here as well because this can be called before Start has stored the binding.
        if (!binding) binding = GetComponent<LegacyRetargetBinding>();
        binding?.Play(SwordClip, LegacyDonorLocomotion.ActionPhase(Hero, SwordClip, progress, .18f), 0, true);
    }
    private void LateUpdate()
    {
        if (!binding) return;
        if (IsDisplay)
        {
            var display = RetargetLibrary.Load(Hero, "selection");
            // Unscaled time keeps the selection loop running while the game is paused. With a 2
            // second clip and 5 seconds elapsed, Repeat(2.5, 1) gives phase 0.5. A missing clip
            // counts as 1 second, and very short ones count as 0.1.
            float phase = Mathf.Repeat((Time.unscaledTime - displayStartedAt) / Mathf.Max(.1f, display?.Duration ?? 1), 1);
            RetargetActive = binding.Play("selection", phase, 0, false);
            ActiveRetargetClip = "selection"; RetargetPhase = phase;
            return;
        }
        // Body and glide are looked up lazily through the CharacterModel and retried each frame
        // until a body is found.
        if (!body) { var model = GetComponent<CharacterModel>(); body = model ? model.body : null; glide = body ? body.GetComponent<WingedGlide>() : null; }
        var movement = locomotion.Sample(Hero, body, glide && glide.IsGliding, 0, out float cadence);
        int kind = ActionKind;
        float blend = .09f;
        if (body && body.healthComponent && !body.healthComponent.alive)
        {
            // The death time is latched on the first dead frame so the death clip plays forward
            // from there; being alive again resets it to -1.
            if (deathAt < 0) deathAt = Time.time;
            movement = "death"; cadence = LegacyDonorLocomotion.DeathPhase(Hero, Time.time - deathAt);
        }
        else
        {
            deathAt = -1;
            if (kind == 0) movement = SwordClip;
            if (kind == 1) movement = "orb"; if (kind == 2) movement = "blink"; if (kind == 3) movement = "singularity";
            if (kind == 5) movement = "light-spear"; if (kind == 6) movement = "light-sanctuary"; if (kind == 7) movement = "light-verdict";
            if (kind >= 0)
            {
                // Blink passes -1 where the other actions pass 0.18.
                cadence = LegacyDonorLocomotion.ActionPhase(Hero, movement, ActionProgress, kind == 2 ? -1 : .18f);
                // Actions blend faster than locomotion's 0.09: a 0.3 second cast gives min(0.045,
                // 0.03) = 0.03.
                blend = Mathf.Min(.045f, castDuration * .1f);  
            }
        }
        RetargetActive = binding.Play(movement, cadence, blend, false);
        ActiveRetargetClip = movement; RetargetPhase = cadence;
    }
    /// <summary>
    /// Clearing the action keeps a re-enabled model from resuming a stale cast.
    /// </summary>
    private void OnDisable() { castAt = -100; action = -1; RetargetActive = false; }
}
