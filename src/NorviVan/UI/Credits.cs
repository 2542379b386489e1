/*
 * Builds the credits text from a text asset when enabled, wrapping heading lines in a TextMeshPro
 * style tag.
 */
using System;
using System.Text;
using UnityEngine;

namespace NorviVan.UI
{
    class Credits : MonoBehaviour
    {
        public TextAsset content;
        public TMPro.TMP_Text textOutput;
        public void OnEnable()
        {
            var builder = new StringBuilder();
            // Removing \r first makes CRLF and LF files split the same way.
            foreach (var line in content.text.Replace("\r", "").Split("\n"))
            {
                // Lines starting with a space stay plain even if they end with ":". For example,
                // "Art:" becomes a heading but " Art:" does not.
                if (line.StartsWith(" "))
                {
                    builder.Append(line);
                }
                else if (line.EndsWith(":"))
                {
                    builder.Append("<style=H1>");
                    builder.Append(line);
                    builder.Append("</style>");
                }
                else
                {
                    builder.Append(line);
                }
                builder.Append('\n');
            }

            textOutput.text = builder.ToString();
        }
    }
}
