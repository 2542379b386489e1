using TMPro;
using UnityEngine;

namespace NorviVan.UI
{
    public class PlatformSpecificUI : MonoBehaviour
    {
        // controls whether this list is an allow list or a denial list
        [Tooltip("Set to true for using as allow list, false for block list")]
        public bool includeList;
        public bool desktop;
        public bool console;
        public bool mobile;

        /// <summary>
        /// With includeList set, the object shows when desired is true. Otherwise the result is
        /// inverted, so the flags act as a block list.
        /// </summary>
        public bool ShouldShow()
        {
            bool desired = false;

            // this is the current platform
            desired = desktop;

            if (includeList)
            {
                return desired;
            }
            else
            {
                return !desired;
            }
        }
        public void Awake()
        {
            // Evaluated once on Awake; visibility is not rechecked afterwards.
            gameObject.SetActive(ShouldShow());
        }
    }
}
