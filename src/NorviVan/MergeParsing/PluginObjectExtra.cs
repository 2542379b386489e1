/*
 * Merges a base array of plugin objects with additional ones, matching them by ID. An item with a
 * new ID is appended. A repeated ID is settled by the item's OverrideAmount: None throws, Replace
 * swaps the item in at the original index, and Modify merges it into the existing object. When a
 * mapping dictionary is passed, it is rebuilt from the merged result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;
using System.IO;

namespace NorviVan
{
	//Merging method for PluginObject
	static class PluginObjectExtra
	{
		static internal void AddSource(this PluginObject obj, PluginObjSourceItem s) => obj.AddSource(s);

		static internal T[] MergeCollection<T>(this T[] existing, T[] additional, string name, Dictionary<string, T> mapping = null) where T : PluginObject
		{
			// If either array is null, the other is returned as it is, and in that case the
			// mapping dictionary is left untouched.
			if (additional == null)
				return existing;

			if (existing == null)
				return additional;

			List<T> result = new List<T>(existing);
			// Maps each ID to its index in result so that a Replace keeps the original order;
			// duplicate IDs inside existing make Add throw.
			var dict = new Dictionary<string, int>();

			for (int i = 0; i < existing.Length; i++)
			{
				dict.Add(existing[i].ID, i);
			}

			//Merge additional items into base items
			foreach (var item in additional)
			{
				if (dict.ContainsKey(item.ID))
				{
					switch (item.OverrideAmount)
					{
						case OverrideAmount.None:
							throw new InvalidDataException($"Multiple instances of {name} '{item.ID}'.");

						case OverrideAmount.Replace:
							result[dict[item.ID]] = item;
							break;

						case OverrideAmount.Modify:
							var target = result[dict[item.ID]] as IMergablePluginObject;
							if (target is IMergablePluginObject mergable)
							{
								mergable.Merge(item);
								mergable.CombineSource(item);
							}
							else
								throw new NotImplementedException("Modification not implemented");
							break;
					}
					continue;
				}
				else
				{
					// Modify needs a target to merge into, so an unmatched Modify is an error
					// rather than a new entry.
					if (item.OverrideAmount == OverrideAmount.Modify)
						throw new InvalidDataException($"{name} '{item.ID}' not found, can't modify it.");

					result.Add(item);
					// Registering the new index makes a later item in additional with the same ID
					// count as a repeat of this one.
					dict.Add(item.ID, result.Count - 1);
				}
			}

			if (mapping != null)
			{
				mapping.Clear();
				foreach (var r in result)
					mapping[r.ID] = r;
			}

			return result.ToArray();
		}
	}
}
