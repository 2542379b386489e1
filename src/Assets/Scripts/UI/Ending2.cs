/*
 * Runs a two-part ending sequence. On enable it hides the second part, subscribes to UI-trigger
 * and ticket-purchase events, and raises the map's cancel/pause block counter. When the first part
 * reports it is finished, a fade covers the swap to the second part, and afterwards
 * BackgroundFirstHalfEnded is broadcast. Each ticket purchase refreshes the shown survivors. A
 * "ticketsDone" trigger plays the ship animation and then starts the winning game-over sequence.
 */
using System;
using NorviVan.Memorabilia;
using NorviVan.UI;
using JetBrains.Annotations;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

namespace NorviVan
{
    public class Ending2 : MonoBehaviour
    {
        public Ending2_1 firstPart;
        public Ending2_2 part2;
        
        void OnEnable()
        {
            part2.gameObject.SetActive(false);
            
            ObserverEngineScene.Events.AddListener<EventUITrigger.Message>(OnEventUITrigger);
            ObserverEngineScene.Events.AddListener<FerryTicketWindow.TicketsChosen>(OnTicketsBought);
            // The map may be absent in this scene, so the block counter is only raised when an
            // instance exists.
            var map = SceneSingleton<MapUI>.instance;
            if (map)
            {
                map.blockCancelPause++;
            }
        }

        private void OnDisable()
        {
            // The null-conditional lets teardown proceed when the event hub is already gone.
            ObserverEngineScene.EventsDontCreate?.RemoveListener<EventUITrigger.Message>(OnEventUITrigger);
            ObserverEngineScene.EventsDontCreate?.RemoveListener<FerryTicketWindow.TicketsChosen>(OnTicketsBought);
        }

        private void OnEventUITrigger(object sender, EventUITrigger.Message e)
        {
            if (e.id == "ticketsDone")
            {
                StartCoroutine(part2.RunShipAnimation(() => {
                    SceneSingleton<MapUI>.instance.journalScroller.RunGameOverSequence(JournalScroller.GameOverResult.Win);
                }));
            }
        }
        
        private void OnTicketsBought(object sender, FerryTicketWindow.TicketsChosen e)
        {
            part2.UpdateTicketOwners();
        }

        public void OnFirstPartFinished()
        {
            var fader = SingletonTemplate<Fader>.instance;
            fader.targetFader.SetColor(new Color32(133,137,136,255));
            // Fades to the grey colour over 1.2 seconds. The completion callback swaps the parts
            // while the screen is fully covered.
            fader.Fade(0f, 1f, 1.2f, true, false, () => {
                Camera.main.backgroundColor = Color.black;
                
                firstPart.gameObject.SetActive(false);
                part2.gameObject.SetActive(true);
                
                // Waits 0.1s after the swap before fading back, then waits another 0.5s before
                // resuming events. The whole chain takes about 3 seconds.
                Util.RunAfter(this, 0.1f, () => {
                    fader.Fade(1f, 0f, 1.2f, true, false, () => {
                        Util.RunAfter(this, 0.5f, ResumeEvents);
                    });
                });
            });
        }

        private void ResumeEvents()
        {
            // ExtraSceneDynamicMenu listens for this message and fires its menu's close listeners.
            ObserverEngineScene.EventsDontCreate?.SendEvent<ExtraSceneDynamicMenu.BackgroundFirstHalfEnded>(this, null);
        }
    }
}
