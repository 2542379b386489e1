/*
 * Defines conversation events and the requirements that gate them and their participants, as read
 * from XML. Each requirement type maps to its own element name and overrides Check against the
 * game session, the current character and an expression context. ParticipantConfig also accepts
 * shortcut attributes, and each of them builds one requirement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.Conversations {
  public class ParticipantConfig {
    public List<ConversationRequirement> requirements;

    /// <summary>
    /// Each shortcut setter appends a requirement to requirements, so that list must exist before
    /// the attribute is set; the getters return null or the default, so nothing is written back.
    /// </summary>
    [XmlAttribute("trait")]
    public string traitShortcut {
      get => null;
      set {
        var req = new RequireTrait();
        req.traitsString = value;
        requirements.Add(req);
      }
    }
    
    [XmlAttribute("id")]
    public string idShortcut {
      get => null;
      set {
        var req = new RequireId() {
          id = value
        };
        requirements.Add(req);
      }
    }
    
    [XmlAttribute("group"), DefaultValue(Reward.RewardTarget.Default)]
    public Reward.RewardTarget groupShortcut {
      get => Reward.RewardTarget.Default;
      set {
        var req = new RequireGroup() {
          target = value
        };
        requirements.Add(req);
      }
    }
    
    [XmlAttribute("expr")]
    public string exprShortcut {
      get => null;
      set {
        var req = new RequireExpr() {
          v = new Expression(value)
        };
        requirements.Add(req);
      }
    }
  }
  
  [Serializable]
  public class ConversationEvent : PluginObjectDefault {
    [XmlElement("trigger")]
    public string[] triggers;
    public List<ConversationRequirement> requirements;
    [XmlElement("participant")]
    public ParticipantConfig[] particpants;
    
    [XmlElement(typeof(ConversationLine))]
    [XmlElement(typeof(ConversationBranch))]
    public ConversationLine[] lines;
    public LocalizedMessage log;
  }
  
  [Serializable]
  public class ConversationRequirement {
    /// <summary>
    /// The base type never passes; each subtype supplies its own test.
    /// </summary>
    public virtual bool Check(GameSession session, PlayerCharacter currentCharacter, Expression.EvalContext evalContext) { return false; }
  }

  [XmlType("requireFlag")]
  public class RequireFlag : ConversationRequirement {
    [XmlAttribute]
    public string v;

    public override bool Check(GameSession session, PlayerCharacter currentCharacter, Expression.EvalContext evalContext) {
      // A missing flag reads as 0, so only flags with a positive value pass.
      return session.storyFlags.GetValueOrDefault(v) > 0;
    }
  }

  [XmlType("requireExpr")]
  public class RequireExpr : ConversationRequirement {
    [XmlIgnore]
    public Expression v;

    /// <summary>
    /// Serialized form of the expression: written with ToString and parsed again when read.
    /// </summary>
    [XmlAttribute("v")]
    public string valueString {
      get => v.ToString();
      set => v = new Expression(value);
    }
    
    public override bool Check(GameSession session, PlayerCharacter currentCharacter, Expression.EvalContext evalContext) {
      return v.EvalBool(evalContext, false, false);
    }
  }
  
  [XmlType("requireTrait")]
  public class RequireTrait : ConversationRequirement {
    public string[] traits;
      
    /// <summary>
    /// Splits on bare commas without trimming, so spaces stay part of each trait id; the getter
    /// returns an empty string.
    /// </summary>
    [XmlAttribute("v")]
    public string traitsString { 
        get => "";
        set { 
          traits = value.Split(",");
        } 
    }

    public override bool Check(GameSession session, PlayerCharacter currentCharacter, Expression.EvalContext evalContext) {
      if (currentCharacter == null || traits == null) {
        return false;
      }

      // Passes when the character has any one of the listed traits; for example "a,b" passes with
      // trait b alone.
      foreach (var t in traits) {
        if (currentCharacter.characterTraitIDs.Contains(t)) {
          return true;
        }
      }

      return false;
    }
  }
  [XmlType("requireId")]
  public class RequireId : ConversationRequirement {
    [XmlAttribute]
    public string id;

    public override bool Check(GameSession session, PlayerCharacter currentCharacter, Expression.EvalContext evalContext) {
      // With no current character the left side is null, so the check passes only if id is also
      // null.
      return currentCharacter?.combatID == id;
    }
  }
  
  [XmlType("requireGroup")]
  public class RequireGroup : ConversationRequirement {
    [XmlAttribute("v")]
    public Reward.RewardTarget target;

    public override bool Check(GameSession session, PlayerCharacter currentCharacter, Expression.EvalContext evalContext) {
      if (currentCharacter == null) {
        return false;
      }
      // Random targets check the same membership as their group, and the last event character is
      // matched by combat id; any other target, including Default, fails.
      switch (target) {
        case Reward.RewardTarget.Party:
        case Reward.RewardTarget.RandomPartyMember:
          return session.ActivePartyMembers.Contains(currentCharacter);
        case Reward.RewardTarget.Team:
        case Reward.RewardTarget.RandomTeamMember:
          return session.teamMembers.Contains(currentCharacter);
        case Reward.RewardTarget.EventLastCharacter:
          return session.eventContext.lastCharacter == currentCharacter.combatID;
      }

      return false;
    }
  }
}
