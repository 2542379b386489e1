using System;

namespace Blackjack
{
    /// <summary>Marks a type for the generated documentation, under the given section.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
    public class DocumentableAttribute : Attribute
    {
        public readonly string section;

        public DocumentableAttribute(string section)
        {
            this.section = section;
        }
    }

    /// <summary>The label an enum value is known by in content and documentation.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class LabeledEnumAttribute : Attribute
    {
        public readonly string label;

        public LabeledEnumAttribute(string label)
        {
            this.label = label;
        }
    }
}

namespace NorviVan
{
    /// <summary>The localization key prefix and id of an enum value, e.g. "archetype:tank".</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class LocalizationMetadataAttribute : Attribute
    {
        public readonly string key;

        public LocalizationMetadataAttribute(string key)
        {
            this.key = key;
        }
    }
}
