using TMPro;
using UnityEngine;

namespace NorviVan.UI
{
    // Plain hint window with a header and a text
    public class BasicHintDisplay : MonoBehaviour
    {
        public TextMeshProUGUI header;
        public TextMeshProUGUI text;

        /// <summary>
        /// The header is optional. The text field must be set, because it is used without a check.
        /// </summary>
        public void SetData(string headerText, string content)
        {
            if (header != null)
            {
                header.text = headerText;
            }
            text.text = content;
        }
    }
}
