// Stand-in for the game's effects: the effect catalog, EffectManager (spawns a registered effect prefab as an object; nothing
// is drawn), the effect components, the effect budget and the small timed helpers effect prefabs carry.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum EffectIndex
    {
        Invalid = -1
    }

    /// <summary>Where and how big an effect is spawned.</summary>
    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;

        public EffectData Clone()
        {
            return (EffectData)MemberwiseClone();
        }
    }

    /// <summary>A registered effect: its prefab and the budget class from the prefab's VFXAttributes.</summary>
    public partial class EffectDef
    {
        public readonly GameObject prefab;
        public readonly VFXAttributes.VFXPriority vfxPriority;
        public readonly VFXAttributes.VFXIntensity vfxIntensity;
        /// <summary>The game's hook for skipping a spawn; none is set here.</summary>
        public Func<EffectData, bool> cullMethod;

        public EffectIndex index { get; internal set; } = EffectIndex.Invalid;

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
            VFXAttributes attributes = prefab ? prefab.GetComponent<VFXAttributes>() : null;
            if (attributes)
            {
                vfxPriority = attributes.vfxPriority;
                vfxIntensity = attributes.vfxIntensity;
            }
        }
    }

    /// <summary>Indexes the effect prefabs the plug-ins registered, in order; one registered later is added at the end, and a destroyed one drops out.</summary>
    public static partial class EffectCatalog
    {
        static EffectDef[] effectDefs = Array.Empty<EffectDef>();
        static int registered = -1;

        static EffectDef[] defs
        {
            get
            {
                if (registered != HostContent.effectPrefabs.Count || !Array.TrueForAll(effectDefs, def => def.prefab))
                {
                    registered = HostContent.effectPrefabs.Count;
                    var kept = effectDefs.Where(def => def.prefab).ToDictionary(def => def.prefab);
                    effectDefs = HostContent.effectPrefabs.Where(prefab => prefab).Distinct().Select(prefab => kept.TryGetValue(prefab, out EffectDef def) ? def : new EffectDef(prefab)).ToArray();
                    for (int i = 0; i < effectDefs.Length; i++)
                        effectDefs[i].index = (EffectIndex)i;
                }
                return effectDefs;
            }
        }

        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            if (!effectPrefab)
                return EffectIndex.Invalid;
            foreach (EffectDef def in defs)
                if (def.prefab == effectPrefab)
                    return def.index;
            return EffectIndex.Invalid;
        }

        public static EffectDef GetEffectDef(EffectIndex effectIndex)
        {
            EffectDef[] all = defs;
            return effectIndex >= 0 && (int)effectIndex < all.Length ? all[(int)effectIndex] : null;
        }
    }

    /// <summary>
    /// Spawns registered effects as objects at the effect data's place (with the data handed to their EffectComponent).
    /// A transmitted effect goes to every client, which on this one host is the host itself.
    /// </summary>
    public static partial class EffectManager
    {
        static bool DisableAllEffectSpawning;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            if (transmit)
            {
                TransmitEffect(effectIndex, effectData, null);
                return;
            }
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (DisableAllEffectSpawning || def == null || effectData == null)
                return;
            if (!VFXBudget.CanAffordSpawn(def.vfxIntensity, def.vfxPriority))
                return;
            GameObject instance = UnityEngine.Object.Instantiate(def.prefab, effectData.origin, effectData.rotation);
            EffectComponent component = instance.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectIndex = effectIndex;
                component.effectData = effectData.Clone();
                if (component.applyScale)
                    instance.transform.localScale = Vector3.one * effectData.scale;
            }
        }

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            SpawnEffect(EffectCatalog.FindEffectIndexFromPrefab(effectPrefab), effectData, transmit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TransmitEffect(EffectIndex effectIndex, EffectData effectData, NetworkConnection netOrigin)
        {
            SpawnEffect(effectIndex, effectData, false);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        }

        /// <summary>An effect at the named muzzle of the object's model (or at the object when there is none).</summary>
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj)
                return;
            Transform muzzle = null;
            ModelLocator locator = obj.GetComponent<ModelLocator>();
            ChildLocator children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            if (children)
                muzzle = children.FindChild(muzzleName);
            Transform at = muzzle ? muzzle : obj.transform;
            SpawnEffect(effectPrefab, new EffectData { origin = at.position, rotation = at.rotation }, transmit);
        }
    }

    /// <summary>Sits on an effect prefab: holds the data it was spawned with and plays its sound when it starts.</summary>
    public partial class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public EffectData effectData;
        public bool applyScale;
        public string soundName;

        void Start()
        {
            Util.PlaySound(soundName, gameObject);
        }
    }

    /// <summary>How heavy and how important an effect is, for the effect budget.</summary>
    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority
        {
            Low,
            Medium,
            Always
        }

        public enum VFXIntensity
        {
            Low,
            Medium,
            High
        }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    /// <summary>
    /// A budget of effect weight that refills over time: a low-intensity effect costs 1, medium 4, high 9, out of 50 that
    /// refill at 50 a second. An effect of priority Always is always afforded.
    /// </summary>
    public static partial class VFXBudget
    {
        const float Capacity = 50f;
        const float RefillPerSecond = 50f;

        static float available = Capacity;
        static float lastRefill;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanAffordSpawn(VFXAttributes.VFXIntensity vfxIntensity, VFXAttributes.VFXPriority vfxPriority)
        {
            float now = Time.unscaledTime;
            available = Mathf.Min(Capacity, available + Mathf.Max(0f, now - lastRefill) * RefillPerSecond);
            lastRefill = now;
            float cost = vfxIntensity == VFXAttributes.VFXIntensity.High ? 9f : vfxIntensity == VFXAttributes.VFXIntensity.Medium ? 4f : 1f;
            if (vfxPriority == VFXAttributes.VFXPriority.Always)
                return true;
            if (available < cost)
                return false;
            available -= cost;
            return true;
        }
    }

    /// <summary>Marks an effect that the game's effect pool would recycle; nothing is pooled here.</summary>
    public partial class EffectManagerHelper : MonoBehaviour
    {
    }

    /// <summary>Destroys its object once it has lived for duration seconds.</summary>
    public partial class DestroyOnTimer : MonoBehaviour
    {
        public float duration;

        [NonSerialized]
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration)
                Destroy(gameObject);
        }
    }

    /// <summary>A camera shake (nothing is drawn, so no camera moves); it keeps its settings.</summary>
    public partial class ShakeEmitter : MonoBehaviour
    {
        public bool shakeOnStart;
        public float duration;
        public float radius;
        public bool amplitudeTimeDecay;
        public Wave wave;
    }

    [Serializable]
    public partial struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    /// <summary>Pushes rigidbodies around it in the game; nothing here is simulated, so it does nothing.</summary>
    public partial class RadialForce : MonoBehaviour
    {
    }
}
