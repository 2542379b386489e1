/*
 * Displays a party member's small portrait, an optional new-stuff marker and a health bar that can
 * trail changes. With a second bar assigned, a lagging health value chases the real one with an
 * accelerating speed. Damage shows the new fill on the main bar and the lagging remainder in the
 * damage color; healing shows the lag on the main bar and the target on the second bar in the heal
 * color. The lag advances only when UpdateFromCharacter is called, so it animates only with
 * repeated calls.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class PortraitWithHealth : DataItemDisplayBase<PlayerCharacter>
    {
        public Image portrait;
        public Image healthbar;
        public Image healthbar2;
        /// <summary>
        /// -1 marks the lagging value as unset; the first update snaps it to the current fill.
        /// </summary>
        float healthDelayed = -1.0f;
        public float healhtP = 1.0f;
        public GameObject newStuffIndicator;
        public CharacterUIInfo uiConfig;
        /// <summary>
        /// Speed of the lagging value, reset to 0 once it is within 0.01 of the real fill.
        /// </summary>
        float healthV;

        public void UpdateFromCharacter(PlayerCharacter unit)
        {
            if (healthbar != null)
            {
                float fill = unit.health / (float)unit.maxHealth;
                if (healthDelayed < 0)
                {
                    healthDelayed = fill;
                }

                if (healthbar2 == null)
                {
                    healthbar.fillAmount = fill;
                }
                else if (Mathf.Abs(fill - healthDelayed) > 0.01f)
                {
                    // E.g. fill 0.5, lag 0.8, healhtP 1, deltaTime 0.02: speed drops by 0.006 and
                    // the lag moves 0.00012 closer; speed keeps growing on each call until the gap
                    // closes.
                    var delta = fill - healthDelayed;
                    healthV += healhtP * delta * Time.deltaTime;
                    healthDelayed = Mathf.MoveTowards(healthDelayed, fill, Mathf.Abs(healthV * Time.deltaTime));

                    if (fill < healthDelayed)
                    { 
                        healthbar.fillAmount = fill;
                        healthbar2.fillAmount = healthDelayed;
                        healthbar.color = uiConfig.healthGradient.Evaluate(fill);
                        healthbar2.color = uiConfig.healthDamageColor;
                    }
                    else
                    {
                        healthbar.fillAmount = healthDelayed;
                        healthbar2.fillAmount = fill;
                        healthbar.color = uiConfig.healthGradient.Evaluate(healthDelayed);
                        healthbar2.color = uiConfig.healthHealColor;
                    }
                }
                else
                {
                    healthbar.fillAmount = fill;
                    healthbar.color = uiConfig.healthGradient.Evaluate(healthDelayed);
                    healthbar2.fillAmount = 0;
                    healthDelayed = fill;
                    healthV = 0;
                }
            }

            CombatUnitConfig cc = SingletonTemplate<GameData>.instance.combatData.units.ItemById(unit.combatID);
            if (cc != null)
            {
                portrait.sprite = SceneSingleton<ResourceManager>.instance.GetSmallPortrait(cc, 0, true);
            }

            if (newStuffIndicator != null)
            {
                newStuffIndicator.SetActive(unit.HasNewStuff());
            }
        }

        public override void SetData(object data)
        {
            base.SetData(data);
            UpdateFromCharacter(this.data);
        }

        /// <summary>
        /// Ignored while the map renderer is walking.
        /// </summary>
        public void OpenPartyWindow()
        {
            if (!SceneSingleton<MapUI>.instance.mapRenderer.walking)
            {
                SceneSingleton<MapUI>.instance.partyWindow.OpenCharacter(data);
            }
        }
    }
}
