// Stand-in for the game's Util helpers and LayerIndex (its physics layers, numbered here by the stand-in).
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Util
    {
        /// <summary>One host is both server and client here, so it has authority over every live object.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            return gameObject;
        }

        /// <summary>Every connection belongs to the one local host here.</summary>
        public static bool ConnectionIsLocal(NetworkConnection conn)
        {
            return conn != null;
        }

        /// <summary>A look rotation that tolerates a zero direction (it gives the identity rotation).</summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards)
        {
            return forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward, upwards);
        }

        static readonly System.Random random = new System.Random();

        /// <summary>A random number from min to max.</summary>
        internal static float RandomRange(float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }

        /// <summary>Rolls a chance given in percent (0 to 100).</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f)
                return false;
            return percentChance >= 100f || RandomRange(0f, 100f) < percentChance;
        }

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            return string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        }

        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat)
        {
            return PlaySound(soundString, gameObject);
        }

        public static float Remap(float value, float inMin, float inMax, float outMin, float outMax)
        {
            return outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
        }

        public static Vector2 Vector3XZToVector2XY(Vector3 vector)
        {
            return new Vector2(vector.x, vector.z);
        }

        /// <summary>The body's name in the loaded language, else its name token, else the object's name.</summary>
        public static string GetBestBodyName(GameObject bodyObject)
        {
            if (!bodyObject)
                return "???";
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (!body || string.IsNullOrEmpty(body.baseNameToken))
                return bodyObject.name;
            return HostContent.languageTokens.TryGetValue(body.baseNameToken, out string text) ? text : body.baseNameToken;
        }
    }

    /// <summary>A physics layer: its number and the mask of that one layer.</summary>
    public partial struct LayerIndex
    {
        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex world = new LayerIndex(8);
        public static readonly LayerIndex entityPrecise = new LayerIndex(9);
        public static readonly LayerIndex projectile = new LayerIndex(10);
        public static readonly LayerIndex projectileWorldOnly = new LayerIndex(11);
        public static readonly LayerIndex projectilePierce = new LayerIndex(12);
        public static readonly LayerIndex fakeActor = new LayerIndex(13);
        public static readonly LayerIndex pickups = new LayerIndex(14);
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex(15);

        public readonly int intVal;

        LayerIndex(int intVal)
        {
            this.intVal = intVal;
        }

        public LayerMask mask => (LayerMask)(1 << intVal);

        /// <summary>Bodies of every team stand on the fake-actor layer when they need one.</summary>
        public static LayerIndex GetAppropriateFakeLayerForTeam(TeamIndex teamIndex)
        {
            return fakeActor;
        }

        public static partial class CommonMasks
        {
            public static readonly LayerMask characterBodiesOrDefault = (LayerMask)(defaultLayer.mask.value | fakeActor.mask.value);
        }
    }
}
