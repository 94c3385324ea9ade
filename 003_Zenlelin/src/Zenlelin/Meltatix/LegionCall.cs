/*
 * Skill state that aims briefly, plays a cast sound and, on the server only, asks the body's
 * LegionRoster to summon. The authority returns to the main state once the attack-speed-scaled
 * duration has elapsed.
 */
using EntityStates;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix;

public sealed class LegionCall : BaseSkillState
{
    private float duration;
    /// <summary>
    /// Reads 0 while duration is unset or zero, so it never divides by zero.
    /// </summary>
    public float NormalizedAge => duration <= 0f ? 0f : Mathf.Clamp01(fixedAge / duration);

    public override void OnEnter()
    {
        base.OnEnter();
        // Base 0.6 s divided by attack speed, floored at 0.1: a speed of 2 gives 0.3 s, and a
        // speed of 0.05 gives 6 s.
        duration = 0.6f / Mathf.Max(0.1f, attackSpeedStat);
        StartAimMode(duration, false);
        FeedbackAudio.Play(gameObject, "Play_lunar_golem_attack2_shieldActivate", 0.35f, "cast");
        if (NetworkServer.active)
        {
            LegionRoster roster = GetComponent<LegionRoster>();
            if (roster) roster.Summon();
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
