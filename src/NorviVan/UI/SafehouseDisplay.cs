using TMPro;
using UnityEngine;

namespace NorviVan
{
    public class SafehouseDisplay : MonoBehaviour
    {
        public TMP_Text description;

        GameSession session;

        // The team rests in the shelter: each member who gets a share of the salvaged food heals, the others go hungry
        public void Show(string text, MapShelter ev, SessionRuntime runtime, LoadedMapData mapData)
        {
            session = runtime.Session;
            foreach (var member in session.teamMembers)
            {
                if (session.resources.GetResourceValue("food") > 0)
                {
                    session.resources.ChangeResoruceBy("food", -1);
                    member.ChangeHealth(runtime, CampaignRules.SAFEHOUSE_HEAL, true);
                }
                else
                {
                    member.ChangeHealth(runtime, -CampaignRules.SAFEHOUSE_STARVE_DAMAGE, true, false);
                }
            }

            description.text = text;
            gameObject.SetActive(true);
        }

        // Continue button: the night is over, a new day starts and the team goes back to the map
        public void Continue()
        {
            session.StartDay();
            SceneSingleton<MapUI>.instance.SwitchToMap();
        }
    }
}
