// Stand-in for the game's damage over time: a controller on the victim keeps each inflicted stack and deals its damage
// (and shows its buff) until the stack runs out.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>What to inflict: which dot, on whom, by whom, for how long and how strong.</summary>
    public partial struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public HurtBox hitHurtBox;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public uint? maxStacksFromAttacker;
    }

    /// <summary>
    /// Keeps the dot stacks on one victim. Bleed, burn and blight tick while they last (a share of the attacker's damage each
    /// interval); fracture deals its damage once, when its stack runs out. Bleed and fracture show one buff stack per dot stack.
    /// </summary>
    public partial class DotController : NetworkBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            Burn,
            Blight,
            Fracture
        }

        /// <summary>How a dot acts: seconds between ticks (0 for a single hit at the end), share of the attacker's damage per tick, its buff.</summary>
        struct DotRule
        {
            public float interval;
            public float damageCoefficient;
            public BuffDef buff;
        }

        sealed class Stack
        {
            public DotIndex dotIndex;
            public GameObject attacker;
            public float damage;
            public float timeLeft;
            public float untilTick;
        }

        [NonSerialized]
        readonly List<Stack> stacks = new List<Stack>();

        static DotRule Rule(DotIndex dotIndex)
        {
            switch (dotIndex)
            {
                case DotIndex.Bleed:
                    return new DotRule { interval = 0.25f, damageCoefficient = 0.2f, buff = RoR2Content.Buffs.Bleeding };
                case DotIndex.Burn:
                    return new DotRule { interval = 0.2f, damageCoefficient = 0.1f };
                case DotIndex.Blight:
                    return new DotRule { interval = 0.33f, damageCoefficient = 0.2f };
                default:
                    return new DotRule { interval = 0f, damageCoefficient = 4f, buff = DLC1Content.Buffs.Fracture };
            }
        }

        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            GameObject target = inflictDotInfo.victimObject;
            if (!target || inflictDotInfo.dotIndex == DotIndex.None)
                return;
            HealthComponent health = target.GetComponent<HealthComponent>();
            if (!health || !health.alive)
                return;
            DotController controller = target.GetComponent<DotController>();
            if (!controller)
                controller = target.AddComponent<DotController>();
            controller.Add(inflictDotInfo);
        }

        void Add(InflictDotInfo info)
        {
            if (info.maxStacksFromAttacker.HasValue)
            {
                int own = stacks.FindAll(s => s.dotIndex == info.dotIndex && s.attacker == info.attackerObject).Count;
                if (own >= info.maxStacksFromAttacker.Value)
                {
                    Stack oldest = stacks.Find(s => s.dotIndex == info.dotIndex && s.attacker == info.attackerObject);
                    if (oldest != null)
                        oldest.timeLeft = Mathf.Max(oldest.timeLeft, info.duration);
                    return;
                }
            }
            DotRule rule = Rule(info.dotIndex);
            CharacterBody attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            float attackerDamage = attackerBody ? attackerBody.damage : 0f;
            stacks.Add(new Stack
            {
                dotIndex = info.dotIndex,
                attacker = info.attackerObject,
                damage = attackerDamage * rule.damageCoefficient * (info.damageMultiplier > 0f ? info.damageMultiplier : 1f),
                timeLeft = info.duration,
                untilTick = rule.interval
            });
            CharacterBody body = GetComponent<CharacterBody>();
            if (body && rule.buff)
                body.AddBuff(rule.buff);
        }

        void FixedUpdate()
        {
            float deltaTime = Time.fixedDeltaTime;
            HealthComponent health = GetComponent<HealthComponent>();
            CharacterBody body = GetComponent<CharacterBody>();
            for (int i = 0; i < stacks.Count; i++)
            {
                Stack stack = stacks[i];
                DotRule rule = Rule(stack.dotIndex);
                stack.timeLeft -= deltaTime;
                if (rule.interval > 0f)
                {
                    stack.untilTick -= deltaTime;
                    while (stack.untilTick <= 0f && stack.timeLeft > -rule.interval)
                    {
                        stack.untilTick += rule.interval;
                        Hurt(health, stack);
                    }
                }
                if (stack.timeLeft > 0f)
                    continue;
                if (rule.interval <= 0f)
                    Hurt(health, stack);
                stacks.RemoveAt(i--);
                if (body && rule.buff)
                    body.RemoveBuff(rule.buff);
            }
        }

        void Hurt(HealthComponent health, Stack stack)
        {
            if (!health || !health.alive || stack.damage <= 0f)
                return;
            health.TakeDamage(new DamageInfo
            {
                attacker = stack.attacker,
                damage = stack.damage,
                position = health.transform.position,
                procCoefficient = 0f,
                damageType = DamageType.DoT,
                dotIndex = stack.dotIndex
            });
        }
    }
}
