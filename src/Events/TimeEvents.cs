/*
 * Event payload carrying a tick count as a 64-bit value.
 */
namespace NorviVan {
    public struct TickEvent {
        public long tick;
    }
}
