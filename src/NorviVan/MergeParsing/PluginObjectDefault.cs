/*
 * Base plugin object whose id and override mode are XML attributes, the mode left out of the XML
 * when it is None; both source slots are never serialized.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace NorviVan
{
	public class PluginObjectDefault : PluginObject, IObjectWithId
	{		
        [XmlAttribute]
		public string id;

        [XmlAttribute, DefaultValue(OverrideAmount.None)]
		public OverrideAmount overrideAmount = OverrideAmount.None;

		public string ID => id;
		public OverrideAmount OverrideAmount => overrideAmount;

		[XmlIgnore]
		public PluginObjSourceItem source1 { get; set; }

		[XmlIgnore]
		public PluginObjSourceItem source2 { get; set; }
	}
}
