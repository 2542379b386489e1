/*
 * Event payloads for hovering over and clicking combat units. Hover start and hover end share
 * UnitHoverd.Type to name the area involved.
 */
namespace NorviVan.UI {
    internal struct UnitHoverd {

        public enum Type { Main, Bottom, Timeline, Extra }

        public CombatUnit unit;
        public Type type;
    }

    internal struct UnitHoverEnd {
        public CombatUnit unit;
        public UnitHoverd.Type type;
    }

    internal struct UnitClicked {
        public CombatUnit unit;
    }
}
