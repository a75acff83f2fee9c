// Stand-in for UnityEngine.Random (Unity is not here): a System.Random inside; int Range is max-exclusive,
// float Range and value are inclusive, as in Unity.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive > maxExclusive) return maxExclusive + 1 + rng.Next(minInclusive - maxExclusive);
            return rng.Next(minInclusive, maxExclusive);
        }
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }
        public static float value { get { return (float)(rng.Next(0, 16777217) / 16777216.0); } }
    }
}
