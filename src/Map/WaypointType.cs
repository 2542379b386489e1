/*
 * Waypoint kinds stored as a short. After Combat = 1 the values count on, so Rest is 2 and
 * UnknownNone is 13.
 */
namespace NorviVan.MapGraph {
    public enum WaypointType : short {
        Unknown = 0,
        Combat = 1,
        Rest,
        Medkit,
        Food,
        Recruit,
        Fuel,
        Police,
        Car,
        RandomEvent,
        Store,
        NONE,
        Exit,
        UnknownNone
    }
}
