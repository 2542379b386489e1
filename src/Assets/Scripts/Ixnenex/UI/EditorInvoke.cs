/*
 * Fires the serialized UnityEvent on demand from the component's inspector context menu.
 */
using UnityEngine;
using UnityEngine.Events;

namespace NorviVan
{
    public class EditorInvoke : MonoBehaviour
    {
        [ContextMenu("Invoke")]
        public void Invoke()
        {
            Event.Invoke();
        }

        public UnityEvent Event = new UnityEvent();
    }
}
