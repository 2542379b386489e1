/*
 * Turns combat XML into a finalized, validated CombatData. CreateOverrides tells the XmlSerializer
 * which effect and event types may appear in which members, and Serializer builds that serializer
 * once and turns any unknown attribute, element or node into an error. LoadData deserializes,
 * attaches the plugin context, tags sources with FinalizeSingle, optionally runs FinalizeLoad,
 * then hands the result to Validate, which runs CombatDataValidator.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan {


public class CombatDataReader {

    /// <summary>
    /// Event types whose effects accept the full combat effect set and which fill the events array
    /// of CallbackSet.
    /// </summary>
    public static readonly Type[] SUPPORTED_COMBAT_EVENTS = new Type[] {
        typeof(OnCombatStart),
        typeof(OnTurnStart),
        typeof(OnTurnEnd),
        typeof(OnFieldChange),
        typeof(OnTick),

        typeof(OnStatusEffectWillApply),
        typeof(OnStatusEffectApply),
        typeof(OnStatusEffectChange),
        typeof(OnStatusEffectStart),
        typeof(OnStatusEffectEnd),
        typeof(OnStatusEffectRemove),

        typeof(OnUnitSpawn),
        typeof(OnUnitDied),
        typeof(OnUnitDying),
        typeof(OnUnitStatChanged),
        typeof(OnUnitDamageBegin),
        typeof(OnUnitDamageDone),
        typeof(OnUnitHealBegin),
        typeof(OnUnitHealDone),
        typeof(OnUnitApplyEffect),

        typeof(OnAbilityTargeted),
        typeof(OnAbilityMaybeTargeted),
        typeof(OnAbilityUse),
        typeof(OnAbilityPreview),
        typeof(OnAbilityDelayDone),

        typeof(OnTimelineShift),
        typeof(OnTimelineShiftDone),
    };
    
    /// <summary>
    /// Non-combat event types, limited to expression calls, branching and debug messages, that fill
    /// CallbackSet's otherEvents array.
    /// </summary>
    public static readonly Type[] SUPPORTED_OTHER_EVENTS = new Type[] {
        typeof(OnArtifactAdd),
        typeof(OnArtifactRemove),
        typeof(OnArtifactChange),
        typeof(OnCharacterAdd),
        typeof(OnTeamMemberRemoved),

        typeof(OnIndividualStatCheck),

        typeof(OnVisitNode),
        typeof(OnMapHeal),
    };
    
    private static XmlSerializer serializer;

    /// <summary>
    /// Each XmlUtil call is passed the allowed item types, the owning types and the member name;
    /// for example the statusEffects member of CombatData accepts CommonStatusEffectConfig and
    /// UnitRefStatusEffectConfig elements.
    /// </summary>
    public static XmlAttributeOverrides CreateOverrides() {
        var overrides = new XmlAttributeOverrides();

        var supportedCombatEffects = new Type[] {
                typeof(AbilityEffect),
                typeof(AbilitySoundEffect),
                typeof(AbilityAnimationEffect),
                typeof(UnitAnimationEffect),
                typeof(EffectReference),
                typeof(BranchingEffect),
                typeof(GameplayEffectCall),
                typeof(ExprEvalCall),
                typeof(EffectDebugMessage),
                typeof(WaitEffect),
        };

        var namedEffects = new Type[] { typeof(NamedEffect) };

        XmlUtil.AddArrayOverrides(overrides, supportedCombatEffects, namedEffects, "effects");
        // Ability phases, event callback sets and branches take the same effect types through the
        // flat variant.
        XmlUtil.AddFlatArrayOverrides(overrides, supportedCombatEffects, new Type[] {typeof(AbilityPhase), typeof(CombatEventCallbacks), typeof(BranchingEffect.Branch)}, "effects");

        XmlUtil.AddFlatArrayOverrides(overrides, supportedCombatEffects, SUPPORTED_COMBAT_EVENTS, "effects");
        // Configuration for events that can use only effects+debug message
        var restrictedCombatEffects = new Type[] {
            typeof(ExprEvalCall),
            typeof(BranchingEffect),
            typeof(EffectDebugMessage)
        };
        XmlUtil.AddFlatArrayOverrides(overrides, restrictedCombatEffects, new Type[] {typeof(MapEventCallbacks)}, "effects");
        XmlUtil.AddFlatArrayOverrides(overrides, restrictedCombatEffects, SUPPORTED_OTHER_EVENTS, "effects");

        // Callbacks from status effects
        XmlUtil.AddArrayOverrides(overrides, new Type[] {typeof(CommonStatusEffectConfig), typeof(UnitRefStatusEffectConfig)}, new Type[] {typeof(CombatData)}, "statusEffects");
        XmlUtil.AddArrayOverrides(overrides, SUPPORTED_COMBAT_EVENTS, new Type[] {typeof(CallbackSet)}, "events");
        XmlUtil.AddArrayOverrides(overrides, SUPPORTED_OTHER_EVENTS, new Type[] {typeof(CallbackSet)}, "otherEvents");
        // The ai member of CombatUnitConfig holds one of the two AI config types as its element.
        XmlUtil.AddFieldElementOverides(overrides, new Type[] {typeof(RandomAIConfig), typeof(StatemachineAiConfig)}, new Type[] {typeof(CombatUnitConfig)}, "ai");

        XmlUtil.MakeVectorOverrides(overrides);

        return overrides;
    }

    public static XmlSerializer Serializer {
        get {
            // Built on first access and reused for every later load.
            if (serializer == null) {
                Type[] types = Array.Empty<Type>();
                var overrides = CreateOverrides();
                serializer = new XmlSerializer(typeof(CombatData), overrides, types, null, null);
                // These handlers throw for anything the types do not map, so a misspelt name stops
                // loading instead of being dropped; Deserialize surfaces the exception wrapped in
                // an InvalidOperationException.
                serializer.UnknownAttribute += (object o, XmlAttributeEventArgs args) => {
                    throw new InvalidDataException($"Unknown attribute {args.Attr.Name} at {args.LineNumber}:{args.LinePosition}");
                };
                serializer.UnknownElement += (object o, XmlElementEventArgs args) => {
                    throw new InvalidDataException($"Unknown element {args.Element.Name} at {args.LineNumber}:{args.LinePosition}, exptected ({args.ExpectedElements})");
                };
                serializer.UnknownNode += (object o, XmlNodeEventArgs args) => {
                    throw new InvalidDataException($"Unknown node {args.Name} at {args.LineNumber}:{args.LinePosition}");
                };
            }
            return serializer;
        }
    }
    public static CombatData LoadData(string data, ContentValidator.ValidationAmount validate = ContentValidator.ValidationAmount.Full, bool finalize = true) {
        // Uses a new PluginObjectDefault as context and no error reporter.
        return LoadData(new StringReader(data), validate, finalize, new PluginObjectDefault(), null);
    }

    public static CombatData LoadData(TextReader textReader, ContentValidator.ValidationAmount validate = ContentValidator.ValidationAmount.Full, bool finalize = true, PluginObject context = null, IErrorReporter errorReporter = null) {
        var reader = XmlReader.Create(textReader, XmlUtil.SafeXmlSetings());
        CombatData data = null;
        try {
            data = (CombatData)Serializer.Deserialize(reader);
            // context must be a PluginObjectDefault or null, since any other PluginObject makes
            // this cast throw; it is set before FinalizeSingle, which reads it.
            data.rootContext = (PluginObjectDefault)context;
            data.FinalizeSingle();
            // With finalize false, abilities, status effects and units stay unfinalized.
            if (finalize) {
                data.FinalizeLoad();
            }
            // The bool Validate returns is discarded, so problems reach only the reporter.
            Validate(data, validate, errorReporter);
        } catch (InvalidOperationException e) {
            Debug.LogWarning($"Combat data parsing failed {e}");
            if (errorReporter != null)
                errorReporter.Warn($"Combat data parsing failed {e}", null);
            throw (e);
        }
        return data;
    }

    public static bool Validate(CombatData data, ContentValidator.ValidationAmount level = ContentValidator.ValidationAmount.Full, IErrorReporter reporter = null) {
        // Without a reporter a LoggingErrorReporter is created; the result is
        // CombatDataValidator's verdict at the given level.
        if (reporter == null) {
            reporter = new LoggingErrorReporter(null, IErrorReporter.Severity.Error, true);
        }
        var validator = new CombatDataValidator(data, level, reporter, null);
        return validator.Validate();
    }
}
}
