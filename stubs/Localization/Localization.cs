// Stand-in for Unity Localization: one string table per collection, filled from the localized strings in content/ (StringTable.LoadXml) and by the game's own AddEntry fallbacks; smart strings format their indexed and named arguments.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine.Localization.Metadata;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.SmartFormat;
using UnityEngine.Localization.SmartFormat.Core.Extensions;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
	public struct TableReference
	{
		public string TableCollectionName;
		public Guid TableCollectionNameGuid;
		public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
		public static implicit operator TableReference(Guid guid) => new TableReference { TableCollectionNameGuid = guid };
		internal bool IsEmpty => string.IsNullOrEmpty(TableCollectionName) && TableCollectionNameGuid == Guid.Empty;
	}
	public struct TableEntryReference
	{
		public string Key;
		public long KeyId;
		public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
		public static implicit operator TableEntryReference(long id) => new TableEntryReference { KeyId = id };
		internal bool IsEmpty => string.IsNullOrEmpty(Key) && KeyId == 0;
		public string ResolveKeyName(SharedTableData data) => Key ?? data?.GetKey(KeyId);
	}

	public class LocalizedReference
	{
		public TableReference TableReference { get; set; }
		public TableEntryReference TableEntryReference { get; set; }
		public bool IsEmpty => TableReference.IsEmpty || TableEntryReference.IsEmpty;
		public override string ToString() => $"{TableReference.TableCollectionName}/{TableEntryReference.Key}";
	}

	[Serializable]
	public class LocalizedString : LocalizedReference
	{
		public LocalizedString() { }
		public LocalizedString(TableReference table, TableEntryReference entry) { TableReference = table; TableEntryReference = entry; }
		public IList<object> Arguments { get; set; }
		StringTableEntry Entry => LocalizationSettings.StringDatabase.GetTable(TableReference)?.GetEntry(TableEntryReference);
		public string GetLocalizedString() => GetLocalizedString(Arguments == null ? new object[0] : new List<object>(Arguments).ToArray());
		public string GetLocalizedString(params object[] args)
		{
			var e = Entry;
			if (e == null) return $"No translation found for '{TableEntryReference.Key ?? TableEntryReference.KeyId.ToString()}' in {TableReference.TableCollectionName}";
			return e.GetLocalizedString(args);
		}
		public object GetSourceValue(SmartFormat.Core.Extensions.ISelectorInfo selector) => GetLocalizedString(selector.CurrentValue);
	}

}

namespace UnityEngine.Localization.Settings
{
	public static class LocalizationSettings
	{
		public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
	}

	public class LocalizedStringDatabase
	{
		readonly Dictionary<string, StringTable> tables = new Dictionary<string, StringTable>();
		public TableReference DefaultTable { get; set; } = "Strings";
		public StringTable GetTable(TableReference table)
		{
			var name = table.TableCollectionName;
			if (string.IsNullOrEmpty(name)) name = table.TableCollectionNameGuid == Guid.Empty ? DefaultTable.TableCollectionName : NameOf(table.TableCollectionNameGuid);
			if (name == null) return null;
			// Any collection name that has no table yet gets a new, empty table here, rather than
			// one loaded from the project's table assets as in Unity Localization.
			if (!tables.TryGetValue(name, out var t)) tables[name] = t = new StringTable(name);
			return t;
		}
		string NameOf(Guid guid) { foreach (var t in tables.Values) if (t.SharedData.TableCollectionNameGuid == guid) return t.TableCollectionName; return null; }
		public string GetLocalizedString(TableReference table, TableEntryReference entry, params object[] args) => GetTable(table)?.GetEntry(entry)?.GetLocalizedString(args);
		public string GetLocalizedString(TableEntryReference entry, params object[] args) => GetLocalizedString(DefaultTable, entry, args);
	}
}

namespace UnityEngine.Localization.Tables
{
	public class SharedTableData : ScriptableObject
	{
		internal readonly Dictionary<long, string> keys = new Dictionary<long, string>();
		public string TableCollectionName { get; set; }
		/// <summary>
		/// Each shared data instance draws a fresh random Guid, so a Guid reference matches only
		/// within the current run, unlike Unity, where the collection's Guid is stored with the
		/// asset.
		/// </summary>
		public Guid TableCollectionNameGuid { get; set; } = Guid.NewGuid();
		public string GetKey(long id) => keys.TryGetValue(id, out var k) ? k : null;
	}
	public class SharedTableEntry
	{
		public long Id { get; internal set; }
		public string Key { get; internal set; }
		public MetadataCollection Metadata { get; } = new MetadataCollection();
	}
	public class MetadataCollection
	{
		readonly List<IMetadata> items = new List<IMetadata>();
		public void AddMetadata(IMetadata md) => items.Add(md);
	}

