/*
 * Pops up a single help entry as a message. The header gets the entry's name, and the body is
 * either an instance of its prefab or its short message. SimpleMenu opens the window, and submit
 * closes it.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class OnboardingMessageWindow : MonoBehaviour, ISubmitHandler
    {
        public RectTransform contentArea;
        RectTransform contentInstance;

        public TMP_Text plainMessage;
        public TMP_Text header;

        public void ShowWithContentPrefab(HelpEntry entry)
        {
            if (contentInstance != null) {
                Destroy(contentInstance.gameObject);
            }
            header.text = entry.name.GetLocalizedString();
            // A prefab wins over the short message and hides the plain text.
            if (entry.prefab != null) {
                contentInstance = Instantiate(entry.prefab, contentArea);
                plainMessage.gameObject.SetActive(false);
            } else if (entry != null && !entry.shortMessage.IsEmpty) {
                plainMessage.text = entry.shortMessage.GetLocalizedString();
                plainMessage.gameObject.SetActive(true);
            }
            GetComponent<SimpleMenu>().Open();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            GetComponent<SimpleMenu>().Close();
        }
    }
}
