/*
 * Shows the indicator object while a save is running, driven by SavingNotification events from the
 * global observer engine: start true activates it, false hides it.
 */
using UnityEngine;


namespace NorviVan.UI
{
    public class SaveIndicator : MonoBehaviour
    {
        public GameObject indicator;
        private void Start()
        {
            ObserverEngineG.Events.AddListener<SaveProcessor.SavingNotification>(OnSave);
        }

        protected void OnDestroy()
        {
            // The listener is removed only if the engine still exists.
            ObserverEngine eventsDontCreate = ObserverEngineG.EventsDontCreate;
            if (eventsDontCreate != null)
            {
                eventsDontCreate.RemoveListener<SaveProcessor.SavingNotification>(OnSave);
            }
        }

        private void OnSave(object o, SaveProcessor.SavingNotification notification) {
            indicator.SetActive(notification.start);
        }
    }
}
