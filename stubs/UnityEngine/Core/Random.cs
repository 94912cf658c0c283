// A plain stand-in for Unity's Random, written for this game so it runs as a .NET program.
// A xorshift128 generator whose whole state can be saved and restored.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0, s1, s2, s3;
        }

        static State s_State = Seeded((int)(DateTime.UtcNow.Ticks & 0x7FFFFFFF));

        static State Seeded(int seed)
        {
            // Spread the seed over the four words with a simple multiplicative sequence.
            var st = new State();
            uint x = (uint)seed;
            st.s0 = x;
            st.s1 = x = 1812433253u * (x ^ (x >> 30)) + 1u;
            st.s2 = x = 1812433253u * (x ^ (x >> 30)) + 2u;
            st.s3 = 1812433253u * (x ^ (x >> 30)) + 3u;
            if ((st.s0 | st.s1 | st.s2 | st.s3) == 0) st.s3 = 1;
            return st;
        }

        static uint Next()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1; s_State.s1 = s_State.s2; s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        public static void InitState(int seed) { s_State = Seeded(seed); }
        public static State state { get => s_State; set => s_State = value; }

        // In [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

        // Float range: min and max included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Int range: max excluded (returns min when the range is empty).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive < minInclusive) { int t = minInclusive; minInclusive = maxExclusive + 1; maxExclusive = t + 1; }
            uint span = (uint)(maxExclusive - minInclusive);
            return minInclusive + (int)(Next() % span);
        }
    }
}
