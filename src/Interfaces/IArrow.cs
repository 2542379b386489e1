/*
 * A UI arrow placed between two Vector3 positions, which also exposes its GameObject.
 */
using UnityEngine;

namespace NorviVan.UI {
    public interface IArrow {
        void SetEnds(Vector3 from, Vector3 to);

        GameObject gameObject { get; }
    }
}
