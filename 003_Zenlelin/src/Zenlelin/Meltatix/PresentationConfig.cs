/*
 * Holds the local presentation settings and derives the scale factors that visual code reads. Each
 * derived getter falls back to a fixed default while its entries are still null, so it can be read
 * before Bind runs.
 */
using BepInEx.Configuration;
namespace Zenlelin.Meltatix
{
static class PresentationConfig
{
    internal static ConfigEntry<bool> ReducedMotion,SoldierAudio,SoldierItemDisplays;
    internal static ConfigEntry<float> EffectIntensity,FlashIntensity,HitStop,CameraShake;
    internal static ConfigEntry<SoldierDetailMode> SoldierDetail;
    /// <summary>
    /// Returns 0.2 when reduced motion is on and 1 otherwise, including before binding.
    /// </summary>
    internal static float MotionScale=>ReducedMotion!=null&&ReducedMotion.Value?.2f:1;
    internal static float Effects=>EffectIntensity==null?.7f:EffectIntensity.Value;
    /// <summary>
    /// Reduced motion forces 0. Otherwise this returns the slider value, or 0.35 while the entry is
    /// unbound.
    /// </summary>
    internal static float Flashes=>ReducedMotion==null||!ReducedMotion.Value?(FlashIntensity==null?.35f:FlashIntensity.Value):0;
    internal static void Bind(ConfigFile c)
    {
        ReducedMotion=c.Bind("Presentation","Reduced motion",false,"Reduce idle/cape motion and disable flashes, hitstop and camera shake. Skill timing is unchanged.");
        SoldierAudio=c.Bind("Presentation","Soldier attack audio",true,"Allow repetitive spear-attack sounds from the miniature soldiers.");
        SoldierItemDisplays=c.Bind("Presentation","Soldier item displays",false,"Show cosmetic item models on soldiers. Inventory and item effects are always inherited.");
        SoldierDetail=c.Bind("Presentation","Soldier model detail",SoldierDetailMode.Automatic,"Automatic uses the compact soldier mesh beyond 14m. Full and Low force a local detail level.");
        EffectIntensity=Slider(c,"Effect intensity",.7f,"Local trail, dust and standard-ring intensity. Zero removes decorative effects.");
        // Hit stop and camera shake default to 0, so both stay off unless the player raises them.
        FlashIntensity=Slider(c,"Flash intensity",.35f,"Local shield-impact and riposte flashes. Reduced motion also disables these.");HitStop=Slider(c,"Sword contact hold",0,"Optional local sword-only visual hold on contact, up to40ms. The real blade bones/hitbox, skill timers, damage and movement continue normally.");CameraShake=Slider(c,"Camera shake",0,"Optional small local contact camera impulse. Zero is the default.");
    }
    /// <summary>
    /// Every slider sits in the Presentation section and is limited by BepInEx to the range 0 to 1,
    /// so the derived intensities never go above full strength.
    /// </summary>
    static ConfigEntry<float> Slider(ConfigFile c,string n,float d,string t){return c.Bind("Presentation",n,d,new ConfigDescription(t,new AcceptableValueRange<float>(0,1)));}
}
}
