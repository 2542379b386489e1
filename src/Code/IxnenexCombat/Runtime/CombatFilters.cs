/*
 * Turns filter settings kept as comma-separated strings into lists, and checks units against those
 * lists. XmlCombatFilters holds the serialized strings and grows them through Add, and
 * BuildFilters splits each string with ExpressionFunctions.ExtractList into a new CombatFilters.
 * CombatFilters then tests a tag set, a unit's status effects and a list of boolean expressions,
 * and each test passes when its list is empty. CombatFiltersBuilder chains the same appends on an
 * internal XmlCombatFilters and builds from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NorviVan
{
    [Serializable]
    public class XmlCombatFilters
    {
        /// <summary>
        /// Comma-separated lists are kept as text so that they serialize as plain strings.
        /// </summary>
        public string withTags;
        public string withoutTags;
        public string withStatusEffects;
        public string withoutStatusEffects;

        /// <summary>
        /// Each entry serializes as a "condition" element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("condition")]
        public List<Expression> conditions = new List<Expression>();

        public CombatFilters BuildFilters()
        {
            CombatFilters f = new CombatFilters();
            f.withTags = ConvertToList(withTags);
            f.withoutTags = ConvertToList(withoutTags);
            f.withStatusEffects = ConvertToList(withStatusEffects);
            f.withoutStatusEffects = ConvertToList(withoutStatusEffects);
            // The list is copied, so conditions added here later do not reach filters already
            // built; the expression objects themselves are shared.
            f.conditions = new List<Expression>(conditions);
            return f;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public List<string> ConvertToList(string listString)
        {
            return ExpressionFunctions.ExtractList(listString);
        }

        public void AddTags(string listString)
        {
            withTags = Add(withTags, listString);
        }
        public void AddWithoutTags(string listString)
        {
            withoutTags = Add(withoutTags, listString);
        }
        public void AddStatusEffects(string listString)
        {
            withStatusEffects = Add(withStatusEffects, listString);
        }
        public void AddWithoutStatusEffects(string listString)
        {
            withoutStatusEffects = Add(withoutStatusEffects, listString);
        }

        /// <summary>
        /// Appends listString to original with one comma between them. An empty listString returns
        /// original unchanged, and an empty original is replaced outright. An original already
        /// ending in a comma has listString appended directly: "a,b" plus "c" gives "a,b,c", while
        /// "a," plus "c" gives "a,c".
        /// </summary>
        public string Add(string original, string listString)
        {
            if (string.IsNullOrEmpty(listString))
            {
                return original;
            }
            if (string.IsNullOrEmpty(original))
            {
                original = listString;
            }
            else
            {
                //check if last character is comma
                if (original.EndsWith(","))
                {
                    original += listString;
                }
                else
                {
                    original = string.Join(",", original,listString);
                }
            }

            return original;
        }
    }

    public class CombatFilters
    {
        /// <summary>
        /// Passes only if the set contains every withTags entry and no withoutTags entry, and empty
        /// lists impose nothing. For example, withTags [fire] with withoutTags [boss] accepts
        /// {fire} and rejects {fire, boss}.
        /// </summary>
        public bool TagCheck(TagSet tags)
        {
            bool res = true;
            if (withTags.Count > 0)
            {
                res = withTags.All(x => tags.Contains(x));
            }
            if (res && withoutTags.Count > 0)
            {
                res = !withoutTags.Any(x => tags.Contains(x));

            }
            return res;
        }

        /// <summary>
        /// A status counts as present when StatusAmount is above zero. So every required status
        /// must be above zero, and every excluded one must be at zero or below.
        /// </summary>
        public bool StatusEffectCheck(CombatUnit target)
        {
            bool res = true;
            if (withStatusEffects.Count > 0)
            {
                res = withStatusEffects.All(x => target.StatusAmount(x) > 0);
            }
            if (res && withoutStatusEffects.Count > 0)
            {
                res = !withoutStatusEffects.Any(x => target.StatusAmount(x) > 0);
            }
            return res;
        }

        /// <summary>
        /// Evaluates the conditions in order and stops at the first false one; an empty list
        /// passes.
        /// </summary>
        public bool ConditionCheck(Expression.EvalContext context)
        {
            foreach (var condition in conditions)
            {
                if (!condition.EvalBool(context))
                {
                    return false;
                }
            }
            return true;
        }

        public List<string> withTags = new List<string>();

        public List<string> withoutTags = new List<string>();

        public List<string> withStatusEffects = new List<string>();

        public List<string> withoutStatusEffects = new List<string>();

        public List<Expression> conditions = new List<Expression>();
    }

    /// <summary>
    /// Fluent wrapper: each call appends to the pending filter and returns the builder.
    /// </summary>
    public class CombatFiltersBuilder
    {
        public CombatFiltersBuilder AddTags(string listString)
        {
            xmlFilter.AddTags(listString);
            return this;
        }
        public CombatFiltersBuilder AddWithoutTags(string listString)
        {
            xmlFilter.AddWithoutTags(listString);
            return this;
        }
        public CombatFiltersBuilder AddStatusEffects(string listString)
        {
            xmlFilter.AddStatusEffects(listString);
            return this;
        }
        public CombatFiltersBuilder AddWithoutStatusEffects(string listString)
        {
            xmlFilter.AddWithoutStatusEffects(listString);
            return this;   
        }

        public CombatFiltersBuilder AddCondition(Expression condition)
        {
            xmlFilter.conditions.Add(condition);
            return this;
        }

        /// <summary>
        /// May be called repeatedly, and each call builds fresh lists from the strings gathered so
        /// far.
        /// </summary>
        public CombatFilters Build()
        {
            return xmlFilter.BuildFilters();
        }

       XmlCombatFilters xmlFilter = new XmlCombatFilters();
    }
}
