/*
 * A read-only dictionary subset, just an indexer and TryGetValue, so other lookups can stand in
 * for a dictionary.
 */
namespace NorviVan {
    internal interface IMinimalDict<TKey, TValue> {
        TValue this[TKey key] { get; }

        bool TryGetValue(TKey key, out TValue value);
    }
}
