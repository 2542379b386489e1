/*
 * Holds named constants read from XML and exposes them as a read-only, string-keyed lookup of
 * Expression values. Each "v" element becomes a Var, and its value attribute is parsed into an
 * Expression. The dictionary is built lazily from values on first access.
 */
using System;
using System.Xml.Serialization;

namespace NorviVan
{
    public class ConstantBlock : IMinimalDict<string, object>
    {
        [XmlElement("v")] public Var[] values;
        private System.Collections.Generic.Dictionary<string, Var> mapping;

        [Serializable]
        public class Var
        {
            [XmlAttribute] public string name;
            public Expression Value;

            /// <summary>
            /// The value attribute is turned into an Expression on read, and is written back from
            /// the Expression's ToString.
            /// </summary>
            [XmlAttribute("value")]
            public string exprString
            {
                get => Value?.ToString();
                set => Value = new Expression(value);
            }
        }

        private System.Collections.Generic.Dictionary<string, Var> Mapping
        {
            get
            {
                // The dictionary is built only once, so later changes to values are not seen. A
                // null values array gives an empty lookup.
                if (mapping == null)
                {
                    mapping = new System.Collections.Generic.Dictionary<string, Var>();
                    if (values != null)
                        foreach (var value in values)
                            mapping.Add(value.name, value);
                }

                return mapping;
            }
        }

        public object this[string key]
        {
            // An unknown key throws KeyNotFoundException. Use TryGetValue when a key may be
            // absent.
            get => Mapping[key].Value;
            set => throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out object value)
        {
            Var result = null;
            if (Mapping.TryGetValue(key, out result))
            {
                value = result.Value;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public bool ContainsKey(string key)
        {
            return Mapping.ContainsKey(key);
        }

        public object GetValue(string key)
        {
            return Mapping[key].Value;
        }
    }
}
