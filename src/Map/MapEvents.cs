/*
 * Event payload structs for level changes, finished map event steps and memorabilia group changes.
 */
namespace NorviVan {
    internal struct LevelChanged {
        public CombatBackground background;
    }

    public struct MapEventStepDone {
        public string id;
    }

    internal struct MemoribiliaChanged {
        public string group;
    }
}
