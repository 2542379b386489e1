using System;
using System.Xml.Serialization;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat;
using UnityEngine.Localization.SmartFormat.Core.Extensions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Metadata;
using UnityEngine.Localization.Tables;
using UnityEngine.Localization.SmartFormat.Core.Formatting;

namespace NorviVan {
    /// <summary>
    /// Marks table entries created at runtime from XML fallback text, as opposed to entries
    /// authored in the tables.
    /// </summary>
    [UnityEngine.Localization.Metadata.Metadata(AllowedTypes = MetadataType.SharedTableEntry)]
    [Serializable]
    public class TempLocalizedMessage : UnityEngine.Localization.Metadata.SharedTableEntryMetadata {}

    public static class LocalizedStringExtensions {
        /// <summary>
        /// An empty reference returns an empty string instead of doing a table lookup.
        /// </summary>
        public static string TranslatedOreEmpty(this LocalizedString str){
            if(str.IsEmpty)
                return "";
            return str.GetLocalizedString();
        }
    }
    //Generated on initialization, giving access to localized strings.
    [Serializable]
    public class LocStringSource : ISource {
        public LocStringSource(SmartFormatter formatter) {
            // Registers "." as a selector operator, so format strings can write selectors such as
            // value.loc.
            formatter.Parser.AddOperators(".");
        }

        /// <summary>
        /// For the loc selector on a LocalizedString, the nested string is formatted against the
        /// parent's value. This lets it use the same arguments as the enclosing message.
        /// CurrentValue is restored afterwards so later selectors see the original value.
        /// </summary>
        public bool TryEvaluateSelector(ISelectorInfo selectorInfo) {
            object current = selectorInfo.CurrentValue;
            string selector = selectorInfo.SelectorText;
            if (current is LocalizedString ls && selector == "loc") {
                if (selectorInfo is FormattingInfo formattingInfo && formattingInfo.Parent != null) {
                    FormattingInfo parent = formattingInfo.Parent;
                    object temp = selectorInfo.CurrentValue;
                    formattingInfo.CurrentValue = parent.CurrentValue;
                    selectorInfo.Result = ls.GetSourceValue(selectorInfo);
                    formattingInfo.CurrentValue = temp;
                    return true;
                }

            }
            return false;
        }
    }
    public class LocalizedMessage {
        [XmlAttribute("id")]
        public string id_raw;
        [XmlIgnore]
        private string id_resolved;

        /// <summary>
        /// An explicit XML id or an earlier fixup always wins. Otherwise the id becomes prefix/v,
        /// for example "Items" and "sword" give "Items/sword".
        /// </summary>
        public void IdFixup(string prefix, string v){
            // We must painfully check whether the values are actually unset in XML for some reason,
            // as sometimes they are just NULL and sometimes an empty string ""
            if (!string.IsNullOrEmpty(id_raw) || !string.IsNullOrEmpty(id_resolved)) return;
            id_resolved = prefix + '/' + v;
        }

        [XmlText]
        public string fallback;
        [XmlIgnore]
        public string ID => string.IsNullOrEmpty(id_resolved)?id_raw:id_resolved;

        [XmlIgnore]
        private LocalizedString locString;

        /// <summary>
        /// Static and shared by all messages, so each generated TEMP/n id is distinct within the
        /// process.
        /// </summary>
        private static long tempIdCounter = 0;
        // Look at self, resolve the entry. This can be if the key is unset, or if it's not null, 
        // replacing the entry with the string that exists there.
        private StringTableEntry ResolveFallback(){
            bool isSmartString = (args != null && args.Length > 0);
            //If the ID is empty, replace with a temp ID
            if(string.IsNullOrEmpty(ID)){
                id_resolved = $"TEMP/{tempIdCounter}";
                tempIdCounter++;
            }

            string key = ID;
            if(string.IsNullOrEmpty(key))
                return null;
            // Look for this entry
            var table = LocalizationSettings.StringDatabase.GetTable(LocalizationSettings.StringDatabase.DefaultTable);
            var entry = table.GetEntry(ID);
            if(entry == null){
                // The entry doesn't exist
                // set the entry to the fallback, if it's filled.
                if(fallback == null)
                    return null;
                entry = table.AddEntry(key, fallback.Trim());
                
                entry.AddTagMetadata<TempLocalizedMessage>();
                entry.SharedEntry.Metadata.AddMetadata(new TempLocalizedMessage());
                if(isSmartString)
                    entry.IsSmart = true;
            }
            return entry;
        }
        [XmlIgnore]
        public LocalizedString LocalizedString {
            get {
                // The resolved LocalizedString is cached after the first access. When no entry
                // resolves, an empty LocalizedString is cached instead.
                if (locString != null) return locString;
                var foundValue = ResolveFallback();
                if(foundValue == null || foundValue.Table.SharedData == null){
                    locString = new LocalizedString();
                    return locString;
                }
                locString = new LocalizedString(foundValue.Table.SharedData.TableCollectionNameGuid, foundValue.Key);
                return locString;
            }
        }

