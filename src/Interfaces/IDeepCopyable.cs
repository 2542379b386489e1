/*
 * Adds a typed DeepCopy on top of ICloneable's untyped Clone.
 */
using System;

namespace NorviVan {
    public interface IDeepCopyable<T> : ICloneable {
        T DeepCopy();
    }
}
