// Stand-in for Text Animator (Febucci): the typewriter player shows its text on the TMP text beside it; the typewriter finishes at once.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI
{
	public class TextAnimatorPlayer : MonoBehaviour
	{
		public UnityEvent onTextShowed = new UnityEvent();
		public UnityEvent onTypewriterStart = new UnityEvent();
		public bool isTyping { get; private set; }
		public string text { get; private set; }
		public void ShowText(string value)
		{
			text = value;
			var tmp = GetComponent<TMP_Text>();
			if (tmp != null) tmp.text = value;
			onTypewriterStart.Invoke();
			SkipTypewriter();
		}
		public void SkipTypewriter() { isTyping = false; onTextShowed.Invoke(); }
	}
}
