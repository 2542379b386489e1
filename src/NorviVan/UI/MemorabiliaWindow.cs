/*
 * Shows a header and body text: Open fills both TMP text fields, then activates the window's
 * object.
 */
using TMPro;
using UnityEngine;

namespace NorviVan.UI
{
    public class MemorabiliaWindow : MonoBehaviour
    {
        public TMP_Text headerText;
        public TMP_Text bodyText;

        public void Open(string header, string text)
        {
            headerText.text = header;
            bodyText.text = text;
            gameObject.SetActive(true);
        }
    }
}
