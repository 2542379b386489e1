/*
 * Base class for map events loaded from XML. It holds the shared settings: waypoint type,
 * repetition, condition, tags, descriptions, log entry and conversation. It also holds an optional
 * list of choices. PrepareChoices expands each choice into the branches it prepares, so one choice
 * can become several branches. Subclasses override GetLogEntry, GetNestedEvents and
 * RepeatOnResume.
 */
using NorviVan.MapGraph;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using static NorviVan.Reward;

namespace NorviVan
{
    [Serializable]
    [XmlType("event")]
    public class MapEventData: PluginObjectDefault
    {
        public enum Repetition
        {
            VisitOnce,          // do not allow visit again
            MapVisitOnce,       // visit once per map anyway - does not mark location visited
            Free,               // infinite repeats
            NoDirectUsage       // visited only from "call" from other object, not directly
        }
        
        [XmlAttribute]
        [DefaultValue(WaypointType.NONE)]
        public WaypointType waypointType = WaypointType.NONE;

        [DefaultValue(Repetition.Free)]
        public Repetition repeat = Repetition.Free;

        [DefaultValue("")]
        public string background = "";
        
        [DefaultValue(-1)]
        public int iconVariantOverride = -1;
        
        [XmlAttribute]
        [DefaultValue(false)]
        public bool recurring;

        [XmlAttribute]
        [DefaultValue(false)]
        public bool substep;
        
        [XmlAttribute]
        [DefaultValue(0)]
        public int actionTime;

        public Expression condition;
        public Expression important;

        [XmlArrayItem("tag")]
        public string[] tags;

        public LocalizedMessage shortDescription;
        public LocalizedMessage longDescription;

        [DefaultValue("")]
        public string logEntry = "";
        
        [DefaultValue(false)]
        public bool slide = false;

        public PossibleConversation possibleConversation;

        [XmlArrayItem("choice")]
        public MapEventChoice[] choices;

        public MapEventBranch[] PrepareChoices(GameSession session)
        {
            if (choices == null)
            {
                // Returns null rather than an empty array when no choices are configured, so
                // callers must tell the two apart.
                return null;
            }

            List<MapEventBranch> resBranchList = new List<MapEventBranch>();
            foreach (var choice in choices)
            {
                // A per-character stat check adds one branch per character here; choices keep
                // their configured order.
                resBranchList.AddRange(choice.Prepare(session));
            }

            return resBranchList.ToArray();
        }

        virtual public StoryJournal.JournalLogRecord GetLogEntry(GameSession session, GameData data)
        {
            // The base record uses the Text tag and passes logEntry through even when it is empty.
            return new StoryJournal.JournalLogRecord(logEntry, StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.Text);
        }

        virtual public List<MapEventData> GetNestedEvents()
        {
            // Null means the event has no nested events; EventSequence and RandomizedMapEvent
            // override this.
            return null;
        }

        virtual public bool RepeatOnResume => true;
    }
}
