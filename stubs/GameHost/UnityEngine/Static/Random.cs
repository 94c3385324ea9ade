// Stand-in for UnityEngine's Random: one seeded pseudo-random generator (xorshift128) shared by its callers.
namespace UnityEngine
{
    public static partial class Random
    {
        static uint s0 = 0x2545F491u, s1 = 0x9E3779B9u, s2 = 0x6C078965u, s3 = 0x1B873593u;

        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // A float between min and max, both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = (float)(Next() / (double)uint.MaxValue);
            return minInclusive + (maxInclusive - minInclusive) * t;
        }
    }
}
