/*
 * Defines a combat unit's configuration as loaded from XML, including inheritance from the unit
 * named by baseUnit. Resolve builds the effective config by resolving the base first, cloning it,
 * laying this config's set fields over it through Merge and storing the result under this id in
 * the unit table. Clone copies collections, so a resolved unit can be changed without altering its
 * base. Visuals holds prefab and portrait data referenced by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{

    /// <summary>
    /// A configuration for the player and enemy units on the combat field that
    /// are not directly specific to their individual stats.
    /// </summary>
    public class CombatUnitConfig : PluginObjectDefault, IObjectWithId, IMergablePluginObject
    {
        public bool playable;

        public Archetype role = Archetype.Other;
        public TagSet tags = new();

        public LocalizedMessage name;
        [XmlAttribute] public string baseUnit;
        /// <summary>
        /// Marks configs produced by Resolve, so resolving one again returns it as is instead of
        /// merging again.
        /// </summary>
        [XmlIgnore] bool baseResolved = false;
        [XmlArrayItem("buff")] public string[] focusBuffs = new string[] { };
        public LocalizedMessage description;

        public BaseStats stats;

        public int maxHealthOverride;

        /// <summary>
        /// Falls back to the raw id when no localized name is set.
        /// </summary>
        public string NameWithFallback
        {
            get
            {
                if (name == null)
                    return id;
                return name.GetLocalizedString(null);
            }
        }

        [XmlArrayItem("variant")]
        public List<string> visualVariants;

        /// <summary>
        /// A positive override wins; otherwise it is toughness × 10 from this config's stats, or 40
        /// from the defaults when there are none.
        /// </summary>
        public int getDefaultMaxHealth()
        {
            if (maxHealthOverride > 0)
                return maxHealthOverride;
            var stats = this.stats;
            if (stats == null)
                stats = BaseStats.MakeDefaultStats();
            return stats.maxHealth;
        }

        [XmlArrayItem("skill")]
        public string[] baseSkills;
        [XmlArrayItem("skill")]
        public string[] unlockableBaseSkills;
        [XmlArrayItem("skill")]
        public string[] skills;

        public UnitLore lore;

        [XmlArrayItem("effect")]
        public StatusEffectApplication[] initialEffects;

        public UnitAiConfig ai;

        public Visuals visuals;

        /// <summary>
        /// Gives localized texts ids under "CombatUnit/" plus id, so id must already be final.
        /// </summary>
        public void FinalizeLoad()
        {
            string desc = "CombatUnit/" + id;
            name?.IdFixup(desc, "name");
            description?.IdFixup(desc, "description");
        }

        public class Visuals : IDeepCopyable<Visuals>
        {
            [XmlIgnore]
            public AssetReference<CombatUnitDrawer> prefab;
            /// <summary>
            /// Setting the attribute creates a new asset reference; reading gives null when there
            /// is none.
            /// </summary>
            [XmlAttribute("prefab")]
            public string prefabPath
            {
                get => prefab?.path;
                set => prefab = new(value);
            }

            [XmlAttribute]
            public string portrait;
            [XmlAttribute]
            public string bigPortrait;


            public Vector2Int baseOffset;
            public Vector2Int weaponPosition;
            public Vector2Int headPosition;

            public XmlAnimationDescr idle;
            public XmlAnimationDescr attack1;
            public XmlAnimationDescr hit;

            public object Clone()
            {
                return DeepCopy();
            }

            public Visuals DeepCopy()
            {
                var self = (Visuals)MemberwiseClone();
                if (idle != null || attack1 != null || hit != null)
                    throw new NotImplementedException();
                return self;
            }

            /// <summary>
            /// Returns null when the prefab cannot be loaded; expects prefab to be set and the
            /// loaded prefab to carry a CombatUnitDrawer.
            /// </summary>
            public Sprite GetIdleSprite(IResourceSource resources)
            {
                var prefab = resources.GetPrefab(this.prefab.path);
                if (prefab != null)
                    return prefab.GetComponent<CombatUnitDrawer>().GetIdleSprite();
                return null;
            }
        }

        /// <summary>
        /// The shallow clone shares name and description, while tags, stats, arrays, ai and visuals
        /// are copied so one base can serve several derived units.
        /// </summary>
        public object Clone()
        {
            CombatUnitConfig config = (CombatUnitConfig)MemberwiseClone();
            config.tags = tags?.DeepCopy();
            config.stats = stats?.Copy();
            config.visualVariants = visualVariants != null ? new(visualVariants) : null;
            config.focusBuffs = Util.CloneArrayConent(focusBuffs);
            config.baseSkills = Util.CloneArrayConent(baseSkills);
            config.unlockableBaseSkills = Util.CloneArrayConent(unlockableBaseSkills);
            config.skills = Util.CloneArrayConent(skills);
            config.lore = null;
            config.initialEffects = Util.CloneArrayConent(initialEffects);
            config.focusBuffs = Util.CloneArrayConent(focusBuffs);
            config.ai = (UnitAiConfig)ai?.Clone();
            config.visuals = visuals?.DeepCopy();
            return config;
        }

        /// <summary>
        /// Recurses through the base chain, and a missing base throws InvalidDataException. The
        /// resolved base is cloned, this config's set fields are merged over the clone, and the
        /// clone replaces this entry in combatData.units, so later lookups return it. A unit with
        /// only a name and baseUnit thus gets the base's stats, skills and visuals under its own
        /// id.
        /// </summary>
        internal CombatUnitConfig Resolve(CombatData combatData)
        {
            if (baseUnit == null || baseResolved)
            {
                FinalizeLoad();
                return this;
            }
            var baseConfig = combatData.units.ItemById(baseUnit);
            if (baseConfig == null)
            {
                throw new InvalidDataException();
            }

            var copy = (CombatUnitConfig)baseConfig.Resolve(combatData).Clone();

            copy.Merge(this);
            // Merge leaves id alone, so without this the copy would keep the base's id.
            copy.id = this.id;
            copy.baseResolved = true;

            FinalizeLoad();

            combatData.units.Mapping[id] = copy;
            return copy;
        }

        /// <summary>
        /// Fields from other replace these only when set: null references, a zero maxHealthOverride
        /// and empty tags keep the current value, while playable is always overwritten. References
        /// are assigned directly, so this config shares objects such as stats with other.
        /// </summary>
        public void Merge(object other)
        {
            CombatUnitConfig cfg = (CombatUnitConfig)other;

            playable = cfg.playable;

            if (cfg.tags != null && !cfg.tags.Empty())
                tags = cfg.tags;
            if (cfg.name != null)
                name = cfg.name;
            if (cfg.description != null)
                description = cfg.description;
            if (cfg.stats != null)
                stats = cfg.stats;
            if (cfg.maxHealthOverride != 0)
                maxHealthOverride = cfg.maxHealthOverride;


            baseSkills = cfg.baseSkills ?? baseSkills;
            unlockableBaseSkills = cfg.unlockableBaseSkills ?? unlockableBaseSkills;
            skills = cfg.skills ?? skills;
            lore = cfg.lore ?? lore;
            initialEffects = cfg.initialEffects ?? initialEffects;
            focusBuffs = cfg.focusBuffs ?? focusBuffs;
            ai = cfg.ai ?? ai;
            visuals = cfg.visuals ?? visuals;
        }
    }
}
