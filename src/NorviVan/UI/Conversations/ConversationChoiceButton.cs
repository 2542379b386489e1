/*
 * Button for one conversation choice. It takes its label from the response's localized label, or
 * "..." when there is no response, and sets interactable from usable. It forwards activation and
 * hover events, with its data, to the nearest ConversationDisplay at or above it.
 */
using NorviVan.Conversations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
	public class ConversationChoiceData
	{

		internal ConversationResponse response;
		internal bool usable;
	}

	public class ConversationChoiceButton : DataItemDisplayBase<ConversationChoiceData>, ISelectHandler, IPointerExitHandler, IPointerEnterHandler
	{
		public TMP_Text label;
		public override void SetData(object data)
		{
			base.SetData(data);

			if(Data.response != null){
				label.text = Data.response.label.GetLocalizedString();
			}else{
				label.text = "...";
			}
			this.GetComponent<Button>().interactable = Data.usable;
		}
		public void Activated(){
			this.GetComponentInParent<ConversationDisplay>().ChoicePerformed(Data);
		}

		public void OnSelect(BaseEventData eventData)
		{
			// Selection counts as hover only in the gamepad/keyboard outline style. Pointer enter
			// and exit always report hover.
			if(ControllerEngine.instance.UseGamepadKeyboardOutlineStyle)
			    this.GetComponentInParent<ConversationDisplay>().ChoiceHovered(Data);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			this.GetComponentInParent<ConversationDisplay>().ChoiceHoverEnd(Data);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			this.GetComponentInParent<ConversationDisplay>().ChoiceHovered(Data);
		}
	}
}
