/*
 * Random source abstraction for integer ranges, percent chances and floats, so the generator can
 * be swapped.
 */
namespace NorviVan {
    public interface IRandomGenerator {
        int Range(int minValue, int maxValue);
        bool ChancePercent(int percent);

        float Float();
    }
}
