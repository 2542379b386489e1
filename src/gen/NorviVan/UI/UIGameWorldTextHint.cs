/*
 * Fills a shown tooltip with this object's content and header strings through the tooltip's
 * BasicHintDisplay; BeforeTooltipShow does nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    /// <summary>
    /// Component to be used as a hint for game world objects
    /// </summary>
    public class UIGameWorldTextHint : UIGameWorldHint, ITooltipEventHandler
    {
        public string content;
        
        public string header;
        public void BeforeTooltipShow(TooltipBeforeShowEvent ev)
        {
        }

        public void OnTooltipShow(TooltipShowEvent ev)
        {
            // The tooltip instance must carry a BasicHintDisplay; each of its text fields is
            // written only if assigned.
            var bhd = ev.instance.GetComponent<BasicHintDisplay>();

            if (bhd.text != null)
            {
                bhd.text.text = content;
            }
            
            if (bhd.header != null)
            {
                bhd.header.text = header;
            }
        }
    }
}
