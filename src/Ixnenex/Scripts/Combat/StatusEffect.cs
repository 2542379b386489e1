/*
 * Defines status effects as a pair of types: a config type mapped to XML through XmlSerializer
 * attributes, and a live effect that holds an amount capped by the config's maxValue. The config's
 * Add either merges a new application into an existing effect or creates a fresh one.
 * CommonStatusEffect registers the config's callbacks against either a combat runner or a session
 * runtime. It builds a list of named constants (the effect, its target, and either combat and
 * random or runtime), and that list also becomes its EvalContext. The registrations returned are
 * kept and released again in the matching Unregister. In combat, the reduce setting can add a
 * listener that lowers the amount by one per tick, or at the start or end of the target unit's
 * turn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using NorviVan;
using static NorviVan.Expression;
using UnityEngine;

namespace NorviVan
{
    /// <summary>
    /// Base for a live effect instance. The host hooks do nothing by default, so a subclass only
    /// overrides the hosts it reacts to.
    /// </summary>
    public abstract class StatusEffect {
        public StatusEffectConfig config;
        public EvalContext evalContext;

        public abstract long Amount { get; set; }

        public StatusEffect(StatusEffectConfig config)
        {
            this.config = config;
        }

        public virtual void Register(RegisteredCallbacks target, CombatRunner runner)
        {
        }

        public virtual void Unregister(RegisteredCallbacks target, CombatRunner runner)
        {
        }

        public virtual void Register(RegisteredCallbacks target, SessionRuntime sessionRuntime)
        {
        }

        public virtual void Unregister(RegisteredCallbacks target, SessionRuntime sessionRuntime)
        {
        }

        /// <summary>
        /// A maxValue of 0 or below means there is no limit, so the effect is never maxed. For
        /// example, with maxValue 3 and Amount 3 this returns true.
        /// </summary>
        public virtual bool Maxed {
            get {
                if (config.maxValue <= 0)
                {
                    return false;
                }
                return Amount >= config.maxValue;
            }
        }
    }

    /// <summary>
    /// Display settings for an effect on the timeline, read from XML attributes. DefaultValue lets
    /// XmlSerializer leave out any field whose value equals the listed default.
    /// </summary>
    public class StatusEffectTimelineVisuals {
        [XmlAttribute]
        [DefaultValue(Position.Auto)]
        public Position position;

        [XmlAttribute]
        [DefaultValue(EndType.Auto)]
        public EndType endType;

        /// <summary>
        /// The initializer matches the DefaultValue, so an attribute that is left out and one that
        /// is omitted on write give the same HoverUnit value.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(ShowWhen.HoverUnit)]
        public ShowWhen showWhen = ShowWhen.HoverUnit;

        [XmlAttribute]
        [DefaultValue(SpaceSlot.None)]
        public SpaceSlot spaceSlot;
        [XmlAttribute]
        [DefaultValue(0)]
        public int priority;

        [XmlAttribute]
        public string sprite;
        [XmlAttribute]
        public string prefab;

        [XmlAttribute]
        [DefaultValue(0)]
        public int y;
        [XmlAttribute]
        [DefaultValue(0)]
        public int x;

        /// <summary>
        /// Derived from x and y. XmlIgnore keeps it out of serialization, so only x and y are
        /// stored.
        /// </summary>
        [XmlIgnore]
        public Vector2 offset {
            get {
                return new Vector2(x, y);
            }
        }

        public enum Position {
            Auto,
            OnTick,
            OnAmountEnd,
        }

        public enum EndType {
            Auto,
            AssumeDoesntStop,
        }

        public enum ShowWhen {
            Always,
            HoverUnit,
            HoverEffect,
        }

        public enum SpaceSlot {
            None,
            Top,
            Bottom,
            Middle,
        }
    }

    /// <summary>
    /// Shared settings for one kind of status effect. Add turns these settings into live
    /// StatusEffect instances.
    /// </summary>
    public abstract class StatusEffectConfig : PluginObjectDefault {
        [DefaultValue(false)]
        public bool hidden = false;

        public enum DisplayStyle
        {
            Default,
            Disabled0,
            DisablePositive,
        }

        public enum AmountDisplay {
            None,
            Auto,
            Always,
            Positive,
        }

        public enum CombineType {
            Add,
            AddMod,
            Max,
            Min,
            Replace,
        }

        public enum ReduceType {
            Tick,
            EndOfTurn,
            StartOfTurn,
            Custom,
        }

        public TagSet tags = new TagSet();

        public LocalizedMessage name; //name of the effect

        public LocalizedMessage description; //description

        public string icon; //sprite path of small icon

        public string bigIcon;

        [DefaultValue(DisplayStyle.Default)]
        public DisplayStyle displayStyle;
        
        [DefaultValue(true)]
        public bool removeOn0 = true;

        /// <summary>
        /// Max value for effect. 0 if no limit
        /// </summary>
        [DefaultValue(0)]
        public long maxValue;

        [DefaultValue(AmountDisplay.Auto)]
        public AmountDisplay amountDisplay = AmountDisplay.Auto;

        /// <summary>
        /// There is no initializer, so this starts at Add, the first enum member, which matches its
        /// DefaultValue.
        /// </summary>
        [DefaultValue(CombineType.Add)]
        public CombineType combineFunction;

        /// <summary>
        /// When this is false, Add never merges, and every application yields a new effect
        /// instance.
        /// </summary>
        [DefaultValue(true)]
        public bool combine = true;
        
        public ConstantBlock constants = new ConstantBlock();

        /// <summary>
        /// Falls back to the raw id when no localized name is set.
        /// </summary>
        [XmlIgnore]
        public string Name {
            get {
                if (name != null)
                {
                    return name.GetLocalizedString();
                }

                return id;
            }
        }

        /// <summary>
        /// With Custom, Register adds no automatic reduction listener, so the amount changes only
        /// through callbacks or other code.
        /// </summary>
        [DefaultValue(ReduceType.Custom)]
        public ReduceType reduce = ReduceType.Custom;

        public CallbackSet callbacks = new CallbackSet();

        [XmlElement("timelineVisual")]
        public StatusEffectTimelineVisuals[] timelineVisuals;

        /// <summary>
        /// Decides whether the count is drawn. Auto hides 0 and 1, so a single stack shows only the
        /// icon; Always shows 0 but not negatives. For example, an amount of 1 gives false under
        /// Auto and true under Positive.
        /// </summary>
        public bool ShouldShowAmount(long amount) {
            switch (amountDisplay) {
                case AmountDisplay.Auto:
                    return amount > 1;
                case AmountDisplay.None:
                    return false;
                case AmountDisplay.Always:
                    return amount >= 0;
                case AmountDisplay.Positive:
                    return amount > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the effect the target should hold: either oldEffect updated in place or a newly
        /// created instance.
        /// </summary>
        public abstract StatusEffect Add(RegisteredCallbacks target, long t0, long amount, StatusEffect oldEffect = null, AbilityInvocation call = null);

        /// <summary>
        /// Gives the localized messages ids under "StatusEffect/" plus ID; for an ID of "burn" the
        /// prefix is "StatusEffect/burn". The null-conditional calls skip a name or description
        /// that is not set.
        /// </summary>
        public void FinalizeLoad() {
            string prefix = "StatusEffect/" + ID;
            description?.IdFixup(prefix, "description");
            name?.IdFixup(prefix, "name");
        }
    }

    public class CommonStatusEffect : StatusEffect {
        internal long amount;
        /// <summary>
        /// Set once in the constructor. Combine does not touch it, so it keeps the tick of the
        /// first application.
        /// </summary>
        private int tickFirstApply;
        /// <summary>
        /// Combat and session registrations are kept in separate lists, so each Unregister overload
        /// releases only its own host's set. Each list is filled by the matching Register, which
        /// must run first.
        /// </summary>
        private List<EventRegistration> unregisterList = null;
        private List<EventRegistration> mapUnregisterList = null;

        /// <summary>
        /// The setter clamps only from above, and only when maxValue is positive; for example,
        /// maxValue 5 and a value of 8 give 5. Negative values are kept as they are.
        /// </summary>
        public override long Amount {
            get => amount;
            set {
                amount = value;
                if(Config != null && Config.maxValue > 0) {
                    amount = Math.Min(Config.maxValue, amount);
                }
            }
        }

        public int FirstApplyTick => tickFirstApply;

        public CommonStatusEffect(CommonStatusEffectConfig config, long amount, int currentTick) : base(config)
        {
            // Assigning through the property means the starting amount is clamped as well.
            Amount = amount;
            this.tickFirstApply = currentTick;
        }

        public CommonStatusEffectConfig Config {
            get {
                return (CommonStatusEffectConfig)config;
            }
        }

        /// <summary>
        /// Merges a new application into this effect according to the config's combineFunction,
        /// then the Amount setter applies the max clamp.
        /// </summary>
        public void Combine(long amount)
        {
            switch (Config.combineFunction)
            {
                case StatusEffectConfig.CombineType.Add:
                    Amount = Amount + amount;
                    break;
                case StatusEffectConfig.CombineType.AddMod:
                    // Wraps within 0..maxValue. For example, with maxValue 3, Amount 2 plus 3
                    // gives 5 % 4 = 1. With maxValue 0 the modulus is 1, so the result is always
                    // 0.
                    Amount = (Amount + amount) % (Config.maxValue + 1);
                    break;
                case StatusEffectConfig.CombineType.Max:
                    Amount = Math.Max(amount, this.amount);
                    break;
                case StatusEffectConfig.CombineType.Min:
                    Amount = Math.Min(amount, this.amount);
                    break;
                case StatusEffectConfig.CombineType.Replace:
                    Amount = amount;
                    break;
                default:
                    break;
            }
        }

        public override void Register(RegisteredCallbacks target, CombatRunner runner)
        {
            base.Register(target, runner);

            // One constants list feeds both callback registration and the EvalContext, so
            // callbacks and expressions see the same names.
            var constants = new List<(string, object)>() {
                ("statusEffect", this),
            };

            // A CombatUnit host is exposed as effectTarget, and any other host as
            // effectTargetContainer. Expressions must use the name that matches the kind of host.
            var unit = target.contextObject as CombatUnit;
            if (unit != null)
            {
                constants.Add(("effectTarget", unit));
            }
            else
            {
                constants.Add(("effectTargetContainer", target));
            }

            constants.Add(("combat", runner));
            constants.Add(("random", runner.random));

            // The registrations returned are stored, and the reduce listeners below are appended
            // to the same list, so one Unregister pass removes them all.
            unregisterList = config.callbacks.Register(runner, target, constants);

            evalContext = new EvalContext(constants, null);

            switch (Config.reduce)
            {
                // The turn-based reduce types need a unit. On a non-unit host no listener is
                // added, and the effect is not reduced automatically.
                case StatusEffectConfig.ReduceType.StartOfTurn:
                    if (unit != null)
                    {
                        unregisterList.Add(new ListenerHolder<TurnStartEvent>(runner.events.AddListener<TurnStartEvent>((o, ev) =>
                        {
                            // Turn events arrive for every unit, so only the turn of the unit
                            // holding this effect lowers it.
                            if (ev.unit == unit)
                            {
                                runner.ReduceEffect(unit, this, 1);
                            }
                        })));
                    }
                    break;
                case StatusEffectConfig.ReduceType.Tick:
                    // Fires on every tick whatever the host. ReduceObjEffect receives the
                    // container and a unit that is null on non-unit hosts.
                    unregisterList.Add(new ListenerHolder<TickEvent>(runner.events.AddListener<TickEvent>((o, ev) =>
                    {
                        runner.ReduceObjEffect(target, unit, this, 1);
                    })));
                    break;
                case StatusEffectConfig.ReduceType.EndOfTurn:
                    if (unit != null)
                    {
                        unregisterList.Add(new ListenerHolder<TurnEndEvent>(runner.events.AddListener<TurnEndEvent>((o, ev) =>
                        {
                            if (ev.unit == unit)
                            {
                                runner.ReduceEffect(unit, this, 1);
                            }
                        })));
                    }
                    break;
                default:
                    break;
            }
        }

        public override void Unregister(RegisteredCallbacks target, CombatRunner runner)
        {
            base.Unregister(target, runner);
            
            // Walks the list that Register(target, runner) filled. Calling this without that
            // earlier Register has no list to walk.
            foreach (var registrations in unregisterList)
            {
                registrations.Unregister(runner.events);
            }
        }
        /// <summary>
        /// The session host never provides a unit, and it exposes runtime instead of combat and
        /// random. No reduce listeners are added here, so the reduce types act only in combat.
        /// </summary>
        public override void Register(RegisteredCallbacks target, SessionRuntime sesionRuntime)
        {
            base.Register(target, sesionRuntime);

            var constants = new List<(string, object)>() {
                ("statusEffect", this),
            };

            constants.Add(("effectTargetContainer", target));

            constants.Add(("runtime", sesionRuntime));

            mapUnregisterList = config.callbacks.Register(sesionRuntime, target, constants);

            // Map builtins are used here, where the combat context passes null builtins.
            evalContext = new EvalContext(constants, builtins: ExpressionRootVars.MAP_BUILTINS);
        }
        public override void Unregister(RegisteredCallbacks target, SessionRuntime sessionRuntime)
        {
            base.Unregister(target, sessionRuntime);
            // Releases the registrations made by the session-runtime Register.
            foreach (var registrations in mapUnregisterList)
            {
                registrations.Unregister(sessionRuntime.events);
            }
        }
    }

    [Serializable]
    [XmlType("StatusEffect")]
    public class CommonStatusEffectConfig : StatusEffectConfig {
        /// <summary>
        /// Merges into oldEffect only when combining is enabled, and oldEffect must then be a
        /// CommonStatusEffect for the cast to succeed. t0 is narrowed to int and becomes the
        /// first-apply tick of a new effect.
        /// </summary>
        public override StatusEffect Add(RegisteredCallbacks target, long t0, long amount, StatusEffect oldEffect = null, AbilityInvocation call = null)
        {
            CommonStatusEffect effect;
            if (oldEffect != null && combine)
            {
                effect = (CommonStatusEffect)oldEffect;
                effect.Combine(amount);
            }
            else
            {
                effect = new CommonStatusEffect(this, amount, (int)t0);
            }
            return effect;
        }
    }
}