	public class StringTableEntry
	{
		static readonly Regex placeholder = new Regex(@"\{([0-9A-Za-z_.]+)(?::([^{}]*))?\}");
		internal readonly MetadataCollection tags = new MetadataCollection();
		public StringTable Table { get; internal set; }
		public SharedTableEntry SharedEntry { get; internal set; }
		public string Key => SharedEntry.Key;
		public string Value { get; set; }
		public bool IsSmart { get; set; }
		public void AddTagMetadata<T>() where T : IMetadata, new() => tags.AddMetadata(new T());
		public string GetLocalizedString() => GetLocalizedString(new object[0]);
		/// <summary>Formats a smart string: {0} takes an argument by index, {name} a member of the first argument; {n:a|b} picks a plural form.</summary>
		public string GetLocalizedString(params object[] args)
		{
			if (Value == null) return null;
			if (!IsSmart && (args == null || args.Length == 0)) return Value;
			return placeholder.Replace(Value, m =>
			{
				var value = Resolve(m.Groups[1].Value, args);
				if (value == null) return m.Value;
				var format = m.Groups[2].Success ? m.Groups[2].Value : null;
				// Any format containing a bar is treated as a plural choice here. The first form
				// is used for exactly 1 and the second for every other number, whatever the
				// language and however many forms there are. Smart Strings instead choose among
				// the forms by the plural rules of the current language.
				if (format != null && format.Contains("|"))
				{
					var forms = format.Split('|');
					var n = Convert.ToDouble(value);
					return forms[Math.Min(n == 1 ? 0 : 1, forms.Length - 1)];
				}
				return format == null ? value.ToString() : string.Format("{0:" + format + "}", value);
			});
		}
		static object Resolve(string path, object[] args)
		{
			var parts = path.Split('.');
			object current;
			var start = 0;
			if (int.TryParse(parts[0], out var index)) { if (args == null || index >= args.Length) return null; current = args[index]; start = 1; }
			else current = args != null && args.Length > 0 ? args[0] : null;
			for (var i = start; i < parts.Length && current != null; i++)
			{
				var t = current.GetType();
				if (current is IDictionary<string, object> d) { current = d.TryGetValue(parts[i], out var v) ? v : null; continue; }
				var p = t.GetProperty(parts[i]);
				if (p != null) { current = p.GetValue(current); continue; }
				var f = t.GetField(parts[i]);
				current = f?.GetValue(current);
			}
			return current;
		}
	}

	public class StringTable : ScriptableObject
	{
		readonly Dictionary<string, StringTableEntry> entries = new Dictionary<string, StringTableEntry>();
		long nextId;
		public StringTable(string collection) { SharedData = CreateInstance<SharedTableData>(); SharedData.TableCollectionName = collection; }
		public SharedTableData SharedData { get; }
		public string TableCollectionName => SharedData.TableCollectionName;
		public StringTableEntry GetEntry(string key) => key != null && entries.TryGetValue(key, out var e) ? e : null;
		public StringTableEntry GetEntry(long id) => GetEntry(SharedData.GetKey(id));
		public StringTableEntry GetEntry(TableEntryReference r) => GetEntry(r.Key ?? SharedData.GetKey(r.KeyId));
		public StringTableEntry AddEntry(string key, string value)
		{
			if (entries.TryGetValue(key, out var e)) { e.Value = value; return e; }
			var shared = new SharedTableEntry { Id = ++nextId, Key = key };
			SharedData.keys[shared.Id] = key;
			return entries[key] = new StringTableEntry { Table = this, SharedEntry = shared, Value = value };
		}
		/// <summary>Adds the entries of a strings file: &lt;strings&gt;&lt;string key="..." smart="true"&gt;text&lt;/string&gt;...&lt;/strings&gt;.</summary>
		public void LoadXml(string xml)
		{
			foreach (var el in XDocument.Parse(xml).Root.Elements("string"))
				AddEntry((string)el.Attribute("key"), el.Value).IsSmart = (bool?)el.Attribute("smart") ?? false;
		}
	}
}

namespace UnityEngine.Localization.Metadata
{
	public interface IMetadata { }
	[Flags] public enum MetadataType { Locale = 1, SharedTableData = 2, StringTable = 4, AssetTable = 8, StringTableEntry = 16, AssetTableEntry = 32, SharedStringTableEntry = 64, SharedAssetTableEntry = 128, SharedTableEntry = 192, All = 255 }
	[AttributeUsage(AttributeTargets.Class)] public class MetadataAttribute : Attribute { public string MenuItem { get; set; } public bool AllowMultiple { get; set; } = true; public MetadataType AllowedTypes { get; set; } = MetadataType.All; }
	[Serializable] public abstract class SharedTableEntryMetadata : IMetadata { }
}

namespace UnityEngine.Localization.SmartFormat
{
	/// <summary>
	/// Operators added here are only stored and never change how StringTableEntry parses
	/// placeholders, whereas the SmartFormat parser uses added operators when it splits selectors.
	/// </summary>
	public class SmartParser { readonly List<string> operators = new List<string>(); public void AddOperators(string chars) => operators.Add(chars); }
	public class SmartFormatter
	{
		public SmartParser Parser { get; } = new SmartParser();
	}
}
namespace UnityEngine.Localization.SmartFormat.Core.Extensions
{
	public interface ISource { bool TryEvaluateSelector(ISelectorInfo selectorInfo); }
	public interface ISelectorInfo
	{
		object CurrentValue { get; }
		string SelectorText { get; }
		object Result { get; set; }
	}
}
namespace UnityEngine.Localization.SmartFormat.Core.Formatting
{
	public class FormattingInfo : Extensions.ISelectorInfo
	{
		public FormattingInfo Parent { get; set; }
		public object CurrentValue { get; set; }
		public string SelectorText { get; set; }
		public object Result { get; set; }
	}
}
