/*
 * Holds the combat content read from XML: abilities, backgrounds, named and status effects, units,
 * encounters, systems, artifacts, animations and scenarios. Several collections live in ObjectList
 * containers marked XmlIgnore, and the serializer reaches them through array properties that read
 * and write their items. CombatDataReader deserializes an instance and sets rootContext. It then
 * calls FinalizeSingle to tag entries with that context's source and, when asked, FinalizeLoad to
 * finalize abilities and status effects and resolve units against the whole set. Merge folds
 * another instance's collections into this one, and id lookups use dictionaries built lazily from
 * the arrays.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
using NorviVan;

namespace NorviVan {
public class CombatData
{
    public CombatAbility[] abilities = new CombatAbility[]{};
    /// <summary>
    /// The serializer reads and writes backgrounds through this property, and the setter replaces
    /// the ObjectList's items, so backgrounds must be non-null when XML is read.
    /// </summary>
    [XmlArray("backgrounds")]
    [XmlArrayItem("background")]
    public BackgroundConfig[] backgroundList {
        get {return backgrounds?.items;}
        set {backgrounds.items = value;}
    }
    [XmlIgnore]
    public ObjectList<BackgroundConfig> backgrounds = new ObjectList<BackgroundConfig>();

    public NamedEffect[] effects = new NamedEffect[]{};
    public StatusEffectConfig[] statusEffects = new StatusEffectConfig[]{};

    [XmlIgnore]
    public ObjectList<CombatUnitConfig> units = new ObjectList<CombatUnitConfig>();
    [XmlArrayItem(typeof(CombatUnitConfig))]
    [XmlArray("units")]
    public CombatUnitConfig[] unitList {
        get {return units?.items;}
        set {units.items = value;}
    }

    [XmlIgnore]
    public ObjectList<CombatEncounter> encounters = new ObjectList<CombatEncounter>();
    [XmlArrayItem(typeof(CombatEncounter))]
    [XmlArray("encounters")]
    public CombatEncounter[] encounterList {
        get {return encounters?.items;}
        set {encounters.items = value;}
    }

    /// <summary>
    /// Each system is an element whose text is its id; Merge turns this list into arrays and back.
    /// </summary>
    [XmlArrayItem("system")]
    public List<CombatSystem> systems = new List<CombatSystem>();

    [XmlIgnore]
    public ObjectList<Artifact> artifacts = new ObjectList<Artifact>();
    [XmlArray("artifacts")]
    public Artifact[] artifactList {
        get {return artifacts?.items;}
        set {artifacts.items = value;}
    }

    /// <summary>
    /// Set by CombatDataReader before FinalizeSingle; while it is null FinalizeSingle tags nothing.
    /// </summary>
    [XmlIgnore]
    public PluginObjectDefault rootContext;

    [XmlArrayItem("animation")]
    public XmlAnimationDescr[] animations;
    [XmlIgnore]
    private Dictionary<string, XmlAnimationDescr> animationById;

    [XmlIgnore]
    private Dictionary<string, CombatAbility> abilityById;
    [XmlIgnore]
    public Dictionary<string, CombatAbility> AbilityById {
        // The map is rebuilt when missing or when its count differs from abilities.Length.
        // Duplicate ids keep the last ability and leave Count below Length, so such data rebuilds
        // the map on every access. A new array of equal length is not noticed until ResetCache;
        // replacing 3 abilities with 3 others keeps the old map.
        get {
            if (abilityById == null || abilityById.Count != abilities.Length) {
                abilityById = new Dictionary<string, CombatAbility>();
                foreach (var ability in abilities) {
                    abilityById[ability.id] = ability;
                }
            }
            return abilityById;
        }
    }
    [XmlIgnore]
    public Dictionary<string, XmlAnimationDescr> AnimationById {
        get {
            // A null animations array counts as length 0, so with no animations the map is built
            // once and stays empty.
            if (animationById == null || animationById.Count != (animations?.Length ?? 0)) {
                animationById = new Dictionary<string, XmlAnimationDescr>();
                foreach (var animation in animations ?? new XmlAnimationDescr[]{}) {
                    animationById[animation.id] = animation;
                }
            }
            return animationById;
        }
    }

    // Function that clears the caches
    public void ResetCache() {
        // Only the ability and animation maps are cleared here; the effect and status effect maps
        // are rebuilt only on a count change.
        abilityById = null;
        animationById = null;
    }

    [XmlIgnore]
    private Dictionary<string, NamedEffect> effectById;

    [XmlIgnore]
    public Dictionary<string, NamedEffect> EffectById {
        get {
            // Unlike AbilityById, duplicate effect ids make Add throw ArgumentException while the
            // map is built.
            if (effectById == null || effectById.Count != effects.Length) {
                effectById = new Dictionary<string, NamedEffect>();
                foreach (var effect in effects) {
                    effectById.Add(effect.id, effect);
                }
            }
            return effectById;
        }
    }
    public bool NamedEffectsContains(string id) {
        return EffectById.ContainsKey(id);
    }
    /// <summary>
    /// Returns null for an unknown id, because TryGetValue leaves res at its default.
    /// </summary>
    public NamedEffect GetNamedEffect(string id) {
        NamedEffect res;
        EffectById.TryGetValue(id, out res);
        return res;
    }

    /// <summary>
    /// Falls back to the raw id when no unit has it or the unit's NameWithFallback is null; an
    /// unknown "x" returns "x".
    /// </summary>
    public string GetLocalizedCharacterName(string characterID) {
        var charConfig = units.ItemById(characterID);
        return charConfig?.NameWithFallback ?? characterID;
    }

    [XmlIgnore]
    private Dictionary<string, StatusEffectConfig> statusEffectByid;
    [XmlIgnore]
    public Dictionary<string, StatusEffectConfig> StatusEffectById {
        get {
            // As with effects, a duplicate status effect id makes Add throw while building.
            if (statusEffectByid == null || statusEffectByid.Count != statusEffects.Length) {
                statusEffectByid = new Dictionary<string, StatusEffectConfig>();
                foreach (var item in statusEffects) {
                    statusEffectByid.Add(item.id, item);
                }
            }
            return statusEffectByid;
        }
    }

    [XmlArray("scenarios")]
    public CampaignRules[] scenarioList {
        get {return scenarios?.items;}
        set {scenarios.items = value;}
    }
    [XmlIgnore]
    public ObjectList<CampaignRules> scenarios = new ObjectList<CampaignRules>();

    /// <summary>
    /// Replaces each collection with the MergeCollection result of this instance's entries and
    /// additionalData's, passing a label and, for abilities, animations, named effects and status
    /// effects, the cached id map, which may still be null.
    /// </summary>
    public void Merge(CombatData additionalData) {
        abilities = this.abilities.MergeCollection(additionalData.abilities, "ability", abilityById);
        animations = this.animations.MergeCollection(additionalData.animations, "animation", animationById);
        backgroundList = this.backgroundList.MergeCollection(additionalData.backgroundList, "background", null);
        effects = this.effects.MergeCollection(additionalData.effects, "Named effect", effectById);
        statusEffects = this.statusEffects.MergeCollection(additionalData.statusEffects, "status effect", statusEffectByid);
        unitList = this.unitList.MergeCollection(additionalData.unitList, "units", null);
        // systems is a List, so it is turned into arrays for MergeCollection and back into a new
        // List.
        systems = this.systems.ToArray().MergeCollection(additionalData.systems.ToArray(), "systems", null).ToList();
        artifactList = this.artifactList.MergeCollection(additionalData.artifactList, "artifact", null);
        scenarioList = this.scenarioList.MergeCollection(additionalData.scenarioList, "scenario", null);
        encounterList = this.encounterList.MergeCollection(additionalData.encounterList, "encounter", null);
    }

    /// <summary>
    /// Stamps each unit, status effect, ability, encounter, artifact and system with
    /// rootContext.source1; backgrounds, named effects, animations and scenarios are not tagged.
    /// </summary>
    public void FinalizeSingle(){
        foreach (var config in units.items) {
            if (rootContext != null)
                config.AddSource(rootContext.source1);
        }
        foreach (var effect in statusEffects) {
            if (rootContext != null)
                effect.AddSource(rootContext.source1);
        }
        foreach (var ability in abilities) {
            if (rootContext != null)
                ability.AddSource(rootContext.source1);
        }
        foreach (var encounter in encounters.items) {
            if (rootContext != null)
                encounter.AddSource(rootContext.source1);
        }
        // artifacts and systems are null-checked before their loops, unlike the other collections.
        if (artifacts?.items != null) {
            foreach (var artifact in artifacts.items) {
                if (rootContext != null)
                    artifact.AddSource(rootContext.source1);
            }
        }
        if (systems != null) {
            foreach (var sys in systems) {
                if (rootContext != null)
                    sys.AddSource(rootContext.source1);
            }
        }
    }

    /// <summary>
    /// Units resolve against this whole CombatData, so this runs once everything they may refer to
    /// is present.
    /// </summary>
    public void FinalizeLoad() {
        foreach (var ability in abilities) {
            ability.FinalizeLoad();
        }
        foreach (var effect in statusEffects) {
            effect.FinalizeLoad();
        }
        // Keys are copied with ToArray so the loop does not enumerate the live key collection
        // while Resolve runs; RefreshFromMapping is then called once after every unit is resolved.
        foreach (var unit in units.Mapping.Keys.ToArray()) {
            units.Mapping[unit].Resolve(this);
        }
        units.RefreshFromMapping();
    }

    /// <summary>
    /// A combat system entry keyed by its element text; ID exposes that id through IObjectWithId.
    /// </summary>
    public class CombatSystem : PluginObject, IObjectWithId {
        public enum ApplyTo {
            Each,
            Player,
            Enemy,
            Global,
            Token,
        }
        [XmlText]
        public string id;
        [XmlAttribute]
        [DefaultValue(false)]
        public bool persistent;
        /// <summary>
        /// DefaultValue only keeps the serializer from writing Player; the field initializer is
        /// what yields Player when the attribute is absent on read.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(ApplyTo.Player)]
        public ApplyTo applyTo = ApplyTo.Player;
        [XmlIgnore]
        public PluginObjSourceItem source1 { get; set; }
        [XmlIgnore]
        public PluginObjSourceItem source2 { get; set; }
        /// <summary>
        /// As with applyTo, the initializer supplies 1 when the attribute is missing.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(1)]
        public long initialValue = 1;
        public string ID => id;
    }

    /// <summary>
    /// A CombatSystem with extra attributes; randomLoot is true by default through both its
    /// initializer and DefaultValue.
    /// </summary>
    public class Artifact : CombatSystem {
            [XmlAttribute]
            [DefaultValue(0)]
            public int rarity;
            [XmlAttribute]
            [DefaultValue(false)]
            public bool locked;
            [XmlAttribute]
            [DefaultValue(true)]
            public bool randomLoot = true;
        }
    }
}
