/*
 * Defines a map event that grants a list of rewards under a selectable reward mode, optionally
 * silently, and picks its journal record. A set logEntry always produces a record tagged Danger.
 * Otherwise only the All mode produces a record. That record names the first named artifact
 * reward, or falls back to a generic resources message.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using static NorviVan.Reward;
using UnityEngine;
using UnityEngine.Localization.Tables;

namespace NorviVan
{
    [Serializable]
    public class ResourceAcquisition : MapEventData
    {
        public enum RewardMode
        {
            All,        // all rewards awarded independent of probability
            Any,        // each reward awarded in order with probability adjustment
            AnyRepeated,// all rewards awarded in order with probability adjustment, until 100% is reached
            Single,     // one reward awarded, with probability adjustment
            SingleOrNone,// one reward awarded with probability adjustment, after that no more 
            None
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool silent = false;

        [XmlElement("reward")]
        public Reward[] awardResources = new Reward[0];

        /// <summary>
        /// Has no XmlAttribute, so the serializer reads it as a child element.
        /// </summary>
        [DefaultValue(ResourceAcquisition.RewardMode.All)]
        public RewardMode rewardMode = RewardMode.All;

        public override StoryJournal.JournalLogRecord GetLogEntry(GameSession session, GameData data)
        {
            if (!string.IsNullOrEmpty(logEntry))
            {
                return new StoryJournal.JournalLogRecord(logEntry, StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.Danger);
            }

            // Any mode other than All gives the caller null, so no journal record is made.
            if (rewardMode != RewardMode.All)
            {
                return null;
            }

            if (awardResources != null)
            {
                foreach (var res in awardResources)
                {
                    // The first artifact reward that has a name decides the record and ends the
                    // loop; later rewards are not looked at.
                    if (res.resource == "artifact" && !string.IsNullOrEmpty(res.name))
                    {
                        CombatData.Artifact artifact = data.combatData.artifacts.ItemById(res.name);
                        // The status effect is looked up under the artifact's id; a missing
                        // artifact or a missing effect leads to the unknown-artifact message.
                        StatusEffectConfig statusEffect = artifact != null ? data.combatData.StatusEffectById.GetValueOrDefault(artifact.id) : null;

                        if (statusEffect != null)
                        {
                            return new StoryJournal.JournalLogRecord(LocalizedMessage.GetEntry("journal/found_artifact_name")?.GetLocalizedString(statusEffect.Name), StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.Trinket);
                        }
                        else
                        {
                            return new StoryJournal.JournalLogRecord(LocalizedMessage.GetEntry("journal/found_artifact_unknown").GetLocalizedString(), StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.Trinket);
                        }
                    }
                }
            }

            // Reached when awardResources is null or empty, or holds no named artifact reward.
            return new StoryJournal.JournalLogRecord(LocalizedMessage.GetEntry("journal/found_resources_generic").GetLocalizedString(), StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.Resources);
        }

        public override bool RepeatOnResume => false;
    }
}
