/*
 * A fixed IRandomGenerator: every chance check succeeds, Float returns 1, and Range returns its
 * lower bound, so every result is known in advance.
 */
namespace NorviVan
{
    public class PreviewRandom : IRandomGenerator
    {
        public bool ChancePercent(int percent)
        {
            return true;
        }

        public float Float()
        {
            return 1f;
        }

        public int Range(int minValue, int maxValue)
        {
            return minValue;
        }
    }
}
