/*
 * Shows the team in the second part of the ending, using a fixed set of survivor slots under
 * survivorContainer. Slots are filled in sorted team order, and members flagged as saved are
 * hidden after tickets are bought. RunShipAnimation plays the ship timeline with the final music.
 * The coroutine waits until the timeline stops or is skipped, then invokes the caller's callback.
 */
using System.Collections;
using System.Collections.Generic;
using NorviVan.UI;
using UnityEngine.Playables;

namespace NorviVan
{
    using UnityEngine;
    using UnityEngine.Events;

    public class Ending2_2 : MonoBehaviour
    {
        public Transform survivorContainer;
        public PlayableDirector shipSequence;
        public TimedButton skipButton;

        public AudioClip finalMusic;

        private List<PlayerCharacter> teamMembers;
        
        private void Awake()
        {
            SetupFromTeam();
            
            shipSequence.played += ShipSequenceFinished;
        }

        private void SetupFromTeam()
        {
            var session = Profile.GetSession();
            teamMembers = new List<PlayerCharacter>(session.teamMembers);
            // Party members sort first, because false sorts before true for the "not Party" test.
            // Within the same role, members sort by rolePosition.
            teamMembers.Sort((a, b) =>
            {
                if (a.teamRole != b.teamRole)
                {
                    return (a.teamRole != PlayerCharacter.TeamRole.Party).CompareTo(b.teamRole != PlayerCharacter.TeamRole.Party);
                }
                return a.rolePosition.CompareTo(b.rolePosition);

            });

            var data = SingletonTemplate<GameData>.instance.combatData;
            
            int cur = 0;
            foreach (var member in teamMembers)
            {
                // Members beyond the number of slots are not shown.
                if (cur >= survivorContainer.childCount)
                    break;
                
                var unit = data.units.ItemById(member.combatID);
                if (unit == null)
                {
                    // A member without a unit still uses up a slot, which is hidden. This keeps
                    // the slot index equal to the member's index in teamMembers, which
                    // UpdateTicketOwners relies on.
                    survivorContainer.GetChild(cur).gameObject.SetActive(false);
                    cur++;
                    continue;
                }
                
                var idleSprite = unit?.visuals?.GetIdleSprite(SceneSingleton<ResourceManager>.instance);
                var r = survivorContainer.GetChild(cur).GetComponent<SpriteRenderer>();
                r.sprite = idleSprite;
                r.gameObject.SetActive(true);
                cur += 1;
            }
            
            // Slots left over after the last member are hidden.
            for(int i = cur; i < survivorContainer.childCount; i++)
            {
                survivorContainer.GetChild(i).gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hides the slot of every member whose "cw.survivor_saved.&lt;combatID&gt;" story flag
        /// exists. It does nothing before SetupFromTeam has run or when there is no session.
        /// </summary>
        public void UpdateTicketOwners()
        {
            var session = SessionRuntime.instance?.Session;
            if (session == null || teamMembers == null)
            {
                return;
            }

            int cur = 0;
            foreach (var m in teamMembers)
            {
                var key = "cw.survivor_saved." + m.combatID;
                if (session.storyFlags.ContainsKey(key))
                {
                    if (cur < survivorContainer.childCount)
                    {
                        survivorContainer.GetChild(cur).gameObject.SetActive(false);
                    }
                }
                // The index advances for every member, so it stays aligned with the slot
                // assignment in SetupFromTeam.
                cur++;
            }
        }
        
        private void ShipSequenceFinished(PlayableDirector obj)
        {
        }

        public IEnumerator RunShipAnimation(UnityAction callback)
        {
            shipSequence.Play();
            MusicHandler.currentHandler.PlayMusic(finalMusic, null, 1f, false, 0.5f);
            AmbientPlayer.instance.FadeOutSounds(false);
            
            // enable skip button
            skipButton.OnComplete.RemoveAllListeners();
            skipButton.gameObject.SetActive(true);
            skipButton.Hide();
            skipButton.OnComplete.AddListener(() =>
            {
                // skip
                shipSequence.Pause();
            });
            
            // Waits until the timeline stops, whether it reaches its end or is paused by skip.
            yield return new WaitWhile(() => shipSequence.state == PlayState.Playing);
            callback?.Invoke();
        }
    }
}
