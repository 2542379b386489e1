/*
 * Gives the XML shape of conversation scripts: a line carries requirements, text, story flag
 * actions, a log and emotion changes, and a reply branch adds replies whose followups may again be
 * lines or branches, forming a tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan.Conversations {
  [Serializable, XmlType("Line")]
  public class ConversationLine {
    /// <summary>
    /// -1 is the default and is left out of written XML.
    /// </summary>
    [XmlAttribute, DefaultValue(-1)]
    public int side = -1;
    public List<ConversationRequirement> requirements;
    public LocalizedMessage text;
    [XmlElement("storyFlag")]
    public MapEventBranch.StoryFlagAction[] storyFlags;
    public LocalizedMessage log;
    [XmlElement("emotion")]
    public EmotionChange[] emotionChanges;
  }

  [Serializable, XmlType("possibleReplies")]
  public class ConversationBranch : ConversationLine {
    [XmlElement("reply")]
    public ConversationResponse[] options;
  }

  [Serializable]
  public class ConversationResponse : ConversationLine {
    public LocalizedMessage label;
    [XmlElement(typeof(ConversationLine))]
    [XmlElement(typeof(ConversationBranch))]
    public ConversationLine[] followup;
  }
  
  public class EmotionChange {
    [XmlAttribute("type")] public Emotion emotion;
    [XmlAttribute, DefaultValue(-1)]
    public int side = -1; 
  }
}
