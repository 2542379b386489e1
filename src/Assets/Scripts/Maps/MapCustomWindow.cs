using System;
using System.ComponentModel;

namespace NorviVan
{
    [Serializable]
    public class MapCustomWindow : MapEventData
    {
        public string prefab;

        [DefaultValue(false)]
        public bool bottom = false;
    }
}
