/*
 * Toggles an idle overlay on the drawn combat unit, using the combat runner's UI random source
 * each time RandomBubble is called.
 */
using UnityEngine;

namespace NorviVan
{
    public class MutantMother: MonoBehaviour
    {
        CombatUnitDrawer drawer;
        
        public float bubbleRate = 0.3f;
        
        public GameObject idleOverlay;
        
        private void Awake()
        {
            drawer = GetComponent<CombatUnitDrawer>();
        }

        public void RandomBubble()
        {
            // Without a combat UI, runner or random source, the overlay keeps its current state.
            var random = drawer.combatUI?.runner?.uiRandom;
            if(random != null)
                idleOverlay.SetActive(random.Float() < bubbleRate);
        }
    }
}
