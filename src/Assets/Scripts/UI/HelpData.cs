/*
 * Serialized help content: groups of entries, each with a localized name, a short message and a
 * prefab. Each entry's ID is the key name of its localized name entry, resolved lazily from the
 * shared table data and cached. HelpData builds an ID-to-entry dictionary on first lookup and
 * serves GetEntry from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace NorviVan
{
    [Serializable]
    public class HelpEntry
    {
        public LocalizedString name;

        [NonSerialized]
        private string id;

        public bool unlockable;
        public LocalizedString shortMessage;
        
        public RectTransform prefab;
        
        /// <summary>
        /// Resolved once and cached. If the string table cannot be found, the ID becomes an empty
        /// string and is cached as such.
        /// </summary>
        public string ID {
            get
            {
                if (id == null)
                {
                    var data = LocalizationSettings.StringDatabase.GetTable(name.TableReference)?.SharedData;
                    if (data == null)
                    {
                        id = "";
                        return id;
                    }
                    id = name.TableEntryReference.ResolveKeyName(data);
                }

                return id;
            }
        }

        private void OnValidate()
        {
            id = null;
        }
    }

    [Serializable]
    public class HelpGroup
    {
        public LocalizedString name;
        public HelpEntry[] entries;
    }
    
    [CreateAssetMenu(fileName = "HelpData", menuName = "NorviVan/HelpData", order = 0)]
    public class HelpData : ScriptableObject
    {
        public HelpGroup[] groups;

        [NonSerialized]
        private Dictionary<string, HelpEntry> _entryMapping;

        /// <summary>
        /// Built lazily on first access and never rebuilt. Dictionary.Add throws on a duplicate ID
        /// across any of the groups.
        /// </summary>
        private Dictionary<string, HelpEntry> EntryMappign
        {
            get
            {
                if (_entryMapping == null)
                {
                    _entryMapping = new Dictionary<string, HelpEntry>();
                    foreach (var g in groups)
                    {
                        foreach (var e in g.entries)
                        {
                            _entryMapping.Add(e.ID, e);
                        }
                    }
                }

                return _entryMapping;
            }
        }
        

        public HelpEntry GetEntry(string id)
        {
            // Returns null for an unknown id.
            return EntryMappign.GetValueOrDefault(id);
        }
    }
}
