using Blackjack;
using NorviVan.UI;

/// <summary>
/// Deriving from IEventSystemHandler lets ExecuteEvents deliver both calls to implementers.
/// </summary>
public interface ITooltipEventHandler: UnityEngine.EventSystems.IEventSystemHandler {
    /// Called when this is the tooltip for something.
    void OnTooltipShow(TooltipShowEvent ev);
    /// Called before this gets shown.
    void BeforeTooltipShow(TooltipBeforeShowEvent ev);
}
