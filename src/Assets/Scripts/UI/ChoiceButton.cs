using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan {
	// A button of a choice list: shows its label and reports its index when clicked
	public class ChoiceButton : MonoBehaviour {
		public TMP_Text label;

		public void Init(string text, int index, Action<int> onChoice) {
			label.text = text;
			var button = GetComponent<Button>();
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => onChoice(index));
		}
	}
}
