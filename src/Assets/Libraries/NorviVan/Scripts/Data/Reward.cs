using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    /// <summary>
    /// Constants match the "resource" attribute of rewards in data, so changing a string value
    /// breaks existing data files. Constant names and string values differ in places: INSP_INCREASE
    /// matches "statIncrease".
    /// </summary>
    public static class REWARD_NAMES
    {
        // rewards that add resources to the GameSession resources; no target 
        public const string FUEL = "fuel";
        public const string FOOD = "food";
        
        public const string INSP_INCREASE = "statIncrease";
        public const string INSP_INCREASE_NOSCALE = "inspirationNoScale";
        public const string FIXED_STAT_INCRESE = "fixedStatIncrease";
        
        public const string HEAL = "heal";        

        public const string ABILITY_UPGRADE = "abilityUpgrade";

        public const string ARTIFACT = "artifact";
        public const string ARTIFACT_CHOICE = "artifactChoice";
        public const string ARTIFACT_POINTS = "artifactPoints";

        public const string ABILITY_UNLOCK = "abilityUnlock";
        public const string MEMORABILIA_UNLOCK = "memorabiliaUnlock";

        /// <summary>
        /// Only food and fuel have localized names. Any other string, including null, is returned
        /// unchanged.
        /// </summary>
        public static string GetLocalizedResourceName(string resource)
        {
            switch (resource) {
                case REWARD_NAMES.FOOD:
                    return LocalizedMessage.GetEntry("reward/food").GetLocalizedString();
                case REWARD_NAMES.FUEL:
                    return LocalizedMessage.GetEntry("reward/fuel").GetLocalizedString();
            }
            return resource;
        }
    }


    [Serializable]
    public class RewardScore
    {
        [XmlAttribute()]
        public string resource = "";

        /// <summary>
        /// A score entry counts 1 unless the data says otherwise.
        /// </summary>
        [XmlAttribute()]
        public int score = 1;
    }

    [XmlType("reward")]
    [Serializable]
    public class Reward : IIxnenexSerializable
    {
        // saved props

        // reward type
        [XmlAttribute()]
        public string resource = "";
        // reward amount / value
        [XmlAttribute()]
        // generation helpers: amount is final, when generation is off
        // when generation is active, the final amount is computed elsewhere
        [DefaultValue(1)]
        public int amount = 1;

        // name of the reward - this provides a more fine-grained reward categorization
        // for instance, artifacts are themselves rewards but with identifiable names
        // memorabilis are inspiration rewards that are named pertaining to a certain topic
        [XmlAttribute()]
        public string name;

        // this is used for level adjustments and is used when target is "targeted character"
        [XmlAttribute()]
        [DefaultValue(0)]
        public float value = 0;

        // if this reward applies to a specific characters, use 'targetId' to specify which character
        // this only applies if the target is 'CharacterId'
        [XmlIgnore()]
        public string targetId;

        /// <summary>
        /// Read only accepts values from Default through RandomTeamMember. COUNT holds the number
        /// of targets and is never a valid target.
        /// </summary>
        public enum RewardTarget
        {
            Default = 0,  // we try to guess the target character in the maps - not implemented
            EventLastCharacter = 1,
            CharacterId = 2,
            Party = 3,
            Team = 4,
            RandomPartyMember = 5,
            RandomTeamMember = 6,
            COUNT
        }

        /// <summary>
        /// XmlSerializer omits a value equal to its DefaultValue when writing, and the field
        /// initializer supplies it on read. Each DefaultValue must therefore match its initializer.
        /// </summary>
        [XmlAttribute()]
        [DefaultValue(RewardTarget.Default)]
        public RewardTarget target = RewardTarget.Default;

        // generation helpers
        // this is a percentage, not probability
        [XmlAttribute()]
        [DefaultValue(100)]
        public int probability = 100;

        /// <summary>
        /// a set of rewards "sharing" some restriction like max amount
        /// the set is is marked by name for now, id not model id to handle "localized" groups.
        /// For instance, consider the memorabilia set #D2, and the memorabilia set #D3
        /// you do not expect both sets (memorabilia pools) to have a single reward.
        /// If we separated rewards by model id, then this wouldn't be accounted for.
        /// Actually, receiving a reward from a pool could simply mark the pool itself as empty
        /// so we wouldn't be sharing identical rewards, but the pool itself.
        /// </summary>

        [XmlAttribute()]
        public string uniqueGroup = "";

        /// <summary>
        /// Default 0 is omitted from XML output.
        /// </summary>
        [XmlAttribute()]
        [DefaultValue(0)]
        public int maxAmount = 0;


        [XmlAttribute()]
        [DefaultValue(-1)]
        public int rangeLow = -1;
        [XmlAttribute()]
        [DefaultValue(-1)]
        public int rangeHigh = -1;

        /// <summary>
        /// contains rewards that must be considered paid to receive this one
        /// </summary>
        [XmlElement("cost")]
        public ResourceRecord[] cost = null;

        [XmlAttribute()]
        [DefaultValue(-1)]
        public int score = -1;



        /// <summary>
        /// The clone is shallow, so the copy shares the same cost array instance.
        /// </summary>
        public Reward Copy()
        {
            var r = (Reward)this.MemberwiseClone();
            return r;
        }

        /// <summary>
        /// Only these fields go into the binary save. Probability, uniqueGroup, maxAmount, cost and
        /// score are not written, so after Read they keep whatever the instance already holds. The
        /// field order must match Read exactly.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // resource must be non-null here, because BinaryWriter.Write(string) throws on null.
            // name and targetId are stored as empty when null.
            writer.Write(resource);
            writer.WriteStringNullAsEmpty(name);
            writer.Write(amount);
            writer.Write(value);

            // targetId is excluded from XML but kept in saves. After a round trip, a null name or
            // targetId comes back as an empty string.
            writer.WriteStringNullAsEmpty(targetId);
            writer.Write((int)target);

            writer.Write(rangeLow);
            writer.Write(rangeHigh);
        }

        public void Read(BinaryReader reader, int saveVer)
        {
            resource = reader.ReadString();
            name = reader.ReadString();
            amount = reader.ReadInt32();
            // value is read only for save version 37 and later. Older saves fall back to 0.
            value = reader.ReadSingleCond(0, saveVer >= 37);


            targetId = reader.ReadString();
            // Default is the fallback. Values outside Default..RandomTeamMember, including COUNT,
            // are out of range.
            target = reader.ReadEnum(RewardTarget.Default, RewardTarget.Default, RewardTarget.RandomTeamMember);
            rangeLow = reader.ReadInt32();
            rangeHigh = reader.ReadInt32();
        }
    }

    internal static class RewardTargetMethods
    {
        /// <summary>
        /// Only Party and Team count as groups. The random-member targets resolve to a single
        /// character.
        /// </summary>
        public static bool IsGroup(this Reward.RewardTarget target)
        {
            return target == Reward.RewardTarget.Party || target == Reward.RewardTarget.Team;
        }
    }

    [XmlType("rewardGroup")]
    [Serializable]
    public class RewardGroup : PluginObject, IObjectWithId
    {
        [XmlAttribute()]
        public string id = "";
        public Reward[] rewards;

        public string ID { get { return id; } }
        public OverrideAmount OverrideAmount => OverrideAmount.Replace;

        public PluginObjSourceItem source1 { get; set; }
        public PluginObjSourceItem source2 { get; set; }
    }
}
