// Stand-in for Unity's Random.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        /// <summary>
        /// Where minInclusive exceeds maxExclusive, System.Random throws here, while Unity swaps
        /// the two.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }
}
