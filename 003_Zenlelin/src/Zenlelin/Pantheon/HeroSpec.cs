/*
 * Holds the plain data for a hero and its skills: identity, display text, base stats and the
 * tuning for each skill.
 */
using System;

namespace Zenlelin.Pantheon;

public sealed class HeroSpec
{
    public HeroId Id;
    public string Key, Name, Subtitle, Description, PassiveName, PassiveDescription;
    public float HP, Armor, MoveSpeed;
    public SkillSpec[] Skills;
}

public sealed class SkillSpec
{
    public int Id;
    public int Slot;
    public int Variant;
    public string Key, Name, Description, IconKey, UnlockName, UnlockDescription;
    public float Cooldown;
    public float Damage;
    public bool Follow, Seek;
    public ActionMode Mode;
    public Element Element;
    public Type StateType;
    /// <summary>
    /// Initialized fields act as defaults for any skill that does not set them.
    /// </summary>
    public float Proc = 1, Range = 30, Radius = 4, Duration = .6f, Interval = .5f, Speed = 35;
    public int Count = 1;
}
