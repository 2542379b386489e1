/*
 * A plugin object with an ID that can merge another object through Merge.
 */
namespace NorviVan {
    public interface IMergablePluginObject : PluginObject, IObjectWithId {
        void Merge(object other);
    }
}
