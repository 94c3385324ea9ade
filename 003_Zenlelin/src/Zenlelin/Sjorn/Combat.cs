/*
 * Defines Sjorn's five stat buffs and the server-side damage path that the skill states call into.
 * Build creates the buffs and hooks stat recalculation; Stats then turns each active buff into
 * stat coefficients, and Dispose removes that hook. Drink swaps the active brew. Area collects
 * enemies in a sphere and passes each one to Hit, which deals the damage, measures the health
 * actually lost, raises SjornCombatEvents and forwards the hit to the game's global on-hit
 * handlers.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Sjorn;

/// <summary>
/// Public events raised only by the internal On* methods below. The int is the id the caller
/// passed; Drink passes 3 to 5, which are the brew skill indices.
/// </summary>
public static class SjornCombatEvents {
    public static event System.Action<CharacterBody,HealthComponent,int,float> Hit;
    public static event System.Action<CharacterBody,HealthComponent,int,float> Kill; public static event System.Action<CharacterBody,int> Cast; public static event System.Action<CharacterBody,int> BrewApplied;
    public static event System.Action<CharacterBody,float,int> Landing;
    /// <summary>
    /// Hit fires for every hit that removed health. Kill fires as well only when the killed flag is
    /// set. The damage passed is the health drop measured by Combat.Hit, not the nominal damage.
    /// </summary>
    internal static void OnHit(CharacterBody owner,HealthComponent victim,int id,float damage,bool killed){Hit?.Invoke(owner,victim,id,damage);if(killed)Kill?.Invoke(owner,victim,id,damage);}internal static void OnCast(CharacterBody owner,int id)=>Cast?.Invoke(owner,id);internal static void OnBrewApplied(CharacterBody owner,int id)=>BrewApplied?.Invoke(owner,id);internal static void OnLanding(CharacterBody owner,float height,int hits)=>Landing?.Invoke(owner,height,hits);
}

internal static class Combat {
    internal static BuffDef Brew, Stout, Frenzy, Guard, Reckless;
    internal static void Build() {
        // The icon numbers match skill indices: 3 to 5 are the three brews, and 7 and 8 are the
        // armored and reckless rolls.
        Brew = Buff("Hearthbrew", 3, new(1,.63f,.2f)); Stout = Buff("GraniteStout", 4, new(.65f,.8f,.9f)); Frenzy = Buff("BerserkerDraught", 5, new(.9f,.2f,.12f));
        Guard = Buff("IronboundRoll", 7, new(.7f,.8f,.9f)); Reckless = Buff("AvalancheRoll", 8, new(.9f,.3f,.15f));
        RecalculateStatsAPI.GetStatCoefficients += Stats;
        SjornEffects.Build();
    }
    /// <summary>
    /// Every buff is non-stacking and not a debuff. The name is prefixed and the buff is registered
    /// with ContentAddition before it is returned.
    /// </summary>
    static BuffDef Buff(string name, int icon, Color color) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name="ZenlelinSjorn"+name; b.buffColor=color; b.canStack=false;b.isDebuff=false;b.iconSprite=SkillIcons.Load("skill-"+icon);ContentAddition.AddBuffDef(b); return b; }
    internal static void Dispose() { RecalculateStatsAPI.GetStatCoefficients -= Stats; }
    /// <summary>
    /// The bonuses add together. Drink allows only one brew at a time, but a roll buff can overlap
    /// a brew: Brew plus Guard gives armorAdd 40 + 80 = 120.
    /// </summary>
    static void Stats(CharacterBody body,RecalculateStatsAPI.StatHookEventArgs args) {
        if (body.HasBuff(Brew)){args.moveSpeedMultAdd+=.3f;args.damageMultAdd+=.4f;args.armorAdd+=40;}
        if (body.HasBuff(Stout)) args.armorAdd+=100;
        if (body.HasBuff(Frenzy)){args.attackSpeedMultAdd+=.6f;args.moveSpeedMultAdd+=.2f;args.armorAdd-=20;}
        if (body.HasBuff(Guard)) args.armorAdd+=80;
        if (body.HasBuff(Reckless)) args.armorAdd-=30;
    }
    /// <summary>
    /// Runs only on the server, for a live body, with id 3 to 5. All three brews are cleared first,
    /// so only the new 4-second brew remains. Id 4 heals 12% of max health, which is 24 HP on a 200
    /// HP body.
    /// </summary>
    internal static void Drink(CharacterBody body,int id){if(!NetworkServer.active||!body||!body.healthComponent.alive||id<3||id>5)return;foreach(var b in new[]{Brew,Stout,Frenzy})body.ClearTimedBuffs(b);body.AddTimedBuff(id==4?Stout:id==3?Brew:Frenzy,4);if(id==4)body.healthComponent.Heal(body.maxHealth*.12f,default,false);SjornCombatEvents.OnBrewApplied(body,id);SjornEffects.Emit(2,body.corePosition,Vector3.up,1.2f);}
    /// <summary>
    /// The victim must be alive, have a body with a team, not be neutral, and be on a different
    /// team from the owner.
    /// </summary>
    internal static bool Enemy(CharacterBody owner,HealthComponent victim) => owner && victim && victim.alive && victim.body && victim.body.teamComponent && victim.body.teamComponent.teamIndex != TeamIndex.Neutral && victim.body.teamComponent.teamIndex != owner.teamComponent.teamIndex;
    /// <summary>
    /// Health plus barrier is snapshotted before TakeDamage so the real loss can be measured: a
    /// total of 150 that falls to 80 gives applied 70. A rejected or zero-loss hit returns false,
    /// with no events and no procs. Kill is reported only if the victim was alive before the hit
    /// and dead after it. Slow is applied only to survivors.
    /// </summary>
    internal static bool Hit(CharacterBody owner,HealthComponent victim,int id,float coefficient,float proc,Vector3 point,bool slow=false){if(!NetworkServer.active||!Enemy(owner,victim))return false;float before=victim.combinedHealth+victim.barrier;bool wasAlive=victim.alive;var damage=new DamageInfo{attacker=owner.gameObject,inflictor=owner.gameObject,damage=owner.damage*coefficient,crit=owner.RollCrit(),procCoefficient=proc,position=point,damageType=DamageType.Generic,dotIndex=DotController.DotIndex.None,damageColorIndex=DamageColorIndex.Default};victim.TakeDamage(damage);float applied=Mathf.Max(0,before-victim.combinedHealth-victim.barrier);if(damage.rejected||applied<=0f)return false;SjornCombatEvents.OnHit(owner,victim,id,applied,wasAlive&&!victim.alive);if(slow&&victim.alive)victim.body.AddTimedBuff(RoR2Content.Buffs.Slow50,1);GlobalEventManager.instance.OnHitEnemy(damage,victim.gameObject);GlobalEventManager.instance.OnHitAll(damage,victim.gameObject);return true;}
    /// <summary>
    /// The seen set removes duplicate hurtboxes of one victim within a single call. The previous
    /// set carries across calls, so each enemy is hit once, and it grows only when a hit lands.
    /// With a unit direction, cone 0.5 admits targets within 60 degrees; the default of -1 admits
    /// all. A world linecast skips targets behind terrain. The return value is the number of hits.
    /// </summary>
    internal static int Area(CharacterBody owner,Vector3 center,float radius,int id,float coefficient,float proc,System.Collections.Generic.HashSet<HealthComponent>previous=null,System.Nullable<Vector3> direction=null,float cone=-1,bool slow=false){if(!NetworkServer.active)return 0;int hits=0;var seen=new System.Collections.Generic.HashSet<HealthComponent>();foreach(var h in Physics.OverlapSphere(center,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var hurtBox=h.GetComponent<HurtBox>();var victim=hurtBox?hurtBox.healthComponent:null;if(!Enemy(owner,victim)||!seen.Add(victim)||previous!=null&&previous.Contains(victim))continue;var offset=victim.body.corePosition-center;if(direction.HasValue&&Vector3.Dot(offset.normalized,direction.Value)<cone||Physics.Linecast(center,victim.body.corePosition,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;if(Hit(owner,victim,id,coefficient,proc,victim.body.corePosition,slow)){hits++;previous?.Add(victim);}}return hits;}
    /// <summary>
    /// Uses v = sqrt(2gh), with gravity taken as positive and floored at 1. With g = 30 and h = 10,
    /// the result is sqrt(600) ≈ 24.5.
    /// </summary>
    internal static float LaunchSpeed(CharacterMotor motor,float height){float g=Mathf.Abs((motor.useCustomGravity?motor.CustomGravity:Physics.gravity.y)*motor.gravityMultiplier);return Mathf.Sqrt(2f*Mathf.Max(1f,g)*height);}
}
