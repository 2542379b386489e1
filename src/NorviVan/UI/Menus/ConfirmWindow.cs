/*
 * Reusable confirm and message dialog built on a SimpleMenu. Question, Message and BlockingMessage
 * set the label, replace the result callback, choose which buttons show and which submit or cancel
 * inputs count, then open the menu. Accept and Cancel close the menu and then call onResult with
 * true or false.
 */
using System;
using NorviVan;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;


namespace NorviVan.UI
{
	[Serializable]
	public class ConfirmResultEvent : UnityEvent<bool>
	{
	}

	[RequireComponent(typeof(SimpleMenu))]
	public class ConfirmWindow : MonoBehaviour, ICancelHandler, IEventSystemHandler, ISubmitHandler
	{
		private SimpleMenu menu;
		public TextMeshProUGUI label;
		/// <summary>
		/// Flags, so Accept and Cancel can be combined; None (0) allows neither.
		/// </summary>
		[Flags]
		public enum Buttons{
			None,
			Accept = 1,
			Cancel = 2,
		}
		public ConfirmResultEvent onResult = new ConfirmResultEvent();
		public Buttons allowedInteractions = Buttons.Accept | Buttons.Cancel;
		private bool result;
		public GameObject okButton;
		public GameObject cancelButton;

		private bool Result
		{
			get
			{
				return result;
			}
		}
		public bool confirmWithOk = false;

		public bool cancelWithBack = false;
		public void OnCancel(BaseEventData eventData)
		{
			// Back input closes the dialog only when Cancel is allowed and cancelWithBack is set.
			// The on-screen buttons skip both checks.
			if(allowedInteractions.HasFlag(Buttons.Cancel) && cancelWithBack)
				this.Cancel();
		}

		public void OnSubmit(BaseEventData eventData)
		{
			if(allowedInteractions.HasFlag(Buttons.Accept) && confirmWithOk)
				this.Accept();
		}

		void SignalResult(){
			this.onResult.Invoke(result);
		}

		public void Accept()
		{
			result = true;
			// The menu is closed before listeners run, so a listener finds the dialog already
			// closed.
			this.menu.Close();
			SignalResult();
		}

		public void Cancel()
		{
			result = false;
			this.menu.Close();
			SignalResult();
		}

		private void Awake()
		{
			menu = GetComponent<SimpleMenu>();
			cancelButton.GetComponent<Button>().onClick.AddListener(Cancel);
			okButton.GetComponent<Button>().onClick.AddListener(Accept);
		}

		public void SetLabel(string text){
			label.text = text;
		}

		public void SetInteractions(Buttons visibleButtons, Buttons allowedActions){
			this.allowedInteractions = allowedActions;
			okButton.gameObject.SetActive(visibleButtons.HasFlag(Buttons.Accept));
			cancelButton.gameObject.SetActive(visibleButtons.HasFlag(Buttons.Cancel));
		}

		public void SetInteractions(Buttons newButtons){
			SetInteractions(newButtons, newButtons);
		}

		void ReplaceCallback(UnityAction<bool> result){
			// Clears runtime listeners so each dialog reports only to its own callback. A null
			// callback leaves no listener at all.
			onResult.RemoveAllListeners();
			if(result != null)
				onResult.AddListener(result);
		}

		public void Question(string message, UnityAction<bool> onResult){
			SetLabel(message);
			ReplaceCallback(onResult);
			SetInteractions(Buttons.Accept | Buttons.Cancel);
			// Fetched again so menu is set even if Awake has not run yet.
			menu = GetComponent<SimpleMenu>();
			menu.Open();
		}


		public void Message(string message, UnityAction<bool> onResult = null){
			SetLabel(message);
			ReplaceCallback(onResult);
			// Only OK is shown, but both inputs stay allowed, so a permitted back input reports
			// false.
			SetInteractions(Buttons.Accept, Buttons.Accept | Buttons.Cancel);
			menu = GetComponent<SimpleMenu>();
			menu.Open();
		}
		public void BlockingMessage(string message, UnityAction<bool> onResult){
			SetLabel(message);
			ReplaceCallback(onResult);
			// No buttons are shown and no input is allowed, so the dialog closes only when code
			// calls Accept or Cancel.
			SetInteractions(Buttons.None);
			menu = GetComponent<SimpleMenu>();
			menu.Open();
		}

	}
}
