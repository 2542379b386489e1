/*
 * Map event granting rewards from a reward group within a score range, optionally silently;
 * RepeatOnResume is overridden to false.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace NorviVan
{
    [Serializable]
    public class MapRandomizedRewardAcquisition : MapEventData
    {
        [XmlAttribute]
        public string rewardGroupId = "";

        [XmlAttribute]
        [DefaultValue(false)]
        public bool silent = false;

        [XmlAttribute]
        public int rewardScoreMin = 0;

        [XmlAttribute]
        public int rewardScoreMax = 0;

        public override bool RepeatOnResume => false;
    }
}