        private bool TryExprArg(Expression expr, Expression.EvalContext context, out object result){
            try{
                result = expr.EvalObj(context);
                return true;
            }catch(Exception){
                result = null;
                return false;
            }
        }

        public string GetLocalizedString(Expression.EvalContext context = null){
            // Get the object, make sure that the fallback is properly done in editor time, and not here
            var sTE = ResolveFallback();
            if(sTE == null){
                if(ID != null)
                    return "???";
                return ID;
            }

            // Each argument is tried independently: value expression, then fallback expression,
            // then fallbackString, then "?". One failing argument never stops the others.
            if(args != null && args.Length > 0){
                var formatArgs = new object[args.Length];
                for(int i = 0; i < args.Length; i++){
                    var arg = args[i];

                    try{
                        formatArgs[i] = arg.valueExpr.EvalObj(context);
                    }catch(Exception){
                        if(arg.fallbackExpr == null || !TryExprArg(arg.fallbackExpr, context, out formatArgs[i])){
                            if(!string.IsNullOrEmpty(arg.fallbackString))
                                formatArgs[i] = arg.fallbackString;
                            else
                                formatArgs[i] = "?";
                        }
                    }
                }
                return sTE.GetLocalizedString(formatArgs);
            }
            return sTE.GetLocalizedString();
        }
        /// <summary>
        /// Special arg wrapper for localized text.
        /// 
        /// Localized text is a sort-of extra feature to LocalizedText. Used to mainly provide extra translating (or fallback) functionality for Localized messages,
        /// by entering an LocalizedMessage Xml element as the child of an Arg.
        /// </summary>
        public class Arg {
            [XmlIgnore]
            ///The Expression to be resolved as a value, eg, "State.Get('slun').StringValue". Typically a string
            public Expression valueExpr = null;
            [XmlIgnore]
            ///The Expression to be resolved as a value only if the valueExpr fails, eg, "State.Get('slun').StringValue". Typically a string
            public Expression fallbackExpr = null;
            [XmlAttribute]
            ///The string value for the above expression, if that also fails. Can either be a message translation key, or a string.
            public string fallbackString;
            [XmlAttribute("value")]
            public string ValueExprString { get => valueExpr?.ExpressionText; set => valueExpr = new Expression(value); }
            [XmlAttribute("fallback1")]
            public string FallBackExprStr { get => fallbackExpr?.ToString(); set => fallbackExpr = new Expression(value); }
        }
        //How arguments are treated.
        public enum ArgStyle {
            ///Formats value by passing the value through GetMessage.
            ///Length is not applicable.
            Default,
            ///Shortens the length.
            ///Localized strings that exceed the "length" parameter have their remainder cut off, and a 3-character long "..." added to the end of the message.
            Plain,
        }
        


        [XmlElement("arg")]
        public Arg[] args;

        /// <summary>
        /// Looks only in the default string table.
        /// </summary>
        static public StringTableEntry GetEntry(string key){
            var table = LocalizationSettings.StringDatabase.GetTable(LocalizationSettings.StringDatabase.DefaultTable);
            var entry = table.GetEntry(key);
            if(entry!=null){
                return entry;
            }
            return null;
        }

        /// <summary>
        /// A missing entry returns the key itself, so untranslated keys still show readable text.
        /// </summary>
        static public string GetMessage(string key){
            var e = GetEntry(key);
            if(e != null)
                return e.GetLocalizedString();
            return key;
        }
    }
}
