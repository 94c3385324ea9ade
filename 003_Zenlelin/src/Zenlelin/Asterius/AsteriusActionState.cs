/*
 * Base clock for finite Asterius actions. A subclass calls Begin with a duration. That sets the
 * clock Progress normalizes, holds aim mode 0.2 s longer, and takes a token from any
 * ChainController on the body. OnExit hands the token back.
 */
namespace Zenlelin.Asterius;

using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Common timing handle for finite Asterius actions.</summary>
public abstract class AsteriusActionState : BaseSkillState, IAsteriusActionPose
{
    /// <summary>Single normalized action clock used by chains and body poses.</summary>
    public float Duration { get; protected set; }
    /// <summary>
    /// Progress is 0 until Begin sets a positive duration. For example, fixedAge 0.35 of a 0.7 s
    /// duration gives 0.5, and it stays at 1 after the end.
    /// </summary>
    public float Progress => Duration > 0f ? Mathf.Clamp01(fixedAge / Duration) : 0f;
    public abstract AsteriusActionKind ActionKind { get; }
    public int SwingIndex { get; protected set; }

    protected ChainController chains;
    protected int chainToken;

    protected void Begin(float duration)
    {
        Duration = duration;
        StartAimMode(duration + .2f);
        chains = GetComponent<ChainController>();
        if (chains) chainToken = chains.Begin();
    }
    public override void OnExit()
    {
        if (chains) chains.End(chainToken);
        base.OnExit();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
