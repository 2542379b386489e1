/*
 * Wraps an array of id-bearing objects with a lazily built dictionary from ID to item. Mapping
 * rebuilds the dictionary when it is missing or its count differs from the array length, and the
 * items setter clears it so the next lookup rebuilds.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorviVan
{
    public class ObjectList<T> where T : IObjectWithId {
        public T[] data = new T[0];

        private Dictionary<string, T> itemMapping = null;

        public T[] items {
            get { return data; }
            set {
                if(value == null)
                {
                    data = new T[0];
                }
                else
                {
                    data = value;
                }
                
                itemMapping?.Clear();
            }
        }

        public Dictionary<string, T> MakeMapping() {
            var mapping = new Dictionary<string, T>();
            if(data != null) {
                foreach(var item in data) {
                    // Dictionary.Add throws on a duplicate ID, so IDs in data must be unique.
                    mapping.Add(item.ID, item);
                }
            }

            return mapping;
        }

        public void RefreshFromMapping() {
            // Writes the dictionary values back into the array, with order following the
            // dictionary's enumeration.
            items = new List<T>(Mapping.Values).ToArray();
        }

        [HideInInspector]
        public Dictionary<string, T> Mapping {
            get {
                if(itemMapping == null || itemMapping.Count != data.Length) {
                    itemMapping = MakeMapping();
                }
                return itemMapping;
            }
        }

        public T ItemById(string id) {
            // Returns default(T) when the ID is absent.
            Mapping.TryGetValue(id, out var value);
            return value;
        }
    }
}
