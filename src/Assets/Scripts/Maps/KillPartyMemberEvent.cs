/*
 * Declares a map event, serialized as KillPartyMember, that targets party members and overrides
 * RepeatOnResume to false.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using static NorviVan.Reward;

namespace NorviVan
{
    [Serializable]
    [XmlType("KillPartyMember")]
    public class KillPartyMemberEvent : MapEventData
    {
        [XmlAttribute]
        [DefaultValue(RewardTarget.Default)]
        public RewardTarget target= RewardTarget.Default;

        public override bool RepeatOnResume => false;
    }
}
