/*
 * Lists memorabilia for the current map. The window keeps only groups that are not hidden and have
 * an entry in the active slot's found records. Each group display builds one item per memorabilia
 * and attaches the slot's found record, or null. Items treat a null record as locked and show a
 * locked, read or unread sprite. Only found items open the memorabilia window, which also marks
 * the record read.
 */
using System.Collections.Generic;
using NorviVan.Memorabilia;
using NorviVan.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Febucci.UI.Core;
using System;
using Febucci.UI;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan.UI
{
	public class MemorabiliaGroupDisplay : DataItemDisplayBase<MemorabiliaGroup>
	{
		public TMP_Text header;
		public DataItemContainer items;
		public override void SetData(object data)
		{
			base.SetData(data);

			this.header.text = Data.name;
			var itemData = new List<MemorabiliaItemData>();
			var slot = Profile.getInstance().activeSlot;
			foreach(var memorabilia in Data.memorabilia){
				
				SaveSlot.FoundMemorabiliaRecord metaData = null;
				// With no active slot every record stays null, so every item shows as locked.
				if(slot!=null){
					metaData = slot.GetMemoribiliaState(Data.ID, memorabilia.id);
				}
				MemorabiliaItemData item1 = new ()
				{
					groupId = Data.ID,
					memorabilia = memorabilia,
					metaData = metaData
				};
				itemData.Add(item1);
			}
			this.items.SetData(itemData);
		}
	}

	public class MemorabiliaItemData{
		public string groupId;
		public NorviVan.Memorabilia.Memorabilia memorabilia;
		public SaveSlot.FoundMemorabiliaRecord metaData;
	}

	//same display but with a sprite instead of text
	public class MemorabiliaListItem : DataItemDisplayBase<MemorabiliaItemData>, ISelectHandler{
		public Image[] icon;
		public Sprite unread;
		public Sprite read;
		public Sprite locked;
		public Image lockedExtraImage;
		public override void SetData(object data){
			base.SetData(data);
			Refresh();
		}
		private void Refresh(){
			var item = data as MemorabiliaItemData;
			// A null found record means locked, and wasRead is consulted only for found items.
			bool isLocked = item.metaData == null;
			bool wasRead = false;
			if(!isLocked)
				wasRead = item.metaData.wasRead;
			Sprite currentState = unread;
			if(isLocked){
				currentState = locked;
				lockedExtraImage.enabled = true;
			}else if(wasRead){
				currentState = read;
			}

			foreach(var image in icon){
				image.sprite = currentState;
			}
		}

		public void Activated(){
			var item = GetItem();
			var data = item as MemorabiliaItemData;
			// Locked items ignore activation. Found items open the window, set wasRead on the
			// record and refresh so the sprite switches to read.
			if(data.metaData != null){
				this.GetComponentInParent<MemorabiliaListWindow>().memorabiliaWindow.Open(item.memorabilia.header, item.memorabilia.memoText);
				data.metaData.wasRead = true;
				Refresh();
			}
		}

		public void OnSelect(BaseEventData eventData)
		{
			var window = this.GetComponentInParent<MemorabiliaListWindow>();
			if(data.metaData!=null){
				// Shows the header only for found items, so locked entries keep their headers
				// hidden.
				window.subheader.text = GetItem().memorabilia.header;
			}else{
				window.subheader.text = "???";
			}
		}
	}

	public class MemorabiliaListWindow : MonoBehaviour
	{
		List<NorviVan.Memorabilia.Memorabilia> unlockedGroups;
		List<NorviVan.Memorabilia.Memorabilia> unlockedEntries;

		public LocalizedString noMemorabiliaFound;
		public DataItemContainer memorabiliaGroupsContainer;

		public MemorabiliaWindow memorabiliaWindow;

		MapContent content;

		public TextMeshProUGUI subheader;
		

		private void OnEnable() {
			RefreshItems();
		}

		void RefreshItems(){
			content = SceneSingleton<MapUI>.instance.mapRenderer.GetCurrentMapData().content;
			var slot = Profile.getInstance().activeSlot;
			
			// Without an active slot, the group list and subheader are left as they were.
			if(slot!=null){ //does the player have an active save slot? if so:
				var gr = new List<MemorabiliaGroup>();
				foreach(var group in content.memorabilia){
					if(!group.hidden && slot.memorabiliaFound.ContainsKey(group.ID)){ //is this box NOT checked? && does the player have memorabilia in this group?
						gr.Add(group);
					}
				}
				memorabiliaGroupsContainer.SetData(gr);
				// The placeholder text is set only when no group qualifies. Otherwise the
				// subheader is left for item selection to fill.
				if(gr.Count < 1) // are there no memorabilia found for this act?
					subheader.text = noMemorabiliaFound.GetLocalizedString();
			}
		}
	}
}
