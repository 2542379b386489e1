/*
 * Lets the player spend fuel on ferry tickets for team members, then records who was saved.
 * FerryTicketWindow fills a list of FerryTicketItem rows from the session's team and the session's
 * fuel when it is enabled. Each row's TryChange asks the window's ToggleUnit to charge or refund
 * TICKET_COST, and puts the toggle back if the window refuses. OnFinish either exits at once or
 * first asks for confirmation; ExitConfirmed then walks the rows, writes progress and story flags,
 * sends TicketsChosen and closes the menu.
 */
using UnityEngine;
using NorviVan.UI;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using UnityEngine.Localization;
 
namespace NorviVan.UI
{
    public class FerryTicketItem : DataItemDisplayBase<PlayerCharacter>
    {
        public TMP_Text name;
        public Image portrait;

        public Toggle toggle;

        public override void SetData(object data)
        {
            base.SetData(data);
            CombatUnitConfig unit = GameData.instance.combatData.units.ItemById(Data.combatID);
            if (unit == null)
                return;
            Sprite sprite = SceneSingleton<ResourceManager>.instance.GetSmallPortrait(unit);

            if(portrait)
                portrait.sprite = sprite;
            
            name.text = unit.NameWithFallback;
            // Cleared without notify so that filling a row neither charges nor refunds fuel.
            toggle.SetIsOnWithoutNotify(false);
        }

        public void TryChange(bool value)
        {
           // The window is found among the parents, so a row must sit under a FerryTicketWindow.
           bool res = GetComponentInParent<FerryTicketWindow>().ToggleUnit(Data, value);
           if(!res)
            toggle.SetIsOnWithoutNotify(!value);
        }
    }

    public class FerryTicketWindow : MonoBehaviour
    {
        public DataItemContainer characterList;
        public LocalizedString fuelMessage;
        public TMP_Text fuelText;

        public ConfirmWindow confirmWindow;
        public LocalizedString unspentFuelWarning;
        int fuelAvailable = 0;
        const int TICKET_COST = 3;

        internal class TicketsChosen {}
        
        void UpdateFuelCounter()
        {
            fuelText.text = fuelMessage.GetLocalizedString(fuelAvailable);
        }

        /// <summary>
        /// Turning a unit off always refunds; turning one on needs at least TICKET_COST left. With
        /// 7 fuel, two tickets leave 1, and a third fails, shaking the fuel text and playing the
        /// error sound.
        /// </summary>
        public bool ToggleUnit(PlayerCharacter pc, bool on)
        {

            if (on == false)
            {
                fuelAvailable += TICKET_COST;
                UpdateFuelCounter();
                return true;
            }
            if (fuelAvailable >= TICKET_COST)
            {
                fuelAvailable -= TICKET_COST;
                UpdateFuelCounter();
                return true;
            }

            fuelText.GetComponent<DOTweenAnimation>().DORestart();
            MusicHandler.currentHandler.PlayUISound(MusicHolder.instance.errorSound,2);
            return false;
        }


        /// <summary>
        /// Every enable reloads the team and resets fuel to the session's "fuel" resource.
        /// </summary>
        public void OnEnable()
        {
            var val = Profile.GetSession();
            characterList.SetData<PlayerCharacter>(val.teamMembers, -1);
            fuelAvailable = val.resources.GetResourceValue("fuel");
            UpdateFuelCounter();
        }

        void ExitConfirmed()
        {
            var slot = Profile.GetSaveSlot();
            var session = SessionRuntime.instance;
            int total = 0;
            // Each child of the list must carry both the row display and a Toggle.
            foreach (Transform item in characterList.transform)
            {
                var suvivor = item.GetComponent<DataItemDisplayBase<PlayerCharacter>>().Data;
                if(item.GetComponent<Toggle>().isOn)
                {
                    // Chosen characters get 10 progress and a per-character flag; every row,
                    // chosen or not, gets the zero-amount call below.
                    session.IncreaseCharacterMetaProgress(suvivor.combatID, 10);
                    total+=1;
                    string key = "cw.survivor_saved." + suvivor.combatID;
                    session.Session.storyFlags[key] = 1;
                }

                session.IncreaseCharacterMetaProgress(suvivor.combatID, 0);
            }

            session.Session.storyFlags["cw.survivors_saved"] = total;
            
            ObserverEngineScene.EventsDontCreate?.SendEvent<FerryTicketWindow.TicketsChosen>(this);
            GetComponent<SimpleMenu>().Close();
        }
        public void OnFinish()
        {
            int chosen = 0;
            var session = Profile.GetSession();
            foreach (Transform item in characterList.transform)
            {
                var suvivor = item.GetComponent<DataItemDisplayBase<PlayerCharacter>>().Data;
                var toggle = item.GetComponent<Toggle>();
                if(toggle.isOn)
                {
                    chosen += 1;
                }
            }

            // Warns only when someone is left behind and another ticket is still affordable. With
            // 4 members and 2 chosen, 3 fuel left asks first, while 2 fuel left exits straight
            // away.
            if (chosen < session.teamMembers.Count && fuelAvailable >= TICKET_COST)
            {
                // Declining leaves the window open.
                confirmWindow.Question(unspentFuelWarning.GetLocalizedString(), (result) =>
                {
                    if (result)
                    {
                        ExitConfirmed();
                    }
                });
            }
            else
            {
                ExitConfirmed();
            }
        }
    }
}
