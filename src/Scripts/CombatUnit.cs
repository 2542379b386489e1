/*
 * Holds the numbers behind a combat unit and passes stat changes upward. Each UnitStat keeps a
 * base value, a running modification and a share marked permanent, and reports changes through an
 * internal event. BaseStats owns a sorted table of named stats, relays changes from the main and
 * training stats under their names, and turns gains in free inspiration points into total points.
 * CombatUnit listens to its BaseStats, recomputes maxHealth when toughness changes and forwards
 * each relayed change through its own event. Stat tables are written compactly, and their ranges
 * are restored from the defaults when read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class CombatUnit
    {
        /// <summary>
        /// A unit's team/side index
        /// </summary>
        public int side;
        public const int UNASIGNED_POS = -1;
        /// <summary>
        /// A unit's logical position on a side
        /// </summary>
        public int position = UNASIGNED_POS;

        public int health;
        public int maxHealth;

        public CombatUnitConfig config;

        /// <summary>
        /// A direct reference to a unit's visual drawer component. 
        /// For now, must be created and assigned from outside of the class.
        /// </summary>
        public CombatUnitDrawer ui;

        /// <summary>
        /// Allows to requests intervention into unit ability selection.
        /// After requested ability is used, it will be cleared.
        /// </summary>
        public AbilityInvocation pendingMove;
        /// <summary>
        /// Owns the unit's status effects; each entry pairs with a StatusEffect in Item2, and
        /// lookups and amounts go through it.
        /// </summary>
        public RegisteredCallbacks statusEffect;

        public List<string> abilities;


        /// <summary>
        /// Builds a new SidePos value from side and position on each read.
        /// </summary>
        public SidePos Placement => new() { side = side, pos = position };


        /// <summary>
        /// Starts as a copy of the shared defaults, so a new unit does not change DEFAULT_STATS.
        /// The initializer does not subscribe to it, so StatChanged is forwarded only after the
        /// stats setter or SetStatEvents runs.
        /// </summary>
        private BaseStats _stats = BaseStats.DEFAULT_STATS.Copy();
        public BaseStats stats
        {
            get => _stats; set
            {
                _stats = value;
                SetStatEvents();
            }
        }

        /// <summary>
        /// For example, a maximum of 40 with 25 health gives 15.
        /// </summary>
        public int HealthLost => maxHealth - health;

        public bool aiEnabled = false;
        public UnitAI ai = null;

        public event Action<CombatUnit, string, int> StatChanged;

        public int tickWait = -1;

        public CombatUnit()
        {
            statusEffect = new RegisteredCallbacks(this);
        }

        /// <summary>
        /// maxHealth and health both start at the given value while stats stay at the defaults
        /// (maxHealth 40). The two can differ until UpdateFromStats runs.
        /// </summary>
        public CombatUnit(int side, int health) : this()
        {
            this.side = side;
            maxHealth = health;
            this.health = health;
        }

        /// <summary>
        /// maxHealth follows toughness × 10. Health is lowered to fit but not raised: dropping
        /// toughness from 5 to 4 turns 45/50 into 40/40, while raising toughness leaves health as
        /// it was.
        /// </summary>
        public void UpdateFromStats()
        {
            maxHealth = stats.maxHealth;
            health = Math.Min(health, maxHealth);
        }
        public StatusEffect GetStatusEffect(string needle)
        {
            return statusEffect.GetStatusEffect(needle);
        }

        /// <summary>
        /// With onlyVisible, effects whose config is hidden are dropped; without it, every effect
        /// is returned. Like GetVisibleStatusEffects, it builds a new list on each call.
        /// </summary>
        public List<StatusEffect> GetStatusEffects(bool onlyVisible = false)
        {
            var result = new List<StatusEffect>();
            statusEffect.items.ForEach(x =>
            {
                if (!onlyVisible || !x.Item2.config.hidden)
                    result.Add(x.Item2);
            });
            return result;
        }

        public List<StatusEffect> GetVisibleStatusEffects()
        {
            var result = new List<StatusEffect>();
            foreach(var (_, effect) in statusEffect.items)
            {
                if (!effect.config.hidden)
                    result.Add(effect);
            }
            return result;
        }

        public long StatusAmount(string id)
        {
            return statusEffect.StatusAmount(id);
        }

        public bool Alive => health > 0;

        /// <summary>
        /// Clamped to 0..maxHealth, so 55 with a maximum of 40 stores 40, and -5 stores 0.
        /// </summary>
        public void SetHealth(int value) => health = Math.Clamp(value, 0, maxHealth);

        public void SetEvents()
        {
            SetStatEvents();
        }


        /// <summary>
        /// Removing before adding keeps one handler however often this runs, so calls from both the
        /// stats setter and UpdateCombatUnitFromPC do not double events.
        /// </summary>
        public void SetStatEvents()
        {
            stats.StatChanged -= StatChangedListener;
            stats.StatChanged += StatChangedListener;
        }

        /// <summary>
        /// A toughness change recomputes maxHealth before listeners are told, so handlers see the
        /// updated health cap.
        /// </summary>
        void StatChangedListener(BaseStats sender, string name, int change)
        {
            if (name == BaseStats.NAMES.TOUGHNESS)
                UpdateFromStats();
            StatChanged?.Invoke(this, name, change);
        }

        /// <summary>
        /// Returns true if unit is on the provided side, or if side is -1.
        /// </summary>
        /// <param name="team"></param>
        /// <returns></returns>
        public bool SideMatches(int team)
        {
            return team == -1 || side == team;
        }


        public string BasicDebug()
        {
            return $"unit {config?.id ?? ""} {side}:{position} HP:{health}/{maxHealth}";
        }

        public override string ToString()
        {
            return $"unit[{config?.id ?? ""} {side}:{position}]";
        }
    }

    /// <summary>
    /// One named stat. EffectiveValue is base plus modification, clamped to the stat's range;
    /// permanentModification records the part carried over after combat.
    /// </summary>
    public class UnitStat : IIxnenexSerializable
    {
        public int baseValue = 0;
        public int minValue = 0;
        public int maxValue = 100;
        public int modification = 0;
        public int priceIncrease = 0;

        public int permanentModification = 0;

        /// <summary>
        /// MemberwiseClone copies the event's delegate list, so it is cleared to keep the copy from
        /// notifying the original's subscribers.
        /// </summary>
        public UnitStat Copy()
        {
            var copy = (UnitStat)MemberwiseClone();
            copy.StatChanged = null;
            return copy;
        }

        public int EffectiveValue => Mathf.Clamp(baseValue + modification, minValue, maxValue);
        /// <summary>
        /// Sets the modification so that base plus modification equals value before clamping. Base
        /// 4 with SetValue(7) gives modification 3, fires +3 if it was 0, and returns 7. With
        /// permanent, the whole modification replaces the permanent share; noEvents suppresses only
        /// the notification.
        /// </summary>
        public int SetValue(int value, bool permanent = false, bool noEvents = false)
        {
            int prev = modification;
            modification = value - baseValue;
            if (permanent)
                permanentModification = modification;
            if (prev != modification)
            {
                int delta = modification - prev;
                if (!noEvents)
                    StatChanged?.Invoke(this, delta);
            }
            return EffectiveValue;
        }

        /// <summary>
        /// A zero change does nothing. Unlike SetValue, permanent adds to the permanent share
        /// instead of replacing it, and each non-zero change fires the event.
        /// </summary>
        public void AddChange(int change, bool permanent = false)
        {
            if (change != 0)
            {
                if (permanent)
                    permanentModification += change;
                modification += change;
                StatChanged?.Invoke(this, change);
            }
        }

        internal event Action<UnitStat, int> StatChanged;

        /// <summary>
        /// minValue, maxValue and permanentModification are not written. BaseStats.Read restores
        /// the range from the default table, and Read here does not restore the permanent share.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(baseValue);
            writer.Write(modification);
            writer.Write(priceIncrease);
        }

        public void Read(BinaryReader reader, int saveVer)
        {
            baseValue = reader.ReadInt32();
            modification = reader.ReadInt32();
            // Saves older than version 53 have no priceIncrease field, so it is set to 0 for them.
            if (saveVer >= 53)
                priceIncrease = reader.ReadInt32();
            else
                priceIncrease = 0;
        }

        /// <summary>
        /// The range defaults to 0–100; the parameterless constructor gives base 0 within that
        /// range.
        /// </summary>
        public UnitStat(int value, int minValue = 0, int maxValue = 100)
        {
            this.baseValue = value;
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public UnitStat() : this(0)
        {}

        /// <summary>
        /// True once base plus modification reaches or passes maxValue, since the clamp pins it
        /// there.
        /// </summary>
        public bool IsMaxed()
        {
            return EffectiveValue == maxValue;
        }
    }

    /// <summary>
    /// Only stats named in MAIN_STATS and OTHER_SIGNALED_STATS are relayed through StatChanged.
    /// FREE_INSP changes feed TOTAL_INSP instead, and every other stat changes without notice.
    /// </summary>
    public class BaseStats : IIxnenexSerializable
    {
        public static readonly string[] MAIN_STATS = new string[]
        {
            NAMES.TOUGHNESS,
            NAMES.POWER,
            NAMES.AGILITY,
            NAMES.INTELECT,
            NAMES.ARMOR,
        };

        public static readonly string[] OTHER_SIGNALED_STATS = new string[]
        {
            NAMES.TRAINING_LEVEL
        };

        public static class NAMES
        {
            public const string TOUGHNESS = "toughness";
            public const string POWER = "power";
            public const string AGILITY = "agility";
            public const string INTELECT = "intellect";
            public const string ARMOR = "armor";

            public const string FREE_INSP_POINTS = "FREE_INSP";
            public const string TOTAL_INSP_POINTS = "TOTAL_INSP";
            public const string TRAINING_LEVEL = "TRAINING";
            public const string STATS_GAINED = "SGAIN_TODAY";

            // Temoprary stats
            public const string IDLE_NODES = "IDLE_NODES";
            public const string TRAINING_NODES = "TRAINING_NODES";
            public const string TRAINING_LIMIT_REACHED = "TRAINING_LIMIT";

            // Backwards compatibility
            public const string STRENGTH = "strength";
            public const string SKILL = "skill";

            /// <summary>
            /// The older power names map to the same short label as power.
            /// </summary>
            public static readonly Dictionary<string, string> SHORT_DISPLAY_NAMES = new()
            {
                { TOUGHNESS, "TGH" },
                { POWER, "PWR" },
                { STRENGTH, "PWR" },
                { SKILL, "PWR" },
                { AGILITY, "AGI" },
                { INTELECT, "INT" },
                { ARMOR, "AMR" },
            };
        }

        /// <summary>
        /// Shared default table; Read takes ranges and missing keys from it.
        /// </summary>
        public static readonly BaseStats DEFAULT_STATS = MakeDefaultStats();

        /// <summary>
        /// Each entry is base, min, max. Agility defaults to 5 within 0–10. Toughness cannot go
        /// below 1, so maxHealth is at least 10. TRAINING_LIMIT only ranges over 0 and 1.
        /// </summary>
        private SortedDictionary<string, UnitStat> list = new()
        {
            {NAMES.TOUGHNESS, new UnitStat(4, 1, 100) },
            {NAMES.POWER, new UnitStat(4, 0, 100) },
            {NAMES.AGILITY, new UnitStat(5, 0, 10) },
            {NAMES.INTELECT, new UnitStat(4, 0, 100) },
            {NAMES.ARMOR, new UnitStat(0, 0, 100) },
            {NAMES.FREE_INSP_POINTS, new UnitStat(0, 0, 1000) },
            {NAMES.TOTAL_INSP_POINTS, new UnitStat(0, 0, 1000000) },
            {NAMES.TRAINING_LEVEL, new UnitStat(0, 0, 10) },
            {NAMES.STATS_GAINED, new UnitStat(0, 0, 1000000) },
            {NAMES.IDLE_NODES, new UnitStat(0, 0, 1000000) },
            {NAMES.TRAINING_NODES, new UnitStat(0, 0, 1000000) },
            {NAMES.TRAINING_LIMIT_REACHED, new UnitStat(0, 0, 1) },

            // Backwards compatibility
            {NAMES.STRENGTH, new UnitStat(4, 0, 100) },
            {NAMES.SKILL, new UnitStat(4, 0, 100) },
        };

        /// <summary>
        /// Setters change only the base value and raise no event, while getters return the clamped
        /// effective value. If the base is set to 3 with a modification of 2, the getter reads 5.
        /// </summary>
        public int toughness
        {
            get => GetStatValue(NAMES.TOUGHNESS);
            set => SetStatBaseValue(NAMES.TOUGHNESS, value);
        }
        /// <summary>
        /// Derived from effective toughness: the default 4 gives 40.
        /// </summary>
        [XmlIgnore] public int maxHealth => toughness * 10;
        public int power
        {
            get => GetStatValue(NAMES.POWER);
            set => SetStatBaseValue(NAMES.POWER, value);
        }
        // Backwards compatibility
        public int strength
        {
            get => GetStatValue(NAMES.POWER);
            set => SetStatBaseValue(NAMES.POWER, value);
        }
        public int skill
        {
            get => GetStatValue(NAMES.POWER);
            set => SetStatBaseValue(NAMES.POWER, value);
        }
        public int agility { 
            get => GetStatValue(NAMES.AGILITY);
            set => SetStatBaseValue(NAMES.AGILITY, value);
        }
        public int intellect { 
            get => GetStatValue(NAMES.INTELECT);
            set => SetStatBaseValue(NAMES.INTELECT, value);
        }
        public int armor { 
            get => GetStatValue(NAMES.ARMOR);
            set => SetStatBaseValue(NAMES.ARMOR, value);
        }
        [XmlIgnore] public SortedDictionary<string, UnitStat> List => list;

        public event Action<BaseStats, string, int> StatChanged;

        public UnitStat GetStat(string id) => list.GetValueOrDefault(id);
        public bool HasStat(string id) => list.ContainsKey(id);
        /// <summary>
        /// Unknown ids read as 0, whereas GetStat returns null and the two setters below need the
        /// id to exist.
        /// </summary>
        public int GetStatValue(string id)
        {
            if (!HasStat(id)) 
                return 0;
            return GetStat(id).EffectiveValue;
        }
        public int SetStatBaseValue(string id, int value)
        {
            return GetStat(id).baseValue = value;
        }
        public int SetStatValue(string id, int value, bool permanent = false)
        {
            return GetStat(id).SetValue(value, permanent);
        }

        /// <summary>
        /// The field initializer builds a new table per instance, and the constructor wires its
        /// events.
        /// </summary>
        public BaseStats()
        {
            RefreshEvents();
        }

        /// <summary>
        /// Only gains count: adding 3 free points raises the total by 3, and spending 2 leaves the
        /// total as it was, so TOTAL_INSP tracks points ever received.
        /// </summary>
        private void InspChanged(UnitStat stat, int change)
        {
            if (change > 0)
                list[NAMES.TOTAL_INSP_POINTS].AddChange(change);
        }

        public static BaseStats MakeDefaultStats()
        {
            return new();
        }

        /// <summary>
        /// The constructor wires events to its own new entries, which are then replaced by copies,
        /// so RefreshEvents runs again to subscribe to the copies. Listeners of this instance are
        /// not carried over.
        /// </summary>
        public BaseStats Copy()
        {
            BaseStats result = new BaseStats();
            foreach (var kvp in list)
            {
                result.list[kvp.Key] = kvp.Value.Copy();
            }
            result.StatChanged = null;
            result.RefreshEvents();
            return result;
        }

        /// <summary>
        /// Unsubscribe-then-subscribe keeps one handler per stat across repeated calls. Indexing by
        /// name needs every listed stat to be present, which Read ensures by adding missing default
        /// keys.
        /// </summary>
        void RefreshEvents()
        {
            foreach (var name in MAIN_STATS)
            {
                var stat = list[name];
                stat.StatChanged -= StatChangedListener;
                stat.StatChanged += StatChangedListener;
            }
            foreach (var name in OTHER_SIGNALED_STATS)
            {
                var stat = list[name];
                stat.StatChanged -= StatChangedListener;
                stat.StatChanged += StatChangedListener;
            }

            var free = list[NAMES.FREE_INSP_POINTS];
            free.StatChanged -= InspChanged;
            free.StatChanged += InspChanged;
        }

        public void Write(BinaryWriter writer)
        {
            writer.WriteDict(list);
        }

        /// <summary>
        /// Loaded stats take minValue and maxValue from the defaults because Write does not store
        /// them. Default keys absent from the save are added as copies, and extra keys from the
        /// save are kept. The table then holds new UnitStat objects, so events are wired again.
        /// </summary>
        public void Read(BinaryReader reader, int saveVer)
        {
            Dictionary<string, UnitStat> loaded = reader.ReadSerializableDict<string, UnitStat>(saveVer, DEFAULT_STATS.list.Count * 2 + 10);
            foreach (var (key, defStat) in DEFAULT_STATS.list)
            {
                if (loaded.TryGetValue(key, out var loadedStat))
                {
                    loadedStat.minValue = defStat.minValue;
                    loadedStat.maxValue = defStat.maxValue;
                }
                else
                {
                    loaded.Add(key, defStat.Copy());
                }
            }
            list = new(loaded);
            RefreshEvents();
        }

        /// <summary>
        /// Copies only base values and leaves modifications as they are. Every name in the source
        /// must exist here, or the indexer throws.
        /// </summary>
        public void SyncBaseStatsFrom(BaseStats baseValues)
        {
            foreach (var (name, value) in baseValues.list)
            {
                list[name].baseValue = value.baseValue;
            }
        }

        public bool HaveUnassignedInspirationPoints()
        {
            return GetStatValue(NAMES.FREE_INSP_POINTS) > 0;
        }

        /// <summary>
        /// Use when increasing a permanent stat
        /// </summary>
        public void GiveNormalStat(string id, int value)
        {
            GetStat(id).AddChange(value);
            GetStat(NAMES.STATS_GAINED).AddChange(value);
        }

        /// <summary>
        /// Returns a dictionary of stats with permanent changes
        /// </summary>
        public Dictionary<string, UnitStat> GetPermanentChanges()
        {
            // The returned entries are the live UnitStat objects, not copies.
            Dictionary<string, UnitStat> result = new();
            foreach (var (key, value) in list)
            {
                if (value.permanentModification != 0)
                    result.Add(key, value);
            }
            return result;
        }

        private void StatChangedListener(UnitStat stat, int change)
        {
            // Finds the stat's name by a linear scan matching the object reference, so First
            // throws for a stat not in this table.
            var key = this.list.First(x => x.Value == stat).Key;
            StatChanged?.Invoke(this, key, change);
        }
    }

    /// <summary>
    /// Supplementary information for characters in combat.
    /// </summary>
    [Serializable]
    public class UnitLore
    {
        /// <summary>
        /// With a null default, XmlSerializer leaves the element out when it is unset.
        /// </summary>
        [DefaultValue(null)]
        public string initialEvent;
        public PersistentProgressCollection persistentUnlocks;
        [XmlArrayItem("trait")]
        public string[] characterTraits;
    }
}
