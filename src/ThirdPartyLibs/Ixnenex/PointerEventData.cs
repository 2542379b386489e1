

/*
 * Two event-data types carry tooltip notifications through the EventSystem: one hands listeners
 * the tooltip object just shown, the other lets a listener veto a tooltip before it appears.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TooltipShowEvent : BaseEventData
{
    public TooltipShowEvent(GameObject tooltipInstance, EventSystem eventSystem = null) : base(eventSystem)
    {
        this.instance = tooltipInstance;
    }
    public GameObject instance;
}

public class TooltipBeforeShowEvent : BaseEventData
{
    public bool enabled = true;

    public TooltipBeforeShowEvent(EventSystem eventSystem = null) : base(eventSystem)
    {
        enabled = true;
    }

    /// <summary>
    /// Listeners call this during the before-show dispatch, and the sender reads the flag back
    /// afterwards.
    /// </summary>
    public void Cancel()
    {
        enabled = false;
    }
}
