/*
 * Describes one selectable branch of a map event, read from XML: its text, optional cost and
 * condition, story-flag changes and display style. CanAfford decides whether the branch is usable,
 * and GetChoiceLine builds its display text. Each StoryFlagAction updates the session's flags when
 * applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Resources;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class MapEventBranch
    {
        public class StoryFlagAction
        {
            public enum Action
            {
                Set1,
                Set,
                Add,
                Clear
            }

            [XmlText] public string id;
            [XmlAttribute, DefaultValue(Action.Set1)] public Action action;
            [XmlAttribute, DefaultValue(1)] public long value = 1;

            /// <summary>
            /// Set1 writes 1, Set writes value, and Clear removes the flag. Add adds value to the
            /// current flag, with a missing flag counting as 0, so a flag at 3 with value 2 becomes
            /// 5.
            /// </summary>
            public void ApplyTo(GameSession session)
            {
                switch (action)
                {
                    case Action.Set1: session.storyFlags[id] = 1; break;
                    case Action.Set: session.storyFlags[id] = value; break;
                    case Action.Add:
                        session.storyFlags[id] = value + session.storyFlags.GetValueOrDefault(id, 0);
                        break;
                    case Action.Clear: session.storyFlags.Remove(id); break;
                }
            }
        }

        public enum Style
        {
            Auto,
            Plain,
            Special
        }

        [XmlAttribute]
        public string id = "";

        public string line;

        [DefaultValue("")]
        public string logEntry = "";

        [DefaultValue(Style.Auto), XmlAttribute("style")]
        public Style styleValue;
        /// <summary>
        /// Auto resolves to Special when the branch has a condition and to Plain otherwise.
        /// Explicit styles are returned unchanged.
        /// </summary>
        [XmlIgnore]public Style style => styleValue == Style.Auto ? (condition != null ? Style.Special : Style.Plain) : styleValue;

        [XmlArrayItem("storyFlag")]
        public StoryFlagAction[] storyFlags;

        [DefaultValue(0)]
        public int timeCost;

        [XmlElement("cost")]
        public ResourceRecord[] resourceCost;
        public Expression condition;

        [DefaultValue(false)]
        public bool hideUnusable;

        /// <summary>
        /// Any cost array counts, even an empty one.
        /// </summary>
        public virtual bool HasCosts() => resourceCost != null;
        public virtual MapEventData GetResultingAction(GameSession session) { return null; }

        /// <summary>
        /// A plain branch expands to a list that holds only itself.
        /// </summary>
        public virtual List<MapEventBranch> Prepare(GameSession session) {
            var list = new List<MapEventBranch>();
            list.Add(this);
            return list;
        }

        /// <summary>
        /// The resource cost is checked first. A null condition passes; otherwise the condition
        /// must evaluate true against the session runtime's expression context.
        /// </summary>
        public virtual bool CanAfford(GameSession gameSession) {
            if (!gameSession.resources.CanAffordCost(resourceCost))
            {
                return false;
            }
            if (condition != null && !condition.EvalBool(SessionRuntime.instance.ExpressionContext, false, Application.isEditor))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Joins the formatted costs with commas, so two costs give A, B followed by the closing
        /// tag.
        /// </summary>
        public virtual string FormatCosts(GameSession gameSession)
        {
            string cost = "";
            bool first = false;
            if (resourceCost != null)
            {
                foreach (var c in resourceCost)
                {
                    if (first) cost += ", ";
                    cost += c.GetFormattedOutput(gameSession);
                    first = true;
                }
                cost += "</color>";
            }
            
            return cost;
        }

        /// <summary>
        /// When the branch has costs, the line is prefixed with them in brackets, as in [A, B]
        /// followed by the line.
        /// </summary>
        public virtual string GetChoiceLine(GameSession gameSession)
        {
            string str = "";
            if (HasCosts()) {
                str += "[";
                str += FormatCosts(gameSession);
                str += "] ";
            }
            str += line;
            return str;
        }

    }
}
