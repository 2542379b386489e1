/*
 * Portrait list entry with a shade image that PartyWindow uses to dim unselected characters.
 */
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class PartyWindowCharacterSelectionButton : PortraitWithHealth
    {
        public Image shade;
    }
}
