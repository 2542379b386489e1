/*
 * Any object that exposes a string ID.
 */
using UnityEngine;

namespace NorviVan {
    public interface IObjectWithId {
        string ID { get; }
    }
}
