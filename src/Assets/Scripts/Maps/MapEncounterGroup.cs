/*
 * Describes a group of encounter references, loaded from XML and keyed by categories and a
 * difficulty. The categories arrive as one comma-separated attribute, which is split into an
 * array. CheckCategory reports whether any category is shared.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class MapEncounterGroup : PluginObject, IObjectWithId
    {
        [XmlAttribute]
        public string id;

        /// <summary>
        /// Without an explicit id, the raw category text is joined to the difficulty, so
        /// "forest,cave" with 2 gives "forest,cave2". If no category text was ever set, the result
        /// is just "2".
        /// </summary>
        public string ID => !string.IsNullOrEmpty(id) ? (id) : ($"{_categoryString}{difficulty}");

        private string _categoryString;

        [XmlAttribute]
        public int difficulty = 0;

        [XmlAttribute("categories")]
        public string categoryString
        {
            get => string.Join(",", categories);
            set
            {
                _categoryString = value;
                // Entries are not trimmed one by one, so "a, b" yields "a" and " b".
                this.categories = value.Trim().Split(",", System.StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [XmlIgnore]
        public string[] categories = {"default"};

        [XmlElement("encounterRef")]
        public string[] encounterRef;

        public bool CheckCategory(string[] otherCategories)
        {
            int cnt = 0;
            foreach (string catLeft in otherCategories)
            {
                foreach (string catRight in this.categories)
                {
                    if (catLeft == catRight)
                    {
                        ++cnt;
                    }
                }
            }

            return cnt > 0;
        }


        public OverrideAmount OverrideAmount => OverrideAmount.None;

        public PluginObjSourceItem source1 { get; set; }

        public PluginObjSourceItem source2 { get; set; }
    }
}
