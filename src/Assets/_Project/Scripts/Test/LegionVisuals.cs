/*
 * Each frame, shows the eyes object while the drawn combat unit has a positive amount of the
 * annihilation status, and hides it otherwise.
 */
using UnityEngine;

namespace NorviVan
{
    public class LegionVisuals : MonoBehaviour
    {
        CombatUnitDrawer drawer;
        private const string ANIHILTION_IN_PROGRESS = "cw.legion_annihilation_in_progress";

        public GameObject eyes;

        private void Awake()
        {
            drawer = GetComponent<CombatUnitDrawer>();
        }

        private void Update()
        {
            // Nothing changes until the drawer component and its unit exist, so the eyes keep
            // their last state.
            if (!drawer || drawer.unit == null)
                return;

            var annihilating = drawer.unit.StatusAmount(ANIHILTION_IN_PROGRESS)>0;
            eyes.SetActive(annihilating);
        }
    }
}
