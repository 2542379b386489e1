using TMPro;
using UnityEngine;

namespace NorviVan.UI
{
    /// <summary>
    /// Component to be used as a hint for TMP links
    /// </summary>
    [RequireComponent(typeof(TMPLinkMouseEvents))]
    public class UILinkTextHint : UIHintBase, ITMPLinkEventHandler
    {
        public string tooltipName;
        public string tooltipDesc;

        public GameObject prefabOverride;

        TMP_LinkInfo linkInfo;

        public void OnLinkEnter(TMPLinkEvent ev)
        {
            // Kept for ShowHint, which reads the link ID when the hint is created.
            linkInfo = ev.link;
            // position the hint based on where the mouse is currently
            StartShow(false);
        }
        
        public void OnLinkExit(TMPLinkEvent ev)
        {
            EndShow();
        }

        public override GameObject ShowHint()
        {
            var id = linkInfo.GetLinkID();

            // The hint is anchored by a 1x1 rect at the mouse position, converted into this
            // transform's local space.
            var localPos = transform.InverseTransformPoint(Rewired.ReInput.controllers.Mouse.screenPosition);
            var rect = new Rect(localPos, new Vector2(1, 1));

            // The link ID is passed as content, and the returned instance is also stored in hint.
            return hint = TooltipEngine.current.ShowTextHint("", id, this, transform as RectTransform, true, prefabOverride, rect);
        }
    }
}
