using UnityEngine;
using R2API;
using RoR2;

namespace Pantheon
{
    /// <summary>
    /// Helpers of the older Pantheon survivor's prefab setup.
    /// </summary>
    class Utils
    {
        /// <summary>
        /// Makes the object a registered effect: it plays the sound when spawned (none when the
        /// name is empty) and removes itself after the duration.
        /// </summary>
        internal static void RegisterEffect(GameObject effect, float duration, string sound)
        {
            EffectComponent component = effect.GetComponent<EffectComponent>() ?? effect.AddComponent<EffectComponent>();
            component.soundName = sound;

            VFXAttributes attributes = effect.GetComponent<VFXAttributes>() ?? effect.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;

            DestroyOnTimer timer = effect.GetComponent<DestroyOnTimer>() ?? effect.AddComponent<DestroyOnTimer>();
            timer.duration = duration;

            ContentAddition.AddEffect(effect);
        }

        /// <summary>
        /// Adds a child hitbox of the given size and a hitbox group of the same name on the parent.
        /// </summary>
        internal static void CreateHitbox(string name, Transform parent, Vector3 scale)
        {
            GameObject box = new GameObject(name);
            box.transform.SetParent(parent, false);
            box.transform.localScale = scale;

            HitBoxGroup group = parent.gameObject.AddComponent<HitBoxGroup>();
            group.groupName = name;
            group.hitBoxes = new[] { box.AddComponent<HitBox>() };
        }
    }
}
