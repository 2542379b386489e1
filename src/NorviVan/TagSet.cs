/*
 * Holds two tag sets, plain and required, and maps them to XML. Plain tags are read from
 * comma-separated element text and from repeated tag elements, and required tags from require
 * elements with a v attribute. On writing, only the comma text and the require elements are
 * produced, so tags read from tag elements come back out as text. CountMatches scores a list of
 * tags against both sets.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace NorviVan
{
    public class TagSet : ICloneable
    {
		HashSet<string> tags = new HashSet<string>();
		HashSet<string> requireTags = new HashSet<string>();

		[XmlIgnore]
		public HashSet<string> RequiredTags => requireTags;

		[XmlIgnore]
		public HashSet<string> PlainTags => tags;

        #region Other methods

        public bool Empty()
        {
            return tags.Count == 0 && requireTags.Count == 0;
        }

        public TagSet DeepCopy()
        {
            TagSet other = new TagSet();
            other.tags = new HashSet<string>(this.tags);
            other.requireTags = new HashSet<string>(this.requireTags);
            return other;
        }

        #endregion
        #region IClonable implementation

        object ICloneable.Clone()
        {
            return this.DeepCopy();
        }

        #endregion

		public struct TagEntry
		{
			[XmlAttribute]
			public string v;
		}

		[XmlText]
		public string tagsText
		{
			get
			{
				return string.Join(",", tags);
			}
			set
			{
				// Replaces the plain tags, trimming each entry and dropping blanks; for example,
				// "a, b,,c" gives a, b and c.
				tags.Clear();
				foreach (var entry in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				{
					if(!string.IsNullOrWhiteSpace(entry))
						tags.Add(entry.Trim());
				}
			}
		}

		[XmlElement("require")]
		public TagEntry[] RequiredTagArrayXml
		{
			get
			{
				// Returning null when empty means no require elements are written.
				if (requireTags.Count == 0)
					return null;

				return requireTags.Select(tag => new TagEntry { v = tag }).ToArray();
			}
			set
			{
				requireTags.Clear();

				if (value == null)
					return;

				foreach (var entry in value)
				{
					requireTags.Add(entry.v);
				}
			}
		}

		[XmlElement("tag")]
		public string[] plainTagsXml
		{
			// Returns null so no tag elements are written; the same tags go out through tagsText
			// instead.
			get { return null; }
			set
			{
				if (value == null)
					return;

				foreach (var entry in value)
				{
					tags.Add(entry);
				}
			}
		}

		public bool Contains(string tag)
		{
			return ContainsAny(tag);
		}

		public bool ContainsAny(string tag)
		{
			return tags.Contains(tag) || requireTags.Contains(tag);
		}

		/// <summary>
		/// Returns -1 when handleRequired is set and a required tag is missing from other.
		/// Otherwise it adds the required count to one for each entry of other found in either set.
		/// With required {x}, plain {y} and other [x, y, z], x is in other, so the result is 1 + 2
		/// = 3.
		/// </summary>
		public int CountMatches(List<string> other, bool handleRequired = true)
		{
			int result = 0;
			if (handleRequired)
			{
				if (!this.requireTags.IsSubsetOf(other))
					return -1;
			}

			result += this.requireTags.Count();

			foreach (var value in other)
			{
				result += this.ContainsAny(value) ? 1 : 0;
			}
			return result;
		}

	}
}
