/*
 * Places this transform at the target's position plus a stored offset when enabled or when Refresh
 * is called. RecalculateOffset captures the current offset from the context menu.
 */
using UnityEngine;

namespace NorviVan
{
    public class PositionCopy : MonoBehaviour
    {
        public Transform target;

        public Vector3 offset;

        private void OnEnable()
        {
            Refresh();
        }

        public void Refresh()
        {
            transform.position = target.transform.position + offset;
        }

        [ContextMenu("RecalculateOffset")]
        void RecalculateOffset()
        {
            offset = transform.position - target.transform.position;
        }
    }
}
