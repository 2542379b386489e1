/*
 * Handles one map event data type at a map node, given the game session and the loaded map data.
 */
using NorviVan.MapGraph;

namespace NorviVan {
    internal interface IMapEventHandler<T> where T : MapEventData {
        void HandleMapEvent(T mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode);
    }
}
