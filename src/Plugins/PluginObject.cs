/*
 * Records where a plugin object was loaded from: source1 keeps the first source added and source2
 * the latest, so CombineSource carries over only the other object's latest source. Example:
 * AddSource(x) then AddSource(y) leaves source1 x and source2 y.
 */
using System.Xml.Serialization;

namespace NorviVan {
    public class PluginObjSourceItem {
        public enum SourceType {
            Other,
            Builtin,
            Test,
        }
        public SourceType type;
        public string path;
    }

    public interface PluginObject : IObjectWithId {
        [XmlIgnore]
        public PluginObjSourceItem source1 { get; set; }
        [XmlIgnore]
        public PluginObjSourceItem source2 { get; set; }

        public OverrideAmount OverrideAmount => OverrideAmount.None;

        public void CombineSource(PluginObject other){
            AddSource(other.source2);
        }
        public void AddSource(PluginObjSourceItem s){
            if(source1 == null){
                source1 = s;
            }
            source2 = s;
        }
    }
}
