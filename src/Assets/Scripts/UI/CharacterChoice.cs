/*
 * Shows a list of player characters as a menu and reports the pick through a one-shot callback.
 * Choose stores the callback, fills the list and opens the menu. A submit then passes the selected
 * character, and a permitted cancel passes null. The active flag ensures each Choose call leads to
 * at most one callback.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    public class CharacterChoice : MonoBehaviour, ISubmitHandler, ICancelHandler
    {
        public DataItemContainer itemsList;
        Action<PlayerCharacter> callback;
        bool active;
        bool canCancel;
        public GameObject cancelButton;
        public TMP_Text headerText;
        public LocalizedString defaultMessage;

        /// <summary>
        /// A null header falls back to the localized default message, and canCancel also sets
        /// whether the cancel button is visible.
        /// </summary>
        public void Choose(List<PlayerCharacter> choices, Action<PlayerCharacter> resultCallback, bool canCancel = false, string header = null)
        {
            callback = resultCallback;
            this.canCancel = canCancel;
            cancelButton.SetActive(canCancel);
            itemsList.SetData(choices);
            active = true;
            headerText.text = header ?? defaultMessage.GetLocalizedString();
            GetComponent<IMenu>().Open();
        }

        public void TryCancel()
        {
            OnCancel(null);
        }

        /// <summary>
        /// Ignored when no choice is pending or cancelling wasn't allowed; otherwise the callback
        /// receives null, so callers must treat null as cancelled.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            if (!active || !canCancel)
            {
                return;
            }
            GetComponent<IMenu>().Close();
            active = false;
            callback(null);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (!active)
            {
                return;
            }
            var choice = (PlayerCharacter)itemsList.SelectedData;
            // Submitting with nothing selected leaves the menu open and the choice still pending.
            if (choice == null)
            {
                return;
            }
            GetComponent<IMenu>().Close();
            active = false;
            callback(choice);
        }
    }
}
