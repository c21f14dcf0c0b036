/*
 * Deterministic pseudo-random helpers that advance a caller-owned uint seed by reference, so each
 * caller keeps its own reproducible stream.
 */
using System.Linq;

namespace BrineTix.Core
{
    public static class Randomness
    {
        public static uint Next(ref uint seed)
        {
            // A zero seed would stay zero under the shifts, so it is replaced first.
            if (seed == 0) seed = 0x9E3779B9;
            seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
            return seed;
        }

        public static float Value(ref uint seed) => (Next(ref seed) >> 8) / 16777216f;
        public static int Range(ref uint seed, int max) => (int)(Next(ref seed) % (uint)max);
        public static int Weighted(ref uint seed, int[] weights)
        {
            var pick = Range(ref seed, weights.Sum());
            for (int i = 0; i < weights.Length; i++) { pick -= weights[i]; if (pick < 0) return i; }
            return weights.Length - 1;
        }
    }
}
