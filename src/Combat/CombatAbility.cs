/*
 * Defines the XML-loaded data for a combat ability: display data, targeting settings,
 * expression-valued numbers and six phases of effects, plus a projectile description and a
 * side/position pair. Shorthand XML attributes on AbilityPhase are turned into effect objects by
 * their setters and appended to the phase's effect list as the serializer reads them. After
 * loading, FinalizeLoad must run to fix localization ids and fill in default targets and animation
 * positions in place. Copy gives a clone with its own expressions and tags. Targeting reads an
 * ability's targeting type and target amount to decide how many targets must be picked.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorviVan {
// for displays
public class ProjectileIO {
    public enum Trajectory {
        Line,
        Arc,
        ArcAuto,
    }
    
    [XmlAttribute]
    public string sprite;
    
    [XmlAttribute]
    public string animation;
    
    [XmlAttribute]
    public Trajectory trajectory;
    
    [XmlAttribute]
    public float rotationPeriod;
    
    [XmlAttribute]
    public float time = 1.0f;
    
    [XmlAttribute]
    public float h = 10.0f;
    
    [XmlAttribute]
    public BodyRegion sourcePosition = BodyRegion.Weapon;
    
    [XmlAttribute]
    public BodyRegion targetPosition = BodyRegion.Middle;
    
    [XmlAttribute]
    public bool blocking = true;
}


public static class Targeting {
    
    /// <summary>
    /// Returns 1 whatever the call holds.
    /// </summary>
    public static int MinAmountToSelect(AbilityInvocation call) {
        return 1;
    }
    
    /// <summary>
    /// Self and Auto need no picked targets (0), and any type with the TargetRelBase flag needs
    /// exactly one. Every other type evaluates the ability's targetAmount in the runner's context
    /// for this call and truncates it to int, so "3" gives 3. Self and Auto are matched by
    /// equality, so a value combining them with other flags falls through to the later checks.
    /// </summary>
    public static int AmountTargetsToSelect(CombatRunner runner, AbilityInvocation call) {
        if (call.ability.targetingType == TargetingType.Self || 
            call.ability.targetingType ==  TargetingType.Auto) {
            return 0;
        }
        var copy = call.ability.targetingType;
        if (copy.HasFlag(TargetingType.TargetRelBase)) {
            return 1;
        }
        return (int) call.ability.targetAmount.Int(runner.ExpressionContext(call));
    }
}

/// <summary>
/// Instances are filled by the XML serializer and changed in place by FinalizeLoad, so a loaded
/// ability is not complete until that call.
/// </summary>
public class CombatAbility : PluginObjectDefault {
    public LocalizedMessage name;
    public LocalizedMessage description;
    public AssetReference<UnityEngine.Sprite> icon;
    
    public enum Type {
        Attack,
        Heal,
        Buff,
        Debuff,
        /// <summary>
        /// Requires onSelect handler
        /// </summary>
        Other
    }
    public string handler = "default";
    
    public Type type = Type.Other;
    [XmlArrayItem("upgrade")]
    public string[] upgrades;
    
    public TagSet tags = new TagSet();
    
    public AllowedTargets targets;
    public TargetingType targetingType;
    /// <summary>
    /// Defaults to a constant 1, so an ability that omits targetAmount selects one target when
    /// Targeting reaches the expression.
    /// </summary>
    public Expression targetAmount = new (1);
    
    /// <summary>
    /// Write-only bridge: the getter returns null so nothing is written back, and setting a
    /// non-null value replaces targetFilter with the built filters, while null keeps the empty
    /// default.
    /// </summary>
    [XmlElement("targetFilter")]
    public XmlCombatFilters xmlTargetFilter {
        get => null;
        set {
            if (value != null) {
                this.targetFilter = value.BuildFilters();
            }
        }
    }
    [XmlIgnore]
    public CombatFilters targetFilter = new ();
    
    public Expression delay = new(0);
    public Expression delayAfter = new(0);
    
    public Expression amount = new(0);
    /// <summary>
    /// Defaults to a constant 1.
    /// </summary>
    public Expression repeat = new(1);
    
    public enum RepeatPattern {
        Normal,
        Attack1HitP,
        Attack1HitS,
    }
    public RepeatPattern repeatPattern = RepeatPattern.Normal;
    
    /// <summary>
    /// Every phase starts as an empty AbilityPhase, and ApplyDefaults walks each phase's effect
    /// list without a null check.
    /// </summary>
    public AbilityPhase windup = new AbilityPhase();
    public AbilityPhase prepare = new AbilityPhase();
    public AbilityPhase attack = new AbilityPhase();
    public AbilityPhase hit = new AbilityPhase();
    public AbilityPhase cleanup = new AbilityPhase();
    public AbilityPhase failed = new AbilityPhase();
    
    public bool instant = false;
    
    public ConstantBlock constants = new ConstantBlock();

    /// <summary>
    /// Falls back to the raw id when no localized name was loaded.
    /// </summary>
    public string LocalizedName {
        get {
            if (this.name != null) {
                return this.name.GetLocalizedString();
            } else {
                return this.id;
            }
        }
    }
    
    public string previewAmountFormula = null;

    public ProjectileIO projectile;

    private static bool TargetEnemyDefault(Type type) {
        return type == Type.Attack || type == Type.Debuff;
    }
    private static bool TargetFriendylDefault(Type type) {
        return !TargetEnemyDefault(type);
    }
    /// <summary>
    /// MemberwiseClone shares every reference field. Only tags, targetAmount, delay, delayAfter,
    /// amount and repeat are replaced with copies, so the phases, targetFilter, constants, name,
    /// description and projectile stay shared with the original, and changes to them show in both.
    /// </summary>
    public CombatAbility Copy() {
        CombatAbility copy = (CombatAbility) this.MemberwiseClone();
        
        copy.tags = this.tags?.DeepCopy();
        
        copy.targetAmount = this.targetAmount?.Copy();
        
        copy.delay = this.delay?.Copy();
        copy.delayAfter = this.delayAfter?.Copy();
        
        copy.amount = this.amount?.Copy();
        
        copy.repeat = this.repeat?.Copy();
        return copy;
    }
    
    /// <summary>
    /// Replaces a Default position on unit and ability animation effects with Source when
    /// defaultSelf is true, and with Target otherwise. Explicit positions and other effect types
    /// are left alone.
    /// </summary>
    private void ApplyDefaults(AbilityPhase phase, bool defaultSelf) {
        foreach (AbilityEffect effect in phase.effects) {
            CombatAnimationPosition defaultPos = defaultSelf ? CombatAnimationPosition.Source : CombatAnimationPosition.Target;
            
            if (effect is AbilityAnimationEffect abilityAnimationEffect) {
                if (abilityAnimationEffect.position == CombatAnimationPosition.Default) {
                    abilityAnimationEffect.position = defaultPos;
                }
            }
            if (effect is UnitAnimationEffect unitAnimationEffect) {
                if (unitAnimationEffect.position == CombatAnimationPosition.Default) {
                    unitAnimationEffect.position = defaultPos;
                }
            }
        }
    }
    /// <summary>
    /// When targets is Default, Attack and Debuff become Enemy and every other type becomes
    /// Friendly, since the second test is the negation of the first. Prepare, attack, windup and
    /// failed animations then default to the source, and hit and cleanup to the target. Running it
    /// again changes nothing, because only Default values are rewritten.
    /// </summary>
    public void ApplyDefaults() {
        if (this.targets == AllowedTargets.Default) {
            if (TargetEnemyDefault(this.type)) {
                this.targets = AllowedTargets.Enemy;
            } else if (TargetFriendylDefault(this.type)) {
                this.targets = AllowedTargets.Friendly;
            }
        }
        this.ApplyDefaults(this.prepare, true);
        this.ApplyDefaults(this.attack, true);
        this.ApplyDefaults(this.hit, false);
        this.ApplyDefaults(this.cleanup, false);
        this.ApplyDefaults(this.windup, true);
        this.ApplyDefaults(this.failed, true);
    }

    public enum ShowIconType {
        Auto,
        Preferred
    }
    public ShowIconType showIconType = ShowIconType.Auto;
    
    /// <summary>
    /// For ID "fireball" the prefix is "Ability/fireball", passed with the keys "description" and
    /// "name". Either message may be null and is then skipped.
    /// </summary>
    public void IdFixup() {
        string prefix = "Ability/" + this.ID;
        
        this.description?.IdFixup(prefix, "description");
        this.name?.IdFixup(prefix, "name");
    }

    /// <summary>
    ///  Must be called before this.id is needed!
    ///  Fixes up localization ids and applies defaults.
    /// </summary>
    public void FinalizeLoad() {
        this.IdFixup();
        ApplyDefaults();
    }

    /// <summary>
    /// An explicit previewAmountFormula string wins. Otherwise the amount expression is
    /// pretty-printed with the given context.
    /// </summary>
    public string GetPreviewAmountFormula(Expression.EvalContext evalContext) {
        if (this.previewAmountFormula != null) {
            return this.previewAmountFormula;
        }
        return ExpressionSimplifier.PretyPrintFormula(this.amount, evalContext); 
    }
}

/// <summary>
/// Each shortcut attribute setter below appends a new effect to effects, so one XML attribute
/// becomes one extra entry beside those listed in the effects element.
/// </summary>
public class AbilityPhase {
    public List<AbilityEffect> effects = new List<AbilityEffect>();
    [XmlIgnore]
    public string sourceAnim;
    
    /// <summary>
    /// Each assignment adds another UnitAnimationEffect at the source, so setting it twice yields
    /// two animation effects.
    /// </summary>
    [XmlAttribute("sourceAnim")]
    public string sourceAnimApply {
        get => this.sourceAnim;
        set {
            UnitAnimationEffect effect = new UnitAnimationEffect();
            effect.position = CombatAnimationPosition.Source;
            effect.name = value;
            this.sourceAnim = value;
            this.effects.Add(effect);
        }
    }
    
    [XmlIgnore]
    public string targetAnim;
    
    [XmlAttribute("targetAnim")]
    public string targetAnimApply {
        get => this.targetAnim;
        set {
            UnitAnimationEffect effect = new UnitAnimationEffect();
            effect.position = CombatAnimationPosition.Target;
            effect.name = value;
            this.targetAnim = value;
            this.effects.Add(effect);
        }
    }
    
    [XmlIgnore]
    string basicSoundClip = null;

    /// <summary>
    /// Only the first assignment, while no clip is stored, adds a sound effect with automatic pitch
    /// randomization. Later assignments change only the stored name, not the clip of the effect
    /// already added.
    /// </summary>
    [XmlAttribute]
    public string sound {
        get => this.basicSoundClip;
        set {
            if (this.basicSoundClip == null) {
                AbilitySoundEffect effect = new AbilitySoundEffect();
                effect.clip = value;
                effect.autoRandom = true;
                this.effects.Add(effect);
            }
            this.basicSoundClip = value;
        }
    }
    
    /// <summary>
    /// Write-only: the getter returns null, and each value set appends a GameplayEffectCall with
    /// that id.
    /// </summary>
    [XmlAttribute("do")]
    public string DoShortcut {
        get => null;
        set {
            GameplayEffectCall effect = new GameplayEffectCall();
            effect.id = value;
            this.effects.Add(effect);
        }
    }
    
    /// <summary>
    /// Write-only: each value set appends an EffectReference with that id.
    /// </summary>
    [XmlAttribute("ref")]
    public string RefShortcut {
        get => null;
        set {
            EffectReference effect = new EffectReference();
            effect.id = value;
            this.effects.Add(effect);
        }
    }

    [XmlIgnore]
    public Expression condition;
    /// <summary>
    /// The getter returns the source text or null. The setter parses the text into a new
    /// Expression.
    /// </summary>
    [XmlAttribute("condition")]
    public string ConditionString {
        get {
            return condition?.ExpressionText;
        }
        set {
            condition = new Expression(value);
        }
    }
}

/// <summary>
/// Holds a side index and a position index, where a negative value in either field means unset.
/// </summary>
public struct SidePos {
    public int side;
    public int pos;

    public SidePos(int side, int pos) {
        this.side = side;
        this.pos = pos;
    }
    
    /// <summary>
    /// True if either field is negative, so (0, -1) counts as unset.
    /// </summary>
    public bool Unset => side < 0 || pos < 0;
    
    public static SidePos NewUnset => new SidePos(-1, -1);
}
}
