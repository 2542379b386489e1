/*
 * Event payload that switches hover interactions on or off.
 */
namespace NorviVan.UI {
    internal struct HoverInteractionsEnabled {
        public bool enabled;
    }
}
