using UnityEngine;

namespace NorviVan
{
    public class SafehouseDisplay : MonoBehaviour
    {
        public void Show(string text, MapShelter ev, SessionRuntime runtime, LoadedMapData mapData)
        {
        }
    }
}
