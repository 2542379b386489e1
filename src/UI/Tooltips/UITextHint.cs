
/*
 * Shows a header and description tooltip built from this component's strings. As its own
 * ITooltipEventHandler, it receives the base class's before-show dispatch and can veto empty
 * tooltips.
 */
using NorviVan;
using NorviVan.UI;


using UnityEngine;
using UnityEngine.EventSystems;

public class UITextHint : UIHoverHintBase, ITooltipEventHandler
{
    public string tooltipName;
    public string tooltipDesc;
    /// <summary>
    /// When null, the engine's default tooltipHintPrefab is used.
    /// </summary>
    public GameObject prefabOverride;

    public bool hideEmpty;

    public string TooltipName {
        get {
            return tooltipName;
        }
        set {
            tooltipName = value;
        }
    }
    public string TooltipDesc {
        get {
            return tooltipDesc;
        }
        set {
            tooltipDesc = value;
        }
    }

    /// <summary>
    /// The base class calls this through ExecuteEvents while SendBeforeShowEvent runs. Clearing
    /// enabled makes StartShow return without showing.
    /// </summary>
    public void BeforeTooltipShow(TooltipBeforeShowEvent ev)
    {
        // Cancel event if empty
        if (hideEmpty && string.IsNullOrWhiteSpace(tooltipName) && string.IsNullOrWhiteSpace(tooltipDesc))
        {
            ev.enabled = false;
        }
    }

    public void OnTooltipShow(TooltipShowEvent ev)
    {
    }

    /// <summary>
    /// Passes itself as both text source and placement options, so tooltipName, tooltipDesc and the
    /// inherited spacing and sides are all read from this component.
    /// </summary>
    public override GameObject ShowHint()
    {
        return hint = TooltipEngine.current.ShowTextHint(this, transform as RectTransform, true, prefabOverride);
    }
}
