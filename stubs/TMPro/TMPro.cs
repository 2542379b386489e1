// Stand-in for TextMeshPro: text components holding their text, with the links and characters of textInfo parsed from the rich text (one line, one page, fixed-width glyphs; nothing is drawn).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
	public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

	public struct TMP_CharacterInfo
	{
		public char character;
		public int index, lineNumber, pageNumber;
		public bool isVisible;
		public Vector3 bottomLeft, bottomRight, topLeft, topRight;
		public float ascender, descender;
	}
	public struct TMP_LinkInfo
	{
		internal string id, linkText;
		public int linkTextfirstCharacterIndex, linkTextLength;
		public string GetLinkID() => id;
	}
	public class TMP_TextInfo
	{
		public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
		public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
		public int characterCount, linkCount, lineCount = 1, pageCount = 1;
	}

	public abstract class TMP_Text : MaskableGraphic
	{
		internal const float GlyphWidth = 10, LineHeight = 20;
		static readonly Regex tag = new Regex("<(/?)([a-zA-Z]+)(?:=\"?([^\">]*)\"?)?[^>]*>");
		string content = "";
		TMP_TextInfo info;
		public virtual string text { get => content; set { content = value ?? ""; info = null; } }
		public TMP_TextInfo textInfo => info ??= Parse(content);
		public TextOverflowModes overflowMode { get; set; }
		public int pageToDisplay { get; set; } = 1;
		public Vector4 margin { get; set; }
		/// <summary>
		/// Only drops the cached textInfo so the next read parses the text again; no mesh is built,
		/// unlike TextMeshPro, which regenerates its geometry.
		/// </summary>
		public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => info = null;

		/// <summary>
		/// Lays every character outside a tag in one row of 10-wide, 20-high cells and keeps only
		/// link tags, unlike TextMeshPro's measured, wrapped layout. Example:
		/// "a&lt;link=x&gt;bc&lt;/link&gt;" gives three characters and link "x" starting at index
		/// 1, length 2, text "bc".
		/// </summary>
		static TMP_TextInfo Parse(string s)
		{
			var result = new TMP_TextInfo();
			var chars = new List<TMP_CharacterInfo>();
			var links = new List<TMP_LinkInfo>();
			var open = -1; string openId = null;
			var pos = 0;
			foreach (Match m in tag.Matches(s + "<end>"))
			{
				for (; pos < m.Index; pos++)
				{
					var x = chars.Count * GlyphWidth;
					chars.Add(new TMP_CharacterInfo { character = s[pos], index = pos, isVisible = !char.IsWhiteSpace(s[pos]), bottomLeft = new Vector3(x, 0), bottomRight = new Vector3(x + GlyphWidth, 0), topLeft = new Vector3(x, LineHeight), topRight = new Vector3(x + GlyphWidth, LineHeight), ascender = LineHeight, descender = 0 });
				}
				pos = m.Index + m.Length;
				if (m.Groups[2].Value != "link") continue;
				if (m.Groups[1].Value == "") { open = chars.Count; openId = m.Groups[3].Value; }
				else if (open >= 0)
				{
					var text = new string(chars.GetRange(open, chars.Count - open).ConvertAll(c => c.character).ToArray());
					links.Add(new TMP_LinkInfo { id = openId, linkText = text, linkTextfirstCharacterIndex = open, linkTextLength = chars.Count - open });
					open = -1;
				}
			}
			result.characterInfo = chars.ToArray();
			result.characterCount = chars.Count;
			result.linkInfo = links.ToArray();
			result.linkCount = links.Count;
			return result;
		}
	}
	public class TextMeshProUGUI : TMP_Text { }

	public static class TMP_TextUtilities
	{
		/// <summary>The index of the link under a screen position, in the text's own flat layout, or -1.</summary>
		public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
		{
			// The camera argument is ignored and the point goes straight into the text's local
			// space, whereas TextMeshPro converts the screen point through the camera.
			var local = text.transform.InverseTransformPoint(position);
			var info = text.textInfo;
			for (var i = 0; i < info.linkCount; i++)
			{
				var l = info.linkInfo[i];
				var first = info.characterInfo[l.linkTextfirstCharacterIndex];
				var last = info.characterInfo[l.linkTextfirstCharacterIndex + l.linkTextLength - 1];
				if (local.x >= first.bottomLeft.x && local.x <= last.bottomRight.x && local.y >= first.descender && local.y <= first.ascender) return i;
			}
			return -1;
		}
	}

	public class TMP_Dropdown : Selectable
	{
		public class OptionData
		{
			public string text { get; set; }
			public Sprite image { get; set; }
			public OptionData() { }
			public OptionData(string text) { this.text = text; }
			public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
			public OptionData(Sprite image) { this.image = image; }
		}
		[Serializable] public class DropdownEvent : UnityEvent<int> { }
		int current;
		public List<OptionData> options { get; set; } = new List<OptionData>();
		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
		public TMP_Text captionText { get; set; }
		public int value { get => current; set => Set(value, true); }
		public void SetValueWithoutNotify(int v) => Set(v, false);
		void Set(int v, bool notify)
		{
			v = options.Count == 0 ? 0 : Mathf.Clamp(v, 0, options.Count - 1);
			if (v == current) return;
			current = v;
			RefreshShownValue();
			if (notify) onValueChanged.Invoke(v);
		}
		public void AddOptions(List<string> o) { options.AddRange(o.ConvertAll(s => new OptionData(s))); RefreshShownValue(); }
		public void ClearOptions() { options.Clear(); current = 0; RefreshShownValue(); }
		public void RefreshShownValue() { if (captionText != null) captionText.text = current < options.Count ? options[current].text : ""; }
	}

	public class TMP_InputField : Selectable
	{
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }
		string content = "";
		public string text { get => content; set { if (content == value) return; content = value ?? ""; onValueChanged.Invoke(content); } }
		public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
		public Graphic placeholder { get; set; }
	}
}
