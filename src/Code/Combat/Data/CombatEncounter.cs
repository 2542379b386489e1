/*
 * Describes a combat encounter as two sides of unit setups plus optional extra systems, loaded
 * from XML. CombatEncounterReader parses encounters with a strict serializer that throws on
 * anything it does not recognise. It can also check a parsed encounter against combat data. Merge
 * and Combine build new encounters from existing ones, sharing the unit arrays rather than copying
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    /// <summary>
    /// Serialized as a Unit element. [DefaultValue] makes the serializer omit position and
    /// aiControl when they hold -1 or Auto; the initializer gives position -1 when the attribute is
    /// absent.
    /// </summary>
    [XmlType("Unit")]
    public class CombatUnitSetup
    {
        [XmlAttribute]
        public string typeID;
        
        [XmlAttribute]
        [DefaultValue(-1)]
        public int position = -1;

        [XmlAttribute]
        [DefaultValue(AiControl.Auto)]
        public AiControl aiControl;

        [XmlArrayItem(ElementName = "effect")]
        public StatusEffectApplication[] initialEffects;

        public enum AiControl
        {
            Auto = 0,
            False = 1,
            True = 2,
        }
    }

    public class CombatEncounter : PluginObjectDefault
    {
        [XmlArrayItem("system")]
        public List<CombatData.CombatSystem> systems;

        /// <summary>
        /// Both sides start as empty arrays, so code reading Length works when a side is absent
        /// from the XML.
        /// </summary>
        public CombatUnitSetup[] leftSide = new CombatUnitSetup[0];
        public CombatUnitSetup[] rightSide = new CombatUnitSetup[0];
        /// <summary>
        /// Builds a new encounter with this encounter's right side and the left side taken from the player's encounter
        /// </summary>
        /// <param name="playerSide">Encounter that holds the player's units</param>
        /// <param name="preferRight">Take the player's right side when it is not empty</param>
        /// <returns>Merged encounter</returns>
        public CombatEncounter Merge(CombatEncounter playerSide, bool preferRight)
        {
            var newData = new CombatEncounter();
            newData.rightSide = rightSide;
            newData.leftSide = playerSide.leftSide;

            // The player's right side replaces its left when preferRight is set or the left is
            // empty, but only if the right side has units. For example, an empty left and a right
            // of two units gives those two units, while both empty gives an empty left.
            if (preferRight || newData.leftSide.Length == 0)
            {
                if (playerSide.rightSide.Length != 0)
                {
                    newData.leftSide = playerSide.rightSide;

                }
            }
            // Systems come from this encounter only; the player's encounter contributes units.
            newData.systems = systems;
            return newData;
        }

        public CombatEncounter Combine(CombatEncounter additionalContent)
        {
            var newData = new CombatEncounter();
            newData.rightSide = rightSide;
            newData.leftSide = leftSide;
            newData.systems = systems;
            // A new list is made only when there is something to add, so this encounter's list is
            // left unchanged. For example, [A] combined with [B] gives [A, B] while this keeps
            // [A]. Both sides come from this encounter only.
            if (additionalContent.systems != null)
            {
                newData.systems = systems != null ? new(systems) : new();
                foreach (var system in additionalContent.systems)
                {
                    newData.systems.Add(system);
                }
            }
            return newData;
        }
    }

    public class CombatEncounterReader
    {
        static XmlSerializer serializer;

        public static XmlSerializer Serializer
        {
            get
            {
                // Built once on first use and cached. The handlers make any unknown attribute,
                // element or node fail with its line and position instead of being silently
                // ignored.
                if (serializer == null)
                {
                    var attributeOverrides = new XmlAttributeOverrides();
                    XmlUtil.MakeVectorOverrides(attributeOverrides);
                    Type[] extraTypes = new Type[0];
                    serializer = new XmlSerializer(typeof(CombatEncounter), attributeOverrides, extraTypes, null, null);
                    serializer.UnknownAttribute += (o, args) => {
                        throw new InvalidDataException(string.Format("Unknown attribute {0} at {1}:{2}", args.Attr.Name, args.LineNumber, args.LinePosition));
                    };
                    serializer.UnknownElement += (o, args) => {
                        throw new InvalidDataException(string.Format("Unknown element {0} at {1}:{2}", args.Element.Name, args.LineNumber, args.LinePosition));
                    };
                    serializer.UnknownNode += (o, args) => {
                        throw new InvalidDataException(string.Format("Unknown node {0} at {1}:{2}", args.Name, args.LineNumber, args.LinePosition));
                    };
                }
                return serializer;
            }
        }

        public static CombatEncounter LoadData(string data)
        {
            return LoadData(new StringReader(data));
        }

        public static CombatEncounter LoadData(TextReader textReader)
        {
            // Uses the shared XML reader settings; a parse failure is logged as a warning and
            // rethrown.
            var reader = System.Xml.XmlReader.Create(textReader, XmlUtil.SafeXmlSetings());
            CombatEncounter combatData = null;
            try
            {
                combatData = (CombatEncounter)Serializer.Deserialize(reader);
            }
            catch (InvalidOperationException ex)
            {
                UnityEngine.Debug.LogWarning($"Combat data parsing failed {ex}");
                throw ex;
            }
            return combatData;
        }

        /// <summary>
        /// Checks one encounter in isolation with no resource source, collecting errors in a local
        /// reporter and returning its result.
        /// </summary>
        public static bool Validate(CombatEncounter encounter, CombatData data, ContentValidator.ValidationAmount level = ContentValidator.ValidationAmount.Full)
        {
            var localErrorReporter = new LoggingErrorReporter();
            var validator = new CombatDataValidator(data, level, localErrorReporter);
            validator.ValidateEncounter(encounter);
            return localErrorReporter.Good();
        }
    }
}
